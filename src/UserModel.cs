using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using proto;

namespace proto
{
    /// <summary>A stage's record: the stars of its best win.</summary>
    public class Battle
    {
        public int level;
        public int star;
    }
}

/// <summary>The player, as the local store loads it.</summary>
public class UserModel
{
    public const int MAX_STAGE_NUM = 40;
    public static int level = 1;
    /// <summary>The world the map shows.</summary>
    public static int currentWorldMap = 1;
    public static int OpenWorldID = 1;
    public static int money;
    public static int rmb;
    public static int energy;
    public static int get_new_gift;
    public static string head = "head1";
    /// <summary>JSON of the claimed award levels by world id, such as {"1":[1,2]}.</summary>
    public static string starAward = "";

    /// <summary>A one-time purchase on record. Billing is not here, so none is.</summary>
    public static bool isForeverRmbPay(string id)
    {
        return false;
    }
}

public class WorldMapData
{
    public int id;
    public int frist;
    public int last;
    /// <summary>The stars that unlock the world after this one.</summary>
    public int unlockstar;
    public string map;
}

public class WorldMapDataManager
{
    private static WorldMapData[] worlds;

    private static WorldMapData[] Worlds
    {
        get
        {
            if (worlds == null) worlds = ResourceManager.LoadConfig<WorldMapData[]>("worldmap");
            return worlds;
        }
    }

    /// <summary>Null for a world that does not exist.</summary>
    public static WorldMapData GetData(int world)
    {
        return Worlds.FirstOrDefault(w => w.id == world);
    }

    public static int GetWorldMapByLevel(int level)
    {
        WorldMapData data = Worlds.FirstOrDefault(w => level >= w.frist && level <= w.last);
        return data == null ? 0 : data.id;
    }

    /// <summary>The stars of the world's stages.</summary>
    public static int GetStarByWorldMap(int world)
    {
        WorldMapData data = GetData(world);
        return BattleManager.battles.Values.Where(b => b.level >= data.frist && b.level <= data.last).Sum(b => b.star);
    }

    /// <summary>The world exists past the open one and the last stage of the world before it has a star.</summary>
    public static bool CanUnlock(int world)
    {
        WorldMapData before = GetData(world - 1);
        Battle last = before == null ? null : BattleManager.GetBattleByLevel(before.last);
        return GetData(world) != null && world > UserModel.OpenWorldID && last != null && last.star > 0;
    }
}

public class MapPointData
{
    public int world;
    public int[][] points;
}

public class MapPointDataManager
{
    private static MapPointData[] maps;

    /// <summary>The positions of the world's nodes.</summary>
    public static List<Vector3> GetPointsByMap(int world)
    {
        if (maps == null) maps = ResourceManager.LoadConfig<MapPointData[]>("mappoint");
        return maps.First(m => m.world == world).points.Select(p => new Vector3(p[0], p[1], 0)).ToList();
    }

    /// <summary>The node of the player's stage on the world shown; the nearest end when the stage is on another world.</summary>
    public static Vector3 GetCurrentPoint()
    {
        List<Vector3> points = GetPointsByMap(UserModel.currentWorldMap);
        int index = UserModel.level - WorldMapDataManager.GetData(UserModel.currentWorldMap).frist;
        return points[System.Math.Max(0, System.Math.Min(points.Count - 1, index))];
    }
}

/// <summary>A star-award tier of a world: its level, and the stars that reach it.</summary>
public class Starsaward
{
    public int world;
    public int level;
    public int stars;
}

public class StarsawardManager
{
    private static Starsaward[] awards;

    public static List<Starsaward> getawarddata(int world)
    {
        if (awards == null) awards = ResourceManager.LoadConfig<Starsaward[]>("starsaward");
        return awards.Where(a => a.world == world).ToList();
    }
}

public class ItemData
{
    public int type;
    public string png;
}

public class ItemDataManager
{
    private static ItemData[] items;

    public static ItemData getData(int type)
    {
        if (items == null) items = ResourceManager.LoadConfig<ItemData[]>("items");
        return items.First(i => i.type == type);
    }
}

public class BattleManager
{
    /// <summary>The stage records by level, as the local store loads and keeps them.</summary>
    public static Dictionary<int, Battle> battles = new Dictionary<int, Battle>();

    /// <summary>Null for a stage never won.</summary>
    public static Battle GetBattleByLevel(int level)
    {
        Battle battle;
        battles.TryGetValue(level, out battle);
        return battle;
    }

    public static int GetAllSatr()
    {
        return battles.Values.Sum(b => b.star);
    }
}

public class ItemManager
{
    /// <summary>The player's items by type, as the local store loads them.</summary>
    public static Dictionary<int, int> items = new Dictionary<int, int>();

    public static void addItem(int type, int num, int source, long senderId = 0)
    {
        int have;
        items.TryGetValue(type, out have);
        items[type] = have + num;
        SqliteManager.Instance.UpdateItemData(type, have + num);
    }
}

public class WorldUnlockModel
{
    /// <summary>Friends who helped unlock the next world; filled outside this code.</summary>
    public static List<long> friends = new List<long>();
}

public class GiftData
{
    public int type;
    public int num;

    public GiftData()
    {
    }

    public GiftData(int type, int num)
    {
        this.type = type;
        this.num = num;
    }
}
