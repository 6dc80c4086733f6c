/*
 * Runs the main world-map screen. It binds menu buttons to sounds and panel-opening events, builds
 * the current world's map prefab with a pool of 20 stage nodes, places the player's head marker,
 * and refreshes the star-award, unlock and side-button state from UserModel and the manager
 * classes. Reset runs from Start, and from each later OnEnable; it rebuilds the map and then plays
 * pending resource effects. OnEnable and OnDisable add and remove EventDispatcher listeners, so
 * world, mail, player, battle and friend events re-run the matching refresh. A rewarded-ad button
 * is polled every frame against a static cooldown that is persisted in PlayerPrefs.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using proto;
using LitJson;

public class LogicController : MonoBehaviour
{	
	/// <summary>
	/// Set in Awake to the most recently awakened instance, so other scripts can reach this
	/// controller through a static.
	/// </summary>
	public static LogicController instObj;
	public GameObject numBar;
	public GameObject starsCount;
  	public GameObject starsAward;
    public GameObject bagButton;
    public GameObject friendButton;
    public GameObject shopButton;
    public GameObject mailButton;
	public GameObject mail_num;
	public GameObject configButton;
	public GameObject leftButton;
	public GameObject rightButton;
	public GameObject setButton;
	public GameObject aboutButton;
	public GameObject unlockButton;
	public GameObject expectedButton;
  public GameObject adButton;
  public GameObject newButton;
  public GameObject superButton;
  public GameObject fightButton;
  public GameObject addFriendButton;
  public GameObject leftTip;
	public GameObject rightTip;
  public GameObject leftGrid;
  public GameObject rightGrid;
  public GameObject scrollView;
  public GameObject Texture;
  public GameObject mapPanel;

  /// <summary>
  /// Restacked vertically by delayUpdatePositon: only active entries take a slot, in array order.
  /// </summary>
  public GameObject[] hideButtons;
  /// <summary>
  /// Restacked like hideButtons, but with its own start height and spacing.
  /// </summary>
  public GameObject[] packgeButtons;

	public GameObject mask;
  public GameObject nodeMap;
  public GameObject starNum;
  /// <summary>
  /// Cleared at the start of every showMap rebuild.
  /// </summary>
  public bool hasNowStage = false;

	/// <summary>
	/// One flag per entry of nowAwards, same index. True means the award's star threshold is
	/// reached and its level is not in the claimed list.
	/// </summary>
	private bool[] isGet;
  private GameObject _map;
  private GameObject _head;
  /// <summary>
  /// Fixed pool of 20 node objects. showMap creates them lazily and reuses them across worlds; the
  /// slot is a stage's position within its world, hence the %20 used elsewhere.
  /// </summary>
  private GameObject[] spotNodes;
  /// <summary>
  /// Passed to UnityAdsHelper for readiness and display, and passed again to UpdateUserRmb when
  /// rewarding.
  /// </summary>
  private string zoneID = "ad";

  private float rewardCooldown = 10; // seconds between each reward 
  
  private List<Starsaward> nowAwards;
  private int resetCount;
	/// <summary>
	/// Accumulator shared by getResourceEffect and localToWorldPosition; getResourceEffect seeds it
	/// before each walk.
	/// </summary>
	private Vector3 worldPosition;

  private bool unlockGuide;

  /// <summary>
  /// Gates the per-frame ad-button toggle in Update; it becomes true at the end of Start.
  /// </summary>
  private bool interactable;
  /// <summary>
  /// Static, so every instance shares one cooldown. It is loaded lazily by GetRewardCooldownTime.
  /// </summary>
  private static System.DateTime _rewardCooldownTime;

  /// <summary>
  /// Awake runs before OnEnable and Start, so the node pool, the award list and the click handlers
  /// exist before the first Reset. Each onClick is assigned rather than added, so running this
  /// again replaces handlers instead of stacking them.
  /// </summary>
  private void Awake()
	{
    instObj = this;
    spotNodes = new GameObject[20];
    nowAwards = new List<Starsaward>();
    
		UIEventListener.Get(starsAward).onClick = OnStarsClick;
		UIEventListener.Get(bagButton).onClick = OnBagClick;
     UIEventListener.Get(friendButton).onClick = onFriendClick;
     UIEventListener.Get(mailButton).onClick = onMailClick;
		UIEventListener.Get(shopButton).onClick = onShopClick;
		UIEventListener.Get(configButton).onClick = onSetClick;
		UIEventListener.Get(leftButton).onClick = onLeftClick;
		UIEventListener.Get(rightButton).onClick = onRightClick;
		UIEventListener.Get(setButton).onClick = onAboutClick;
		UIEventListener.Get(aboutButton).onClick = onAboutClick;
		UIEventListener.Get(unlockButton).onClick = onUnlockClick;
		UIEventListener.Get(expectedButton).onClick = onExpectedClick;
    UIEventListener.Get(adButton).onClick = onAdClick;
    UIEventListener.Get(newButton).onClick = onNewClick;
    UIEventListener.Get(superButton).onClick = onSuperClick;
    UIEventListener.Get(fightButton).onClick = onFightClick;
    UIEventListener.Get(addFriendButton).onClick = onAddFriendClick;
    // Scroll settling drives the edge tips through onStopMove.
    scrollView.GetComponent<UIScrollView>().onStoppedMoving = onStopMove;

    // Outside the first start, the add-friend highlight begins hidden; delayUpdatePositon can turn
    // it back on.
    if(MainController.startCount > 1)
    {
      addFriendButton.transform.Find("bg").gameObject.SetActive(false);
    }
	}

  /// <summary>
  /// Called when the map scroll stops. At or beyond ±max, a positive y shows the left tip unless
  /// world 1 is on screen, and a negative y shows the right tip only while a later world is open.
  /// Anywhere between the edges, both tips and both arrow animators are turned off. A disabled
  /// Animator keeps its last pose, so scale and rotation are reset by hand.
  /// </summary>
  private void onStopMove()
  {
     float max = scrollView.GetComponent<UIScrollView>().getMaxMove();
     float move = scrollView.transform.localPosition.y;
    if(move<=-max||move>=max)
    {
      if(move>0)
      {
        rightTip.SetActive(false);
        leftTip.SetActive (UserModel.currentWorldMap!=1);
        leftButton.GetComponent<Animator>().enabled = (UserModel.currentWorldMap!=1);
        rightButton.GetComponent<Animator>().enabled = false;
        rightButton.transform.localScale = Vector3.one;
        rightButton.transform.localRotation = Quaternion.Euler(0,0,0);
      }
      else
      {
        leftTip.SetActive (false);
        rightTip.SetActive (UserModel.currentWorldMap < UserModel.OpenWorldID);
        rightButton.GetComponent<Animator>().enabled = (UserModel.currentWorldMap < UserModel.OpenWorldID);
        leftButton.GetComponent<Animator>().enabled = false;
        leftButton.transform.localScale = Vector3.one;
        leftButton.transform.localRotation = Quaternion.Euler(0,0,0);
      }
    }
    else
    {
      leftTip.SetActive (false);
      rightTip.SetActive (false);
      leftButton.GetComponent<Animator>().enabled = false;
      rightButton.GetComponent<Animator>().enabled = false;
      leftButton.transform.localScale = Vector3.one;
      rightButton.transform.localScale = Vector3.one;
      leftButton.transform.localRotation = Quaternion.Euler(0,0,0);
      rightButton.transform.localRotation = Quaternion.Euler(0,0,0);
    }
  }

  /// <summary>
  /// Order matters: updateMap fills spotNodes before getResourceEffect reads a node for the effect
  /// origin. The mail button stays hidden until a MAIL_COUNT_CHANGED event reports a nonzero count.
  /// </summary>
  private void Reset()
  {
    mailButton.SetActive(false);
    MailModel.init();
    MailModel.getMailList(true);
    StartCoroutine(setScale());
    updateMap();
    initUnlock();
    initButtonPositon();
    getResourceEffect();
  }

	/// <summary>
	/// resetCount becomes 1 here. OnEnable, which runs before Start on the first enable, therefore
	/// skips Reset only that first time.
	/// </summary>
	private void Start()
	{
    Reset();
    resetCount++;
    adButton.SetActive(false);

    // Loads the persisted cooldown, or the current time, into the static field before Update
    // starts polling IsReady.
    _rewardCooldownTime = GetRewardCooldownTime();
    interactable = true;

    StartCoroutine(setScale());
	}

  /// <summary>
  /// Waits for end of frame so the UITexture has its final width. It then scales the map uniformly
  /// by width/720; a width of 1080 gives 1.5 on x and y, while z stays 1.
  /// </summary>
  public IEnumerator setScale()
	{
		yield return new WaitForEndOfFrame();

    float scale = Texture.GetComponent<UITexture>().width/720.0f;
    scrollView.transform.Find("map").localScale = new Vector3(scale, scale, 1);
		
	}
	private void OnEnable()
	{
    // Skipped on the very first enable because Start calls Reset itself.
    if(resetCount!=0)
    {
      Reset();
    }
    EventDispatcher.Instance().addEventListener(ModuleEvent.ON_WORLD_OPEN, OnWorldOpen);
		EventDispatcher.Instance().addEventListener(ModuleEvent.MAIL_COUNT_CHANGED, OnMailCountChange);
		EventDispatcher.Instance().addEventListener(ModuleEvent.PLAYER_CHANGE, OnPlayerChange);
    EventDispatcher.Instance().addEventListener(ModuleEvent.BATTLE_CHANGE, OnBattleChange);
		EventDispatcher.Instance().addEventListener(ModuleEvent.FRIEND_CHANGE, OnFriendChange);
    EventDispatcher.Instance().addEventListener(ModuleEvent.NETDISCONNECTED, OnConnectError);
	}

	private void OnDisable()
	{
    EventDispatcher.Instance().removeEventListener(ModuleEvent.ON_WORLD_OPEN, OnWorldOpen);
		EventDispatcher.Instance().removeEventListener(ModuleEvent.MAIL_COUNT_CHANGED, OnMailCountChange);
		EventDispatcher.Instance().removeEventListener(ModuleEvent.PLAYER_CHANGE, OnPlayerChange);
    EventDispatcher.Instance().removeEventListener(ModuleEvent.BATTLE_CHANGE, OnBattleChange);
		EventDispatcher.Instance().removeEventListener(ModuleEvent.FRIEND_CHANGE, OnFriendChange);
    EventDispatcher.Instance().removeEventListener(ModuleEvent.NETDISCONNECTED, OnConnectError);
	}

  /// <summary>
  /// Public entry to the side-button refresh; it goes through updatePositon to delayUpdatePositon.
  /// </summary>
  public void initButtonPositon()
  {
     updatePositon();
  }

  private void updatePositon()
  {
    delayUpdatePositon();
  }

  /// <summary>
  /// Sets each side button's visibility from UserModel, friend and battle state, then restacks.
  /// SetActive must run before the stacking loops, because only buttons whose activeSelf is true
  /// get a slot.
  /// </summary>
  private void delayUpdatePositon()
  {
     newButton.SetActive(UserModel.get_new_gift!=1);

     superButton.SetActive(!UserModel.isForeverRmbPay("supergift") && UserModel.level>7);

      fightButton.SetActive(UserModel.level >= 26);
      addFriendButton.SetActive(ClientSocket.inst.Connected && UserModel.level > 15 && FriendManager.GetFriends().Count <10);
      // The add-friend highlight turns on only when the button is visible, SceneID is 15 and
      // isFirstWin is set.
      if(addFriendButton.activeSelf && GameController.SceneID ==15 && GameController.isFirstWin)
      {
        addFriendButton.transform.Find("bg").gameObject.SetActive(true);
      }
      Battle dieBattle = BattleManager.GetBattleByLevel(GameController.SceneID);
      // At level 26 with no battle record for the current SceneID, this shows the fight highlight
      // and sets the boss-guide flag.
      if(UserModel.level == 26 && dieBattle == null)
      {
        GameObject bg = fightButton.transform.Find("bg").gameObject;
        bg.SetActive(true);
        Assets.Scripts.com.tortaren.app.guide.GuideController.IsShowBossGuide = true;
      }
       // Visible hideButtons stack downward from 440 in steps of 140 and keep their x: y is 300,
       // 160, 20 and so on. Hidden ones keep their old position, and the two-argument Vector3 sets
       // z to 0.
       int index = 1;
       for (int i = 0; i < hideButtons.Length; i++)
       {
         if (hideButtons[i].activeSelf)
         {
            float x = hideButtons[i].transform.localPosition.x;
           
            hideButtons[i].transform.localPosition = new Vector3(x,440-index*140);
           index++;
         }
       }

        // packgeButtons stack from 580 in steps of 150: y is 430, 280, 130 and so on.
        index = 1;
        for (int i = 0; i < packgeButtons.Length; i++)
        {
          if (packgeButtons[i].activeSelf)
          {
            float x = packgeButtons[i].transform.localPosition.x;
           
            packgeButtons[i].transform.localPosition = new Vector3(x,580-index*150);
           index++;
          }
        }
  }

	/// <summary>
	/// Adds each parent's local x and y to worldPosition, recursing upward until obj's transform is
	/// this object's root. Parent scale and rotation are ignored, so the result is only a sum of
	/// local offsets. The caller seeds worldPosition with the node's own localPosition, and obj
	/// must sit under this object's root.
	/// </summary>
	private void localToWorldPosition(GameObject obj)
    {
    	if(obj.transform!=gameObject.transform.root)
    	{
    		worldPosition.x+=obj.transform.parent.localPosition.x;
   			worldPosition.y+=obj.transform.parent.localPosition.y;
    		localToWorldPosition(obj.transform.parent.gameObject);
    	}
    }

  /// <summary>
  /// Plays fly-in effects starting at the node of the stage last played, but only when that stage
  /// belongs to the world on screen. index is the stage number minus the world's frist stage; for
  /// example, SceneID 45 in a world whose frist is 41 gives node 4.
  /// </summary>
  private void getResourceEffect()
  {
    // SceneID values 0 and 9999 skip the effect before any node lookup.
    if (GameController.SceneID == 0) return;
    if (GameController.SceneID == 9999) return;
    if (WorldMapDataManager.GetWorldMapByLevel(GameController.SceneID) != UserModel.currentWorldMap
    ) return;
    int index = GameController.SceneID - WorldMapDataManager.GetData(UserModel.currentWorldMap).frist;
    worldPosition = spotNodes[index].transform.localPosition;
    localToWorldPosition(spotNodes[index]);
    // Shifts the start point 10 units right of the node.
    worldPosition.x += 10;
    // Each pending SqliteManager counter above zero spawns its own effect and is then zeroed, so
    // each batch plays once.
    if (SqliteManager.Instance.energyCount > 0)
    {
      ResourceManager.inst.InstantiatePrefab("effect/getresource", this.transform.root);
      GetResourceEffect.instObj.getResource(3, SqliteManager.Instance.energyCount, worldPosition);
      SqliteManager.Instance.energyCount = 0;
    }
    if (SqliteManager.Instance.rmbCount > 0)
    {
      ResourceManager.inst.InstantiatePrefab("effect/getresource", this.transform.root);
      GetResourceEffect.instObj.getResource(1, SqliteManager.Instance.rmbCount, worldPosition);
      SqliteManager.Instance.rmbCount = 0;
    }
    if (SqliteManager.Instance.moneyCount > 0)
    {
      ResourceManager.inst.InstantiatePrefab("effect/getresource", this.transform.root);
      GetResourceEffect.instObj.getResource(2, SqliteManager.Instance.moneyCount, worldPosition);
      SqliteManager.Instance.moneyCount = 0;
    }
  }

  /// <summary>
  /// Public rebuild that also clears the edge tips and resets the arrow poses, as the arrow clicks
  /// do.
  /// </summary>
  public void updateMapShow()
  {
     updateMap();
     leftTip.SetActive (false);
     rightTip.SetActive (false);
    leftButton.GetComponent<Animator>().enabled = false;
    rightButton.GetComponent<Animator>().enabled = false;
    leftButton.transform.localScale = Vector3.one;
    rightButton.transform.localScale = Vector3.one;
    leftButton.transform.localRotation = Quaternion.Euler(0,0,0);
    rightButton.transform.localRotation = Quaternion.Euler(0,0,0);
  }
  private void updateMap()
  {
    initHead();
    showMap();
  }

  private void OnPlayerChange(EventBase eb)
  {
     initHead();
     initButtonPositon();
  }
  private void OnFriendChange(EventBase eb)
  {
	  initButtonPositon();
  }

  private void OnBattleChange(EventBase eb)
  {
		initUnlock();
  }

  /// <summary>
  /// Has three outcomes. At or past MAX_STAGE_NUM, only the expected button shows. Otherwise, the
  /// unlock button appears once the open world's last stage has at least one star, and if that
  /// stage is unplayed or starless both buttons hide.
  /// </summary>
  private void initUnlock()
  {
    if (UserModel.level >= UserModel.MAX_STAGE_NUM)
    {
      unlockButton.SetActive(false);
      expectedButton.SetActive(true);
    }
    else
    {
      WorldMapData openWorld = WorldMapDataManager.GetData(UserModel.OpenWorldID);
      Battle lastBattle = BattleManager.GetBattleByLevel(openWorld.last);
      if (lastBattle != null && lastBattle.star > 0)
      {
        unlockButton.SetActive(true);
        expectedButton.SetActive(false);
        int stars = openWorld.unlockstar;
        int starCount = BattleManager.GetAllSatr();
        // Shows unlocktip with animation when total stars reach the open world's unlockstar, or
        // when WorldUnlockModel has at least 3 friends; otherwise it shows checktip with no
        // animation.
        if (starCount >= stars || WorldUnlockModel.friends.Count>=3)
        {
          unlockButton.transform.Find("unlocktip").gameObject.SetActive(true);
          unlockButton.transform.Find("checktip").gameObject.SetActive(false);
          unlockButton.transform.GetComponent<Animator>().enabled = true;
        } else {
          unlockButton.transform.Find("unlocktip").gameObject.SetActive(false);
          unlockButton.transform.Find("checktip").gameObject.SetActive(true);

          unlockButton.transform.GetComponent<Animator>().enabled = false;
        }
      }
      else
      {
        unlockButton.SetActive(false);
        expectedButton.SetActive(false);
      }
    }
  }


  /// <summary>
  /// Decides whether any star award in the current world can be claimed and sets the star indicator
  /// from that. An award counts when its stars are at most the world's star total and its level is
  /// not in the claimed list. That list is read from the UserModel.starAward JSON, under the
  /// current world's id as the key.
  /// </summary>
  public void initStarAward()
  {
    nowAwards = StarsawardManager.getawarddata(UserModel.currentWorldMap);

    List<int> haveGetList = new List<int>();
    JSONNode jd = JSONNode.Parse(UserModel.starAward);
    // When Parse gives null, the claimed list stays empty and every reached award counts as new.
    if (jd != null)
    {
      haveGetList = jsonToList(jd[UserModel.currentWorldMap.ToString()].ToString());
    }

    bool hasNewAward = false;
    isGet = new bool[nowAwards.Count];
    for (int i = 0; i < nowAwards.Count; i++)
    {
      if (nowAwards[i].stars <= WorldMapDataManager.GetStarByWorldMap(UserModel.currentWorldMap))
      {
        isGet[i] = true;
        for (int j = 0; j < haveGetList.Count; j++)
        {
          if (nowAwards[i].level == haveGetList[j])
          {
            isGet[i] = false;
            break;
          }
        }
      }

      // The loop stops at the first claimable award, so isGet marks at most one entry. Example:
      // with 20 stars, awards at 10, 20 and 30, and claimed [10], entry 0 is false, entry 1 is
      // true, and the loop stops.
      if (isGet[i])
      {
        hasNewAward = true;
        break;
      }
    }

    if (hasNewAward)
    {
      starNum.GetComponent<Animator>().enabled = true;
      starNum.GetComponent<Animator>().Play("tipstaraward");
      starsAward.transform.Find("award").gameObject.SetActive(true);
    }
    else
    {
      starNum.GetComponent<Animator>().enabled = false;
      starNum.GetComponent<UISprite>().transform.localScale = Vector3.one;
      starNum.GetComponent<UISprite>().transform.localRotation = Quaternion.Euler(0,0,0);
      starsAward.transform.Find("award").gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Reads a flat int array by stripping the brackets and splitting on commas. Tokens that fail
  /// int.TryParse are skipped, which includes the single empty token from "[]" and quoted entries.
  /// For example, "[3, 7]" gives {3, 7}, since surrounding spaces parse.
  /// </summary>
  private List<int> jsonToList(string str)
  {
    List<int> ret = new List<int>();
    string[] collectId = str.Replace("[", string.Empty).Replace("]", string.Empty).Split(',');
    for (int i = 0; i < collectId.Length; i++)
    {
        int level;
        if (int.TryParse(collectId[i], out level))
            ret.Add(level);
    }
    return ret;
  }

	/// <summary>
	/// Swaps in the world's map prefab, then sets the arrows from the world bounds (left hidden on
	/// world 1, right hidden at OpenWorldID). It then places pooled nodes on the world's points,
	/// scrolls toward the current point, and refreshes the star award and star bar.
	/// </summary>
	private void showMap()
	{
    hasNowStage = false;
    DestroyObject(_map);
    string mapName = "gui/" + WorldMapDataManager.GetData(UserModel.currentWorldMap).map;
    _map = ResourceManager.inst.InstantiatePrefab(mapName, nodeMap.transform);
    _map.transform.localPosition = Vector3.zero;

    leftButton.SetActive(UserModel.currentWorldMap!=1);
    rightButton.SetActive( UserModel.currentWorldMap < UserModel.OpenWorldID);

    List<Vector3> points = MapPointDataManager.GetPointsByMap(UserModel.currentWorldMap);
    // Nodes beyond points.Count are hidden, not destroyed, so they can be reused when another
    // world has more points.
    for(int i=0;i<spotNodes.Length;i++)
    {
    	if(i<points.Count)
    	{
			if (spotNodes[i] ==null)
		      {
		        spotNodes[i] = ResourceManager.inst.InstantiatePrefab("gui/main_mapnode", nodeMap.transform);
		        spotNodes[i].transform.Find("btn_start").GetComponent<UIDragScrollView>().scrollView =mapPanel.GetComponent<UIScrollView>();
		      }
		      spotNodes[i].SetActive(true);
		    	spotNodes[i].transform.localPosition = points[i];
		      // UpdateData gets the node's slot index within the world.
		      spotNodes[i].transform.Find("btn_start").GetComponent<SelectMap>().UpdateData(i);
    	}
    	else if(spotNodes[i]!=null)
    	{
    		spotNodes[i].SetActive(false);
    	}
    }

    Vector3 delta = Vector3.zero;
    Vector3 nowp = mapPanel.transform.localPosition;
    Vector3 targetp = MapPointDataManager.GetCurrentPoint();
    float max = scrollView.GetComponent<UIScrollView>().getMaxMove();
    // Clamps the target to just inside ±max. For example, with max 500 a target of 800 becomes
    // 499, and −800 becomes −499.
    if(targetp.y>max)
    {
      targetp.y = max-1;
    }
    if(targetp.y<-max)
    {
      targetp.y = -max+1;
    }
    // Moves the panel so its y ends at −target.y. For example, now 100 and target 499 give a delta
    // of −599.
    delta.y = -targetp.y-nowp.y;
    mapPanel.GetComponent<UIScrollView>().MoveRelative(delta);


    initStarAward();
    updateStarsNum();
	}
  /// <summary>
  /// The bar x is (stars/(stages*3) − 1) * 97, truncated and clamped to [−97, 0]. For stages 1..20
  /// (60 stars) with 30 earned, percent is 0.5 and −48.5 truncates to −48. A full world gives 0 and
  /// an empty one −97. The label reads "30/60".
  /// </summary>
  private void updateStarsNum()
  {
    WorldMapData data = WorldMapDataManager.GetData(UserModel.currentWorldMap);
    double percent = (double)WorldMapDataManager.GetStarByWorldMap(UserModel.currentWorldMap) / ((data.last - data.frist + 1)*3);
    int num = (int)((percent-1)*97);
    if(num<-97)
    {
      num = -97;
    }
    if(num>0)
    {
      num=0;
    }
    numBar.transform.localPosition = new Vector3(num, 0,0);
    starsCount.GetComponent<UILabel>().text = WorldMapDataManager.GetStarByWorldMap(UserModel.currentWorldMap)+"/"+(data.last - data.frist + 1)*3;
  }
	/// <summary>
	/// Puts the head marker on the player's stage node in the world on screen. When
	/// CanUnlock(OpenWorldID + 1) is true, the level is taken one lower. If that level is past this
	/// world's last stage, the head is hidden and nothing else runs.
	/// </summary>
	private void initHead()
	{
		int level = UserModel.level;

    bool isLockWorld = WorldMapDataManager.CanUnlock(UserModel.OpenWorldID +1);
    if(isLockWorld)
    {
      level-=1;
    }

    WorldMapData mapdata = WorldMapDataManager.GetData(UserModel.currentWorldMap);
		if(level>mapdata.last)
    {
      if(_head!=null)
      {
      _head.SetActive(false);
      }
      return;
    }

    if(_head==null)
    {
      // Created under this transform, then reparented to nodeMap below so it scrolls with the
      // nodes.
      _head = ResourceManager.inst.InstantiatePrefab ("gui/MyHead", this.transform);
    }else
    {
      _head.SetActive(true);
    }

    _head.transform.Find("movie").Find("headIcon").GetComponent<UISprite>().spriteName = UserModel.head;

	   List<Vector3> points = MapPointDataManager.GetPointsByMap(UserModel.currentWorldMap);
     int index;
      // On a level-up (outside the unlock case), the head starts one node back at (level−2)%20,
      // input is masked, and PlayHeadMove slides it after 1.5 s. For example, level 23 starts at
      // slot 1 and later moves to slot 2.
      if(GameController.isLevelUp && !isLockWorld)
      {
        index =  (level-1-1)%20;
        mask.SetActive(true);
        Invoke("PlayHeadMove", 1.5f);
      }
      else
      {
          index = (level-1)%20;
      }
      _head.transform.parent = nodeMap.transform;
    	// Sits 50 units above the node.
    	Vector3 pos = new Vector3 (points [index].x, points [index].y + 50, points [index].z);
      _head.transform.localPosition = pos;
      _head.transform.localScale = Vector3.one;

	}

  /// <summary>
  /// Uses the same level-to-slot mapping as initHead, so it needs the node for that slot to exist
  /// in the pool.
  /// </summary>
  public void ShowHand(int level){
    int index = (level-1)%20;
    spotNodes[index].transform.Find("btn_start").GetComponent<SelectMap>().ShowGuideHand(Vector3.zero,2f);
  }

  /// <summary>
  /// Invoked by name 1.5 s after a level-up. Lifts the mask and starts the head animation. Unless
  /// the next world can unlock, it tweens the head over 1 s to the node for (level−1)%20. Except at
  /// level 8 while connected, or at level 26, it masks input again and calls ShowNextStart after 1
  /// s.
  /// </summary>
  void PlayHeadMove()
  {
    // Started by string name, as are the Invoke calls, so renaming PlayHeadMovie, PlayHeadMove or
    // ShowNextStart breaks these calls without a compile error.
    StartCoroutine("PlayHeadMovie");
    mask.SetActive(false);
    int level = UserModel.level;
    bool unlockWorld = WorldMapDataManager.CanUnlock(UserModel.OpenWorldID +1);
    if(unlockWorld)
    {
        return;
    }
    int index = (level-1)%20;
    List<Vector3> points = MapPointDataManager.GetPointsByMap(UserModel.currentWorldMap);
    Vector3 pos = new Vector3 (points [index].x, points [index].y + 50, points [index].z);
    TweenPosition.Begin(_head,1, pos);
    if((UserModel.level==8 && ClientSocket.inst.Connected)||UserModel.level == 26)
    {
        return;
    }
      mask.SetActive(true);
    Invoke("ShowNextStart", 1);
  }

  /// <summary>
  /// Plays the "movestage" state and yields once.
  /// </summary>
  private IEnumerator PlayHeadMovie(){
    _head.transform.Find("movie").GetComponent<Animator>().Play("movestage");
    yield return true;
  }    

  /// <summary>
  /// Ends the automatic advance: unmasks, closes any guide hand, and asks MainController to start
  /// the stage for the current level.
  /// </summary>
  public void ShowNextStart()
  {
      mask.SetActive(false);
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.CLOSE_SHOW_HAND, null);
	   MainController.instObj.StartClick (UserModel.level);
  }

	/// <summary>
	/// eventValue must hold a boxed int, or the cast throws. A zero count hides the mail button;
	/// after that the side-button layout is re-run.
	/// </summary>
	private void OnMailCountChange(EventBase e)
	{
		int count = (int)e.eventValue;
		Console.print ("main get mail list cnt:" + count);
		mail_num.transform.Find("txt").gameObject.GetComponent<UILabel> ().text = count + "";

    if (count == 0)
    {
      mailButton.SetActive(false);
    }
    else
    {
      mailButton.SetActive(true);
      mail_num.transform.Find("txt").gameObject.GetComponent<UILabel> ().text = count + "";
    }
    initButtonPositon();
	}

	private void OnDestroy()
	{
    
	}

  /// <summary>
  /// Wraps OPEN_PANEL: isCache is carried in the isChche field and param is passed as is.
  /// </summary>
  private void showPanel(string path, bool isCache = false, object param = null)
    {
        var tmpEvent = new OpenPanelEvent();
      tmpEvent.eventName = ModuleEvent.OPEN_PANEL;
      tmpEvent.path = path;
      tmpEvent.isChche = isCache;
      tmpEvent.param = param;
      EventDispatcher.Instance().DispatchEvent(tmpEvent);
    }

  private void OnConnectError(EventBase evt)
  {

  }

  private void OnStarsClick(GameObject button)
  {
    MusicManager.instObj.PlaySound("sound/button");
   // Opens the star-award prefab under this object's parent instead of going through the panel
   // event.
   ResourceManager.inst.InstantiatePrefab("gui/starsaward", transform.parent);
  }

  private void OnBagClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("Bag");
  }

  public void onFightClick(GameObject button)
  {
    MusicManager.instObj.PlaySound("sound/button");
    GameObject bg = fightButton.transform.Find("bg").gameObject;
    bg.SetActive(false);
    showPanel("challenge");
  }

  /// <summary>
  /// Builds the event inline with param 1 and no cache flag. onFriendClick opens the same panel
  /// with −1.
  /// </summary>
  public void onAddFriendClick(GameObject button)
  {
    MusicManager.instObj.PlaySound("sound/button");
    addFriendButton.transform.Find("bg").gameObject.SetActive(false);
    OpenPanelEvent tmpEvent = new OpenPanelEvent();
    tmpEvent.eventName = ModuleEvent.OPEN_PANEL;
    tmpEvent.path = "Friend";
    tmpEvent.param = 1;
    EventDispatcher.Instance().DispatchEvent(tmpEvent);
  }

  private void onFriendClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("Friend", false, -1);
  }

  private void onMailClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("Mail");
  }

  private void onShopClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("Shop", false, -1);
  }

  private void onConfigClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("mainmap", true,null);
  }

  /// <summary>
  /// Steps to the previous world with a floor of 1, rebuilds, and resets the tips and arrows.
  /// </summary>
  private void onLeftClick(GameObject button)
  {
    UserModel.currentWorldMap--;
    if (UserModel.currentWorldMap < 1)
    {
      UserModel.currentWorldMap = 1;
    }
		updateMap ();
	  leftTip.SetActive (false);
	  rightTip.SetActive (false);
    leftButton.GetComponent<Animator>().enabled = false;
    rightButton.GetComponent<Animator>().enabled = false;
    leftButton.transform.localScale = Vector3.one;
    rightButton.transform.localScale = Vector3.one;
    leftButton.transform.localRotation = Quaternion.Euler(0,0,0);
    rightButton.transform.localRotation = Quaternion.Euler(0,0,0);
  }

  /// <summary>
  /// Steps to the next world, capped at OpenWorldID, so unopened worlds are never shown.
  /// </summary>
  private void onRightClick(GameObject button)
  {
    UserModel.currentWorldMap++;
    int openId = UserModel.OpenWorldID;
    if (UserModel.currentWorldMap > openId)
    {
      UserModel.currentWorldMap = openId;
    }
		updateMap ();
	  leftTip.SetActive (false);
	  rightTip.SetActive (false);
    leftButton.GetComponent<Animator>().enabled = false;
    rightButton.GetComponent<Animator>().enabled = false;
    leftButton.transform.localScale = Vector3.one;
    rightButton.transform.localScale = Vector3.one;
    leftButton.transform.localRotation = Quaternion.Euler(0,0,0);
    rightButton.transform.localRotation = Quaternion.Euler(0,0,0);
  }

  private void onSetClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("main_set");
  }
	private void onAboutClick(GameObject button)
	{
		MusicManager.instObj.PlaySound("sound/button");
	    showPanel("about");
	}
	private void onUnlockClick(GameObject button)
	{
		MusicManager.instObj.PlaySound("sound/button");
    unlockButton.transform.Find("unlocktip").gameObject.SetActive(false);
    unlockButton.transform.Find("checktip").gameObject.SetActive(false);
	    showPanel("mapunlock");
	}

  /// <summary>
  /// Jumps to the newly opened world before rebuilding, so the map and the unlock state match it.
  /// </summary>
  private void OnWorldOpen(EventBase eb)
  {
		UserModel.currentWorldMap = UserModel.OpenWorldID;
    updateMap();
    initUnlock();
  }

  private void onExpectedClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("jingqingqidai");
  }

    // ADS
  private void onAdClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    UnityAdsHelper.ShowAd(zoneID, RewardUserAndUpdate);
  }

  private void onNewClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("newpackage");
  }

  private void onSuperClick(GameObject button)
  {
	MusicManager.instObj.PlaySound("sound/button");
    showPanel("valuepackage");
  }
    
    /// <summary>
    /// Polls once per frame after Start sets interactable.
    /// </summary>
    void Update()
  {
      if(interactable)
      adButton.SetActive(IsReady());
  }

    /// <summary>
    /// Ready only when the current time is strictly after the cooldown and UnityAdsHelper reports
    /// the zone ready.
    /// </summary>
    bool IsReady()
    {
        if(System.DateTime.Compare( System.DateTime.Now,_rewardCooldownTime) >0)
        return UnityAdsHelper.IsReady(zoneID);
        return false;
    }

   // Rewards the user and updates the timer on the cooldown.
    void RewardUserAndUpdate() {
        Console.print("Granting the user a reward...");

        // Sets the value to the current rmb plus 1000; 22 and zoneID are passed along unchanged.
        SqliteManager.Instance.UpdateUserRmb(UserModel.rmb + 1000, 22, zoneID);

        // The next ad becomes available 10 s from now, and that time is also persisted.
        SetRewardCooldownTime(System.DateTime.Now.AddSeconds(rewardCooldown));

        Console.print(string.Format("User was rewarded. Next rewarded ad is available in {0} seconds.", rewardCooldown));
    }

    /// <summary>
    /// Keeps the static and PlayerPrefs in step. The value is stored with DateTime.ToString and
    /// read back with DateTime.Parse, so both depend on the current culture's format.
    /// </summary>
    public static void SetRewardCooldownTime(System.DateTime dateTime) {
        _rewardCooldownTime = dateTime;
        PlayerPrefs.SetString("RewardCooldownTime", dateTime.ToString());
    }

    /// <summary>
    /// Loads only while the static still holds the default DateTime. It reads the stored string if
    /// there is one, and otherwise uses the current time, so an ad may show at once. Later calls
    /// return the cached value without touching PlayerPrefs.
    /// </summary>
    public static System.DateTime GetRewardCooldownTime() {
        if (System.DateTime.Equals(_rewardCooldownTime, default(System.DateTime))) {
            if (PlayerPrefs.HasKey("RewardCooldownTime")) {
                _rewardCooldownTime = System.DateTime.Parse(PlayerPrefs.GetString("RewardCooldownTime"));
            }
            else {
                _rewardCooldownTime = System.DateTime.Now;
            }
        }

        return _rewardCooldownTime;
    }
}
