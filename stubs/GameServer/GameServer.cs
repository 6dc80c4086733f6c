// Plain stand-in for the game server: a console program on this machine that holds the mails and
// friends of a JSON file (kept in memory, the file is not written) and answers the mail and friend
// list commands in the game's frames: the body's length and the command, each an Int32, then the
// protobuf body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Assets.Scripts.cmd;
using common.Common_Base;

public class GameServer
{
    public class Data
    {
        public List<RoleMailInfo> mails = new List<RoleMailInfo>();
        public List<Friend> friends = new List<Friend>();
    }

    public Data data;
    private TcpListener listener;
    private List<TcpClient> clients = new List<TcpClient>();

    /// <summary>Usage: GameServer DATA.json [PORT [HOST]]; port 9000 on 127.0.0.1 by default, 0 picks a free port.</summary>
    public static void Main(string[] args)
    {
        GameServer server = new GameServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 9000, args.Length > 2 ? args[2] : "127.0.0.1");
        Console.WriteLine("listening on " + server.Port);
        server.Serve();
    }

    public GameServer(string file, int port, string host)
    {
        data = JsonSerializer.Deserialize<Data>(File.ReadAllText(file), new JsonSerializerOptions { IncludeFields = true });
        listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start();
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    /// <summary>Accepts clients until Stop, each on a thread of its own.</summary>
    public void Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            lock (clients) clients.Add(client);
            new Thread(() => Handle(client)) { IsBackground = true }.Start();
        }
    }

    /// <summary>Stops listening and drops the clients.</summary>
    public void Stop()
    {
        listener.Stop();
        lock (clients) clients.ForEach(c => c.Close());
    }

    private void Handle(TcpClient client)
    {
        try
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            BinaryWriter writer = new BinaryWriter(client.GetStream());
            while (true)
            {
                int length = reader.ReadInt32();
                int command = reader.ReadInt32();
                MemoryStream request = new MemoryStream(reader.ReadBytes(length));
                MemoryStream reply = new MemoryStream();
                lock (data) ProtoBuf.Serializer.NonGeneric.Serialize(reply, Answer(command, request));
                writer.Write((int)reply.Length);
                writer.Write(command);
                writer.Write(reply.ToArray());
                writer.Flush();
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>A mail still waiting: new, or a received gift that may be returned.</summary>
    private static bool Waiting(RoleMailInfo mail)
    {
        return mail.status == 0 || mail.status == 3;
    }

    public object Answer(int command, MemoryStream request)
    {
        if (command == CommandID.FRIEND_LIST)
        {
            return new CMD_RES_102.CMD_RES_102 { friendList = data.friends };
        }
        if (command == CommandID.MAIL_GET)
        {
            return new CMD_RES_104.CMD_RES_104 { mailList = data.mails.Where(Waiting).ToList() };
        }
        CMD_REQ_106.CMD_REQ_106 req = ProtoBuf.Serializer.Deserialize<CMD_REQ_106.CMD_REQ_106>(request);
        CMD_RES_106.CMD_RES_106 res = new CMD_RES_106.CMD_RES_106 { operate = req.operate, type = req.type };
        foreach (RoleMailInfo mail in data.mails.Where(m => req.isAll ? Waiting(m) && m.type / 10 == req.type : m.id == req.mailId).ToList())
        {
            if (req.operate == 4)
            {
                mail.status = 2;
            }
            else if (req.operate == 3 && mail.type == 21 && mail.status == 0)
            {
                // A received gift stays open so that it can be returned.
                mail.status = 3;
            }
            else
            {
                mail.status = 1;
            }
            if (req.operate == 3 && mail.type / 10 == 1 && !data.friends.Any(f => f.id == mail.senderId))
            {
                data.friends.Add(new Friend { id = mail.senderId });
            }
            res.mailReulst.Add(new RoleMailResult { id = mail.id, status = mail.status });
        }
        return res;
    }
}
