using System.Collections.Generic;
using ProtoBuf;
using common.Common_Base;

namespace Assets.Scripts.cmd
{
    /// <summary>The commands of the game server's protocol.</summary>
    public class CommandID
    {
        public const int FRIEND_LIST = 102;
        public const int MAIL_GET = 104;
        public const int MAIL_OPERATE = 106;
    }
}

namespace common.Common_Base
{
    /// <summary>A mail; the tens digit of type is its tab: 1x friend request, 20 gift to send,
    /// 21 gift received, 3x help. status: 0 new, 1 agreed, 2 ignored, 3 may return a gift.</summary>
    [ProtoContract]
    public class RoleMailInfo
    {
        [ProtoMember(1)] public long id;
        [ProtoMember(2)] public int type;
        [ProtoMember(3)] public int status;
        [ProtoMember(4)] public long senderId;
        [ProtoMember(5)] public string senderName = "";
        [ProtoMember(6)] public string senderIcon = "";
    }

    [ProtoContract]
    public class RoleMailResult
    {
        [ProtoMember(1)] public long id;
        [ProtoMember(2)] public int status;
    }

    /// <summary>A friend, with the gifts sent to and received from them today.</summary>
    [ProtoContract]
    public class Friend
    {
        [ProtoMember(1)] public long id;
        [ProtoMember(2)] public int sendGift;
        [ProtoMember(3)] public int getGift;
    }
}

namespace CMD_RES_102
{
    [ProtoContract]
    public class CMD_RES_102
    {
        [ProtoMember(1)] public List<Friend> friendList = new List<Friend>();
    }
}

namespace CMD_REQ_104
{
    [ProtoContract]
    public class CMD_REQ_104
    {
        [ProtoMember(1)] public int type;
    }
}

namespace CMD_RES_104
{
    [ProtoContract]
    public class CMD_RES_104
    {
        [ProtoMember(1)] public List<RoleMailInfo> mailList = new List<RoleMailInfo>();
    }
}

namespace CMD_REQ_106
{
    /// <summary>operate: 3 accept, 4 ignore, 5 return a gift; type: the tab (1 to 3).</summary>
    [ProtoContract]
    public class CMD_REQ_106
    {
        [ProtoMember(1)] public bool isAll;
        [ProtoMember(2)] public long mailId;
        [ProtoMember(3)] public int operate;
        [ProtoMember(4)] public int type;
    }
}

namespace CMD_RES_106
{
    [ProtoContract]
    public class CMD_RES_106
    {
        [ProtoMember(1)] public int operate;
        [ProtoMember(2)] public int type;
        [ProtoMember(3)] public List<RoleMailResult> mailReulst = new List<RoleMailResult>();
    }
}
