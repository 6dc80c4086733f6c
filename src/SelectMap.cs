using UnityEngine;
using proto;

/// <summary>A stage node of the world map, on btn_start of gui/main_mapnode.</summary>
public class SelectMap : MonoBehaviour
{
    public UILabel levelLabel;
    public GameObject[] stars;
    public GameObject hand;

    /// <summary>Shows the stage number (the world's first stage + index) and its stars.</summary>
    public void UpdateData(int index)
    {
        int level = WorldMapDataManager.GetData(UserModel.currentWorldMap).frist + index;
        levelLabel.text = level + "";
        Battle battle = BattleManager.GetBattleByLevel(level);
        for (int i = 0; i < stars.Length; i++)
        {
            stars[i].SetActive(battle != null && i < battle.star);
        }
    }

    /// <summary>Shows the hand, hidden after the seconds or on CLOSE_SHOW_HAND.</summary>
    public void ShowGuideHand(Vector3 offset, float seconds)
    {
        hand.SetActive(true);
        hand.transform.localPosition = offset;
        EventDispatcher.Instance().addEventListener(ModuleEvent.CLOSE_SHOW_HAND, OnCloseShowHand);
        Invoke("HideGuideHand", seconds);
    }

    private void OnCloseShowHand(EventBase e)
    {
        HideGuideHand();
    }

    private void HideGuideHand()
    {
        hand.SetActive(false);
        EventDispatcher.Instance().removeEventListener(ModuleEvent.CLOSE_SHOW_HAND, OnCloseShowHand);
    }
}
