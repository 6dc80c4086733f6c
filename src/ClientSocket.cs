using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public class MessageEventArgs : EventArgs
{
    /// <summary>The reply body.</summary>
    public MemoryStream data;
}

/// <summary>
/// TCP client of the game server. A frame is the body's length and the command, each an Int32, then
/// the protobuf body. Replies are read on a thread of their own and reach their callbacks on the
/// frame loop's thread, from Update.
/// </summary>
public class ClientSocket
{
    public delegate void MessageHandler(System.Object sender, MessageEventArgs e);

    public static ClientSocket inst = new ClientSocket();

    private TcpClient client;
    private BinaryWriter writer;
    private Dictionary<int, MessageHandler> callbacks = new Dictionary<int, MessageHandler>();
    private ConcurrentQueue<KeyValuePair<int, byte[]>> replies = new ConcurrentQueue<KeyValuePair<int, byte[]>>();
    private volatile bool connected;

    public bool Connected { get { return connected; } }

    public void Connect(string host, int port)
    {
        try
        {
            client = new TcpClient();
            client.Connect(host, port);
            writer = new BinaryWriter(client.GetStream());
            connected = true;
            new Thread(Receive) { IsBackground = true }.Start(new BinaryReader(client.GetStream()));
        }
        catch (SocketException e)
        {
            Console.print("connect failed: " + e.Message);
            connected = false;
        }
    }

    public void AddCallback(int command, MessageHandler handler)
    {
        callbacks[command] = handler;
    }

    /// <summary>A send that fails, or finds no connection, dispatches NETDISCONNECTED with the command.</summary>
    public void Send(int command, object message)
    {
        if (connected)
        {
            try
            {
                MemoryStream body = new MemoryStream();
                if (message != null) ProtoBuf.Serializer.NonGeneric.Serialize(body, message);
                writer.Write((int)body.Length);
                writer.Write(command);
                writer.Write(body.ToArray());
                writer.Flush();
                return;
            }
            catch (IOException)
            {
                connected = false;
            }
        }
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.NETDISCONNECTED, command);
    }

    /// <summary>Hands the replies read so far to their callbacks.</summary>
    public void Update()
    {
        KeyValuePair<int, byte[]> reply;
        while (replies.TryDequeue(out reply))
        {
            MessageHandler handler;
            if (callbacks.TryGetValue(reply.Key, out handler))
            {
                handler(this, new MessageEventArgs { data = new MemoryStream(reply.Value) });
            }
        }
    }

    private void Receive(object state)
    {
        BinaryReader reader = (BinaryReader)state;
        try
        {
            while (true)
            {
                int length = reader.ReadInt32();
                int command = reader.ReadInt32();
                replies.Enqueue(new KeyValuePair<int, byte[]>(command, reader.ReadBytes(length)));
            }
        }
        catch (Exception)
        {
            connected = false;
        }
    }
}
