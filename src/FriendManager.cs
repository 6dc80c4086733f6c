using System.Collections.Generic;
using System.Linq;
using common.Common_Base;
using Assets.Scripts.cmd;

/// <summary>The player's friends, loaded from the local store and fetched again from the server.</summary>
public class FriendManager
{
    private static List<Friend> friends = new List<Friend>();
    private static bool isInit = false;

    public static void Init(List<Friend> list)
    {
        friends = list;
    }

    public static List<Friend> GetFriends()
    {
        return friends;
    }

    public static Friend GetFriendByID(long id)
    {
        return friends.FirstOrDefault(f => f.id == id);
    }

    /// <summary>The gifts received today from all friends.</summary>
    public static int GetFriendGetEnergyCount()
    {
        return friends.Sum(f => f.getGift);
    }

    /// <summary>The gifts sent today to all friends.</summary>
    public static int GetFriendSendEnergyCount()
    {
        return friends.Sum(f => f.sendGift);
    }

    /// <summary>Asks the server; the reply replaces the list, is stored and dispatches FRIEND_CHANGE.</summary>
    public static void requestFriendList()
    {
        if (!isInit)
        {
            isInit = true;
            ClientSocket.inst.AddCallback(CommandID.FRIEND_LIST, FriendListReciever);
        }
        ClientSocket.inst.Send(CommandID.FRIEND_LIST, null);
    }

    private static void FriendListReciever(System.Object sender, MessageEventArgs e)
    {
        CMD_RES_102.CMD_RES_102 vo = ProtoBuf.Serializer.Deserialize<CMD_RES_102.CMD_RES_102>(e.data);
        friends = vo.friendList;
        foreach (Friend friend in friends)
        {
            SqliteManager.Instance.UpdateFriendData(friend);
        }
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.FRIEND_CHANGE, null);
    }
}
