/*
 * Shows a reward popup for gifts queued in a static list, then credits them. SetNewGift queues
 * gifts before the popup starts, and Start fills up to four icon slots from that list. Pressing
 * the get button marks the gift as taken in the database and credits each gift by type. It then
 * shows the LogicController mask, hides the popup, and one second later starts the current level.
 */
using UnityEngine;
using System.Collections.Generic;


public class NewGift : MonoBehaviour {
	
    public GameObject btn_get;
    public GameObject[] icons;

    /// <summary>
    /// The list is static, so every NewGift instance sees gifts queued by SetNewGift.
    /// </summary>
    public static List<GiftData> gifts = new List<GiftData>();
    


	// Use this for initialization
	void Start () {
        UIEventListener.Get(btn_get).onClick = onGetClick;
        // Exactly four slots are filled, so icons needs at least four entries. Labels are found by
        // name anywhere in the scene as "Label 1" to "Label 4".
        for (int i = 0; i < 4; i++)
        {
            GameObject icon = icons[i];
            if (i < gifts.Count && gifts[i] != null)
            {
                icon.GetComponent<UISprite>().spriteName = ItemDataManager.getData(gifts[i].type).png;

                GameObject.Find("Label " + (i + 1)).GetComponent<UILabel>().text = gifts[i].num+"";
            }
            else
            {

                icon.SetActive(false);
            }
        }
	}

    public static void SetNewGift(int type, int num)
    { 
        gifts.Add(new GiftData(type,num));
    }
	
   
    private void onGetClick(GameObject btn)
    {

        // The one-second delay runs ShowNextStart after the popup has been hidden below.
        Invoke("ShowNextStart",1);
        
        SqliteManager.Instance.UpdateIsGetNewgift(1);
        for (int i = 0; i < gifts.Count; i++)
        {
            GiftData gift = gifts[i];

            if (gift.type == 21)
            {

                // The new total (current money plus the gift amount) is passed, not the increment;
                // energy and rmb are handled the same way.
                SqliteManager.Instance.UpdateUserMoney(UserModel.money + gift.num,16);
            }
            else if (gift.type == 23)
            {
                SqliteManager.Instance.UpdateUserEnergy(UserModel.energy + gift.num, 5);
            }
            else if (gift.type == 22)
            {
                SqliteManager.Instance.UpdateUserRmb(UserModel.rmb + gift.num, 9, string.Empty);

            }
            else
            {
                ItemManager.addItem(gift.type, gift.num,5);
            }

        }
        
        if(LogicController.instObj)
            LogicController.instObj.mask.SetActive(true);
    	gameObject.SetActive(false);
       
    }


    private void ShowNextStart(){
		if (LogicController.instObj){
			LogicController.instObj.mask.SetActive (false);
		}
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.CLOSE_SHOW_HAND, null);
        MainController.instObj.StartClick(UserModel.level);

    }
    /// <summary>
    /// Closing destroys the popup without crediting any gifts.
    /// </summary>
    public void OnCloseClick()
    {
        MusicManager.instObj.PlaySound("sound/button",true);
        Destroy(this.gameObject);
    }
	// Update is called once per frame
	void Update () {
	    
	}
}
