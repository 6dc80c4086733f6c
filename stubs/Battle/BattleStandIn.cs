// Plain stand-in for the match-3 battle, which is not in this code: on the battle panel, buttons to
// win with 1 to 3 stars, to lose and to restart. A win is stored as the battle would store it.
using UnityEngine;
using proto;

public class BattleStandIn : MonoBehaviour
{
    public GameObject btn_win1;
    public GameObject btn_win2;
    public GameObject btn_win3;
    public GameObject btn_lose;
    public GameObject btn_restart;

    void Awake()
    {
        UIEventListener.Get(btn_win1).onClick = delegate(GameObject button) { Win(1); };
        UIEventListener.Get(btn_win2).onClick = delegate(GameObject button) { Win(2); };
        UIEventListener.Get(btn_win3).onClick = delegate(GameObject button) { Win(3); };
        UIEventListener.Get(btn_lose).onClick = delegate(GameObject button)
        {
            GameController.isFirstWin = false;
            GameController.isLevelUp = false;
            Close();
        };
        UIEventListener.Get(btn_restart).onClick = delegate(GameObject button)
        {
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.BATTLE_RESTART, null);
        };
    }

    /// <summary>Stores the stars, raises the level when the stage was the player's own, and adds a small reward.</summary>
    private void Win(int star)
    {
        int level = GameController.SceneID;
        Battle old = BattleManager.GetBattleByLevel(level);
        GameController.isFirstWin = old == null;
        if (old == null || old.star < star)
        {
            SqliteManager.Instance.UpdateBattleData(new Battle { level = level, star = star });
        }
        GameController.isLevelUp = level == UserModel.level;
        if (GameController.isLevelUp)
        {
            SqliteManager.Instance.UpdateUserLevel(level + 1);
        }
        SqliteManager.Instance.UpdateUserMoney(UserModel.money + 100 * star, 1);
        SqliteManager.Instance.moneyCount += 100 * star;
        SqliteManager.Instance.UpdateUserEnergy(UserModel.energy + 1, 1);
        SqliteManager.Instance.energyCount += 1;
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.BATTLE_CHANGE, null);
        Close();
    }

    /// <summary>Closes the battle and shows the main map again.</summary>
    private void Close()
    {
        LogicController.instObj.gameObject.SetActive(true);
        Destroy(gameObject);
    }
}
