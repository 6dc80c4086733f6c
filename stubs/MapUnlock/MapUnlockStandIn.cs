// Plain stand-in for the world unlock panel, which is not in this code: on gui/mapunlock, a button
// that opens the next world when the map's unlock hint shows for it, and a close button.
using UnityEngine;

public class MapUnlockStandIn : MonoBehaviour
{
    public GameObject btn_unlock;
    public GameObject btn_close;

    void Awake()
    {
        UIEventListener.Get(btn_unlock).onClick = delegate(GameObject button)
        {
            // The map's hint: the stars reach the open world's unlockstar, or three friends have helped.
            bool hint = BattleManager.GetAllSatr() >= WorldMapDataManager.GetData(UserModel.OpenWorldID).unlockstar || WorldUnlockModel.friends.Count >= 3;
            if (!hint || !WorldMapDataManager.CanUnlock(UserModel.OpenWorldID + 1)) return;
            SqliteManager.Instance.UpdateOpenWorld(UserModel.OpenWorldID + 1);
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.ON_WORLD_OPEN, null);
            Destroy(gameObject);
        };
        UIEventListener.Get(btn_close).onClick = delegate(GameObject button) { Destroy(gameObject); };
    }
}
