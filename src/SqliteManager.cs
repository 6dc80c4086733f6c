/*
 * Keeps game.db, a SQLite file in the data folder, in step with the game's in-memory models
 * through one lazily made instance and one connection. Open must run first, since every other
 * method uses the connection it sets. Open makes any missing tables, seeds the player row, and
 * copies each table into UserModel, BattleManager, FriendManager, ItemManager and MailManager. The
 * player's setters change UserModel first, then the stored row through UpdateUser, which also
 * dispatches PLAYER_CHANGE. The other writers store one keyed row with INSERT OR REPLACE, or
 * remove one with DELETE.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using UnityEngine;
using common.Common_Base;
using proto;

/// <summary>
/// The local store, game.db in the data folder: the player, the stage records, the friends, the
/// items and the cached mails. Values go in as parameters.
/// </summary>
public class SqliteManager
{
    private static SqliteManager instance;
    /// <summary>
    /// Null until Open runs, so any command built before then throws.
    /// </summary>
    private SqliteConnection connection;

    /// <summary>Gains that the map's effect has not shown yet.</summary>
    public int energyCount;
    public int rmbCount;
    public int moneyCount;

    public static SqliteManager Instance
    {
        get
        {
            if (instance == null) instance = new SqliteManager();
            return instance;
        }
    }

    /// <summary>Opens game.db, makes its tables when missing (a new player: level 1, world 1 open) and loads it.</summary>
    public void Open()
    {
        connection = new SqliteConnection("Data Source=" + Path.Combine(Application.persistentDataPath, "game.db"));
        connection.Open();
        // The INSERT adds a row only when user is empty, so a later launch keeps the stored
        // values. The new row is level 1, world 1 open, no money, rmb or energy, get_new_gift 0,
        // head 'head1' and an empty star_award.
        Execute("CREATE TABLE IF NOT EXISTS user (level INTEGER, open_world INTEGER, money INTEGER, rmb INTEGER, energy INTEGER, get_new_gift INTEGER, head TEXT, star_award TEXT);" +
            "CREATE TABLE IF NOT EXISTS battle (level INTEGER PRIMARY KEY, star INTEGER);" +
            "CREATE TABLE IF NOT EXISTS friend (id INTEGER PRIMARY KEY, send_gift INTEGER, get_gift INTEGER);" +
            "CREATE TABLE IF NOT EXISTS item (type INTEGER PRIMARY KEY, num INTEGER);" +
            "CREATE TABLE IF NOT EXISTS mail (id INTEGER PRIMARY KEY, type INTEGER, status INTEGER, sender_id INTEGER, sender_name TEXT, sender_icon TEXT);" +
            "INSERT INTO user SELECT 1, 1, 0, 0, 0, 0, 'head1', '' WHERE NOT EXISTS (SELECT 1 FROM user);");
        // The loop assigns on each row, so if user held several rows the last one read would win.
        // The current world map starts at the open world.
        foreach (SqliteDataReader r in Query("SELECT level, open_world, money, rmb, energy, get_new_gift, head, star_award FROM user"))
        {
            UserModel.level = r.GetInt32(0);
            UserModel.OpenWorldID = r.GetInt32(1);
            UserModel.currentWorldMap = UserModel.OpenWorldID;
            UserModel.money = r.GetInt32(2);
            UserModel.rmb = r.GetInt32(3);
            UserModel.energy = r.GetInt32(4);
            UserModel.get_new_gift = r.GetInt32(5);
            UserModel.head = r.GetString(6);
            UserModel.starAward = r.GetString(7);
        }
        foreach (SqliteDataReader r in Query("SELECT level, star FROM battle"))
        {
            BattleManager.battles[r.GetInt32(0)] = new Battle { level = r.GetInt32(0), star = r.GetInt32(1) };
        }
        List<Friend> friends = new List<Friend>();
        foreach (SqliteDataReader r in Query("SELECT id, send_gift, get_gift FROM friend"))
        {
            friends.Add(new Friend { id = r.GetInt64(0), sendGift = r.GetInt32(1), getGift = r.GetInt32(2) });
        }
        // Init replaces the friend list with the stored copy; a later
        // FriendManager.requestFriendList reply replaces it again and writes each friend back
        // through UpdateFriendData.
        FriendManager.Init(friends);
        foreach (SqliteDataReader r in Query("SELECT type, num FROM item"))
        {
            ItemManager.items[r.GetInt32(0)] = r.GetInt32(1);
        }
        List<RoleMailInfo> mails = new List<RoleMailInfo>();
        foreach (SqliteDataReader r in Query("SELECT id, type, status, sender_id, sender_name, sender_icon FROM mail"))
        {
            mails.Add(new RoleMailInfo { id = r.GetInt64(0), type = r.GetInt32(1), status = r.GetInt32(2), senderId = r.GetInt64(3), senderName = r.GetString(4), senderIcon = r.GetString(5) });
        }
        MailManager.Init(mails);
    }

    public void UpdateUserMoney(int money, int source)
    {
        UserModel.money = money;
        UpdateUser("money", money);
    }

    public void UpdateUserEnergy(int energy, int source)
    {
        UserModel.energy = energy;
        UpdateUser("energy", energy);
    }

    public void UpdateUserRmb(int rmb, int source, string extra)
    {
        UserModel.rmb = rmb;
        UpdateUser("rmb", rmb);
    }

    public void UpdateIsGetNewgift(int value)
    {
        UserModel.get_new_gift = value;
        UpdateUser("get_new_gift", value);
    }

    public void UpdateUserLevel(int level)
    {
        UserModel.level = level;
        UpdateUser("level", level);
    }

    public void UpdateOpenWorld(int world)
    {
        UserModel.OpenWorldID = world;
        UpdateUser("open_world", world);
    }

    public void UpdateBattleData(Battle battle)
    {
        BattleManager.battles[battle.level] = battle;
        // level is the primary key, so replaying a stage overwrites its row and its dictionary
        // entry. For example, a stored star 3 followed by a new star 1 leaves 1.
        Execute("INSERT OR REPLACE INTO battle VALUES ($0, $1)", battle.level, battle.star);
    }

    public void UpdateItemData(int type, int num)
    {
        // Only the table changes here; ItemManager.items is left as it is until the next Open.
        Execute("INSERT OR REPLACE INTO item VALUES ($0, $1)", type, num);
    }

    public void UpdateFriendData(Friend friend)
    {
        Execute("INSERT OR REPLACE INTO friend VALUES ($0, $1, $2)", friend.id, friend.sendGift, friend.getGift);
    }

    public void UpdateMailData(RoleMailInfo mail)
    {
        Execute("INSERT OR REPLACE INTO mail VALUES ($0, $1, $2, $3, $4, $5)", mail.id, mail.type, mail.status, mail.senderId, mail.senderName, mail.senderIcon);
        MailManager.Init(mail);
    }

    public void DeleteMailByID(long id)
    {
        Execute("DELETE FROM mail WHERE id = $0", id);
        MailManager.Init(id);
    }

    /// <summary>Stores the player's column (a name from this class, never a value) and dispatches PLAYER_CHANGE.</summary>
    private void UpdateUser(string column, int value)
    {
        // The column name is joined into the SQL text while the value goes in as $0. The column
        // must therefore be one of the user table's columns, or the statement fails. With no WHERE
        // clause, every row in user is set.
        Execute("UPDATE user SET " + column + " = $0", value);
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.PLAYER_CHANGE, null);
    }

    private SqliteCommand Command(string sql, object[] values)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            // Parameters are named by their position in values. For example, Execute("... ($0,
            // $1)", 5, 3) binds $0 to 5 and $1 to 3.
            command.Parameters.AddWithValue("$" + i, values[i]);
        }
        return command;
    }

    private void Execute(string sql, params object[] values)
    {
        using (SqliteCommand command = Command(sql, values))
        {
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The same reader is yielded for every row, so a caller must read its columns before the loop
    /// moves on. The command and reader are disposed when the enumeration ends, including when a
    /// foreach leaves early.
    /// </summary>
    private IEnumerable<SqliteDataReader> Query(string sql)
    {
        using (SqliteCommand command = Command(sql, new object[0]))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read()) yield return reader;
        }
    }
}
