using UnityEngine;

/// <summary>The battle's board, on the battle panel. The match-3 play itself is not in this code.</summary>
public class GameController : MonoBehaviour
{
    public static GameController instObj;
    /// <summary>The stage being played.</summary>
    public static int SceneID;
    public static bool isFirstWin;
    public static bool isLevelUp;
    /// <summary>The board's cells a side, and a cell's size in the root's units.</summary>
    public static int gridSize = 9;

    /// <summary>The cells the board accepts while a guide shows; null for all.</summary>
    public Vector2[] _holeGrids;
    public Transform TheBoard;
    private Element[,] elements;

    void Awake()
    {
        instObj = this;
        elements = new Element[gridSize, gridSize];
        for (int y = 0; y < gridSize; y++)
        {
            for (int x = 0; x < gridSize; x++)
            {
                GameObject cell = new GameObject("cell" + x + "-" + y);
                cell.transform.parent = TheBoard;
                cell.transform.localPosition = GetPos(x, y);
                elements[y, x] = cell.AddComponent<Element>();
                elements[y, x].mTripletRole = new TripletRole { type = (x + 2 * y) % 6 };
            }
        }
    }

    void Start()
    {
        StartCoroutine(Assets.Scripts.com.tortaren.app.guide.GuideController.ShowFirstMapGuide());
    }

    /// <summary>A cell's position on the board, whose axes run opposite to the root's: cell (0,0) is the top right.</summary>
    public static Vector3 GetPos(int x, int y)
    {
        return new Vector3((gridSize / 2 - x) * gridSize, (gridSize / 2 - y) * gridSize, 0);
    }

    public Element GetElement(int y, int x)
    {
        return elements[y, x];
    }
}

/// <summary>A piece on the board.</summary>
public class Element : MonoBehaviour
{
    public TripletRole mTripletRole;
}

public class TripletRole
{
    /// <summary>The piece's kind.</summary>
    public int type;
}

/// <summary>The battle's interface, whose parts a guide may open.</summary>
public class BattleUI : MonoBehaviour
{
    public static BattleUI instObj;
    public GameObject boss;
    public GameObject bossmodle;
    public Transform[] _UseItemPanels;
    public GameObject _SceneCounter;
    public GameObject[] _SceneGoal;
    public GameObject _BossMedalPanel;

    void Awake()
    {
        instObj = this;
    }
}
