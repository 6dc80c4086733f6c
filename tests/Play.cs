/*
 * Launches the game through Host in a fresh temporary folder, optionally seeding game.db first and
 * pointing the game at a GameServer's port. Tests then drive it with Host script lines such as
 * click, wait and send, and read back objects, labels, positions, sounds and database values.
 * Every launch first clears the static state of the game and engine assemblies, and because all
 * tests share that state, parallel runs are turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.Data.Sqlite;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the host example does, in a new data folder, with a fresh engine and game.</summary>
public static class Play
{
    /// <summary>
    /// Start sets it and Restart keeps it, so a relaunch sees whatever the previous run stored.
    /// </summary>
    public static string Folder;

    /// <summary>Starts the game; sql sets up game.db first; server is a running server stand-in, else nothing listens.</summary>
    public static void Start(string sql = null, GameServer server = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // Reset and the new data path come before SqliteManager is opened, so it starts clean on
        // this folder before Sql writes to game.db there.
        if (sql != null)
        {
            Reset();
            Application.persistentDataPath = Folder;
            SqliteManager.Instance.Open();
            Sql(sql);
        }
        Restart(server);
    }

    /// <summary>Starts the game again on the same data folder, as a new launch.</summary>
    public static void Restart(GameServer server = null)
    {
        Reset();
        // Without a server, the game gets a port that was free a moment earlier, so its requests
        // find nothing listening.
        Host.BuildScene(Folder, server != null ? server.Port : FreePort());
    }

    public static GameServer Server(string json = null)
    {
        // The JSON goes to its own temp file, or sample.json beside the test binaries when none is
        // given. Serve runs on a background thread, so the test goes on and a running server does
        // not keep the process alive.
        string file = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, json ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.json")));
        GameServer server = new GameServer(file, 0, "127.0.0.1");
        new Thread(server.Serve) { IsBackground = true }.Start();
        return server;
    }

    public static void Sql(string sql)
    {
        Scalar(sql);
    }

    public static object Scalar(string sql)
    {
        // Pooling=False releases the file when the connection is disposed. ExecuteScalar returns
        // the first column of the first row, a long for SQLite integers, hence the 1L in tests;
        // statements with no rows give null, which Sql ignores.
        using (SqliteConnection c = new SqliteConnection("Data Source=" + Path.Combine(Folder, "game.db") + ";Pooling=False"))
        {
            c.Open();
            SqliteCommand command = c.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
    }

    public static string Run(string line)
    {
        return Host.Run(line);
    }

    public static void Click(string path)
    {
        // A missing target fails here with its path in the message.
        Assert.True(Shown(path), path + " is not shown");
        Run("click \"" + Full(path) + "\"");
    }

    public static void Wait(float seconds)
    {
        // InvariantCulture keeps the decimal point, as in "wait 0.2", whatever the machine's
        // culture.
        Run("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string Full(string path)
    {
        // Paths not starting with "UI Root" are taken as relative to the main map.
        return path.StartsWith("UI Root") ? path : "UI Root/mainmap/" + path;
    }

    public static GameObject Find(string path)
    {
        return Host.Find(Full(path));
    }

    public static bool Shown(string path)
    {
        return Find(path) != null;
    }

    public static string Text(string path)
    {
        return Find(path).GetComponent<UILabel>().text;
    }

    public static Vector3 Position(string path)
    {
        return Find(path).transform.localPosition;
    }

    public static int Sounds()
    {
        // Counts every "sound/button" entry that the UI Root AudioSource has played.
        return Find("UI Root").GetComponent<AudioSource>().played.Count(s => s == "sound/button");
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener stops at once, so the port is held
        // only for that moment.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Sets the static state of the engine and the game back to that of a new process.</summary>
    private static void Reset()
    {
        foreach (Type t in typeof(MainController).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes()))
        {
            // Constants and readonly fields are left alone; every other static field gets its
            // type's default, either null or a new zeroed struct.
            FieldInfo[] fields = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsLiteral && !f.IsInitOnly).ToArray();
            // Open generic definitions are skipped, since their static fields cannot be set
            // without type arguments; types with no mutable static field skip the initializer as
            // well.
            if (t.IsGenericTypeDefinition || fields.Length == 0) continue;
            foreach (FieldInfo f in fields) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            if (t.TypeInitializer == null) continue;
            // Reflection will not run a type initializer twice; a call from IL does.
            DynamicMethod rerun = new DynamicMethod("rerun", null, null, t.Module, true);
            ILGenerator il = rerun.GetILGenerator();
            il.Emit(OpCodes.Call, t.TypeInitializer);
            il.Emit(OpCodes.Ret);
            // Rerunning the initializer after clearing restores the field initializers, so each
            // launch starts from the values a new process would have.
            rerun.Invoke(null, null);
        }
    }
}
