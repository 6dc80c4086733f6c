/*
 * Runs a three-tab mail screen for friend requests, gifts and help requests, and the static layers
 * that fetch, cache and act on mail. MailModel.init registers the socket and event callbacks, and
 * it must run before replies can be handled. MailModel.getMailList then requests mail from the
 * server, or falls back to MailManager's in-memory cache when MAIL_GET reports a disconnect.
 * Either path ends in a MAIL_LIST event that the Mail component copies into its own list and
 * draws. Accept, ignore and return-gift actions go out through MailModel.OperateMail or
 * OperateAllMail. The reply removes the handled mails from MailModel.list and SQLite, then raises
 * MAIL_OPERATE so the panel applies the new statuses and redraws.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using ProtoBuf;
using common.Common_Base;
using CMD_RES_104;
using CMD_RES_106;
using Assets.Scripts.cmd;
using CMD_REQ_106;
using CMD_REQ_104;

/// <summary>
/// Tab indexes 0, 1 and 2 map to mail categories 1, 2 and 3, where a mail's category is its type
/// divided by ten with integer division; for example, type 21 gives 21 / 10 = 2, which is the gift
/// tab at index 1.
/// </summary>
public class Mail : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Set to the operation code of each request just before it is sent; OnMailOperateReciever
    /// works from the code carried in the server reply.
    /// </summary>
    private int operate;

    /// <summary>
    /// Local copy of MailModel.list, replaced on every MAIL_LIST event; all tab lists, unread
    /// counts and id lookups are derived from it.
    /// </summary>
    private List<RoleMailInfo> list = new List<RoleMailInfo>();
    /// <summary>
    /// Filled by UpdateFriendPanel. autoAddFriend is only reached while the friend tab is selected,
    /// and by then UpdateFriendPanel has run.
    /// </summary>
    private List<RoleMailInfo> friendList;
    private List<RoleMailInfo> giftList;
    private List<RoleMailInfo> helpList;

    public UnityEngine.GameObject noFriendRequestPanel;
    public UnityEngine.GameObject friendRequestPanel;
    public UnityEngine.GameObject hasGiftPanel;
    public UnityEngine.GameObject noGiftPanel;
    public UnityEngine.GameObject hasHelpPanel;
    public UnityEngine.GameObject noHelpPanel;
    public UnityEngine.GameObject agreeAllPanel;

    public UnityEngine.GameObject btn_agreeAll;
    public UnityEngine.GameObject btn_ignoreAll;
    public UnityEngine.GameObject btn_addFriend;
    public UnityEngine.GameObject btn_addFriendGiftPanel;
    public UnityEngine.GameObject btn_getEnergy;
    public UnityEngine.GameObject btn_sureAgreeAll;
    public UnityEngine.GameObject btn_cancelAgreeAll;

    /// <summary>
    /// Holds the UIToggle tabs; tabChange reads exactly the first three entries.
    /// </summary>
    public UnityEngine.GameObject[] tabs;
    public UnityEngine.GameObject content1;
    public UnityEngine.GameObject content2;
    public UnityEngine.GameObject content3;
    /// <summary>
    /// Unread badges, one per tab, each with a child named "txt" that holds the count.
    /// </summary>
    public UnityEngine.GameObject[] txts;

    /// <summary>
    /// -1 means no tab has been drawn yet, so the first tabChange always counts as a change and
    /// calls UpdatePanel.
    /// </summary>
    public int selectedIndex = -1;
    /// <summary>
    /// Listeners are added before the request because, when MailModel already holds a list,
    /// getMailList(false) dispatches MAIL_LIST from that cache instead of sending a request.
    /// </summary>
    void Start()
    {
        EventDispatcher.Instance().addEventListener(ModuleEvent.NETDISCONNECTED, OnConnectError);
        EventDispatcher.Instance().addEventListener(ModuleEvent.MAIL_LIST, OnMailListReciever);
        EventDispatcher.Instance().addEventListener(ModuleEvent.MAIL_OPERATE, OnMailOperateReciever);
        MailModel.getMailList(false);
    }
    /// <summary>
    /// Reacts only when the failed command was MAIL_OPERATE, ending the StartUploadData call that
    /// preceded the request.
    /// </summary>
    private void OnConnectError(EventBase e)
    {
        System.Int32 command = (System.Int32)e.eventValue;
        if (command == CommandID.MAIL_OPERATE)
        {
            MainController.instObj.CompleteUploadData();
            PopManager.showNotice(9);
        }
    }
    /// <summary>
    /// Clears selectedIndex so that the first tabChange after the list arrives redraws the panel.
    /// </summary>
    void Awake()
    {
        selectedIndex = -1;

        UIEventListener.Get(btn_agreeAll).onClick = delegate(UnityEngine.GameObject button)
        {
            if (selectedIndex == 0)
            {
                // Unread requests count as future friends. For example, 1990 friends plus 8 unread
                // gives 1998, so all are accepted at once; 1995 plus 8 gives 2003, so the
                // confirmation panel opens instead.
                if (FriendManager.GetFriends().Count + GetUnreadCntByType(1) <= 2000)
                {
                    autoAddFriend();
                }
                else
                {
                    agreeAllPanel.SetActive(true);
                    // The tween is rewound before it plays, so the panel slides in again each time
                    // it is opened.
                    agreeAllPanel.transform.Find("ui").gameObject.GetComponent<TweenPosition>().ResetToBeginning();
                    agreeAllPanel.transform.Find("ui").gameObject.GetComponent<TweenPosition>().PlayForward();
                }
            }
            else
            {
                // Gift and help tabs accept in one batch request, and the category is the tab
                // index plus one (gift tab 1 sends category 2).
                MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                operate = 3;
                MailModel.OperateAllMail(operate, selectedIndex + 1);
            }
        };

        // Batch ignore for the current tab's category. No friend cap applies here, because
        // ignoring adds no friends.
        UIEventListener.Get(btn_ignoreAll).onClick = delegate(UnityEngine.GameObject button)
        {
                MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                operate = 4;
                MailModel.OperateAllMail(operate, selectedIndex + 1);
        };

        // closeFun destroys this panel before the friend panel is opened.
        UIEventListener.Get(btn_addFriend).onClick = delegate(UnityEngine.GameObject button)
        {
            closeFun();
            showFriend();
        };
        UIEventListener.Get(btn_addFriendGiftPanel).onClick = delegate(UnityEngine.GameObject button)
        {
            closeFun();
            showFriend();
        };
        // The energy request prefab is created under the scene's UIRoot after this panel is
        // closed.
        UIEventListener.Get(btn_getEnergy).onClick = delegate(UnityEngine.GameObject button)
        {
            closeFun();
            UIRoot root = UnityEngine.GameObject.FindObjectOfType<UIRoot>();
            ResourceManager.inst.InstantiatePrefab("gui/requestEnergy", root.transform);
        };
    }
    /// <summary>
    /// Confirm path of the over-cap dialog: autoAddFriend accepts requests up to the cap and
    /// ignores the rest.
    /// </summary>
    public void sureAgreeAll()
    {
        MusicManager.instObj.PlaySound("sound/button", true);
        agreeAllPanel.SetActive(false);
        autoAddFriend();
    }
    /// <summary>
    /// Sends one request per waiting friend mail instead of a batch request. Each mail is checked
    /// against the 2000 cap, counting the ones accepted before it: a mail past the cap is ignored
    /// (4), otherwise it is accepted (3). Mails already accepted or ignored are skipped.
    /// </summary>
    private void autoAddFriend()
    {
        bool isShowPop1 = false;
        bool isShowPop2 = false;
        // Grows with each accepted mail. For example, with 1998 friends and three pending mails,
        // the first two are accepted (the count reaches 1999, then 2000) and the third is ignored,
        // with a single notice.
        int friendCnt = FriendManager.GetFriends().Count;
        for (int i = 0; i < friendList.Count; i++)
        {
            if (friendList[i].status == 1 || friendList[i].status == 2)
            {
                continue;
            }
            if (friendCnt >= 2000)
            {
                // The cap notice is shown only once per run, however many mails are ignored.
                if (!isShowPop1)
                {
                    isShowPop1 = true;
                    PopManager.showNotice(21, new System.Object[] { 2000 });
                }
                operate = 4;
                MailModel.OperateMail(4, friendList[i]);
            }
            else
            {
                // The wait starts once for the whole run, while each reply to the separate
                // requests calls CompleteUploadData.
                if (!isShowPop2)
                {
                    isShowPop2 = true;
                    MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                }
                friendCnt++;
                operate = 3;
                MailModel.OperateMail(3, friendList[i]);
            }
        }
    }
    /// <summary>
    /// Closes the over-cap dialog without sending any request.
    /// </summary>
    public void cancelAgreeAll()
    {
        MusicManager.instObj.PlaySound("sound/button", true);
        agreeAllPanel.SetActive(false);
    }
    /// <summary>
    /// Opens the Friend panel through the dispatcher's OPEN_PANEL event rather than by
    /// instantiating it here.
    /// </summary>
    private void showFriend()
    {
        OpenPanelEvent e = new OpenPanelEvent();
        e.eventName = ModuleEvent.OPEN_PANEL;
        e.path = "Friend";
        e.param = 1;
        EventDispatcher.Instance().DispatchEvent<OpenPanelEvent>(e);
    }
    private void OnMailListReciever(EventBase e)
    {
        // Copies into a new list so that RemoveMailByID on MailModel.list later does not shrink
        // this one. OnMailOperateReciever relies on that, because GetMailInfoByID must still find
        // mails the server has just handled.
        list = new List<RoleMailInfo>(MailModel.list);

        // GetSelectIndex chooses which tab to show from the freshly copied list.
        changeTab(GetSelectIndex());
    }
    /// <summary>
    /// Sets the toggle, then calls tabChange directly. tabChange redraws only when the checked tab
    /// differs from selectedIndex.
    /// </summary>
    public void changeTab(int _index)
    {
        tabs[_index].GetComponent<UIToggle>().value = true;
        tabChange();
    }
    /// <summary>
    /// Scans the three toggles, hiding the SlicedSprite child on the checked tab and showing it on
    /// the others. If none is checked, _index keeps selectedIndex and nothing is redrawn.
    /// </summary>
    public void tabChange()
    {
        int _index = selectedIndex;
        for (int i = 0; i < 3; i++)
        {
            var tab = tabs[i];
            if (tab.GetComponent<UIToggle>().value)
            {
                tab.transform.Find("SlicedSprite").gameObject.SetActive(false);
                _index = i;
            }
            else
            {
                tab.transform.Find("SlicedSprite").gameObject.SetActive(true);
            }
        }

        if (selectedIndex != _index)
        {
            selectedIndex = _index;
            UpdatePanel();
        }
    }
    /// <summary>
    /// Badges are refreshed for all three tabs, but only the selected tab's rows are rebuilt. The
    /// batch buttons show only when that tab has unread mail; for example, zero unread gifts on the
    /// gift tab hides both buttons.
    /// </summary>
    private void UpdatePanel()
    {
        int t1_cnt = GetUnreadCntByType(1);
        int t2_cnt = GetUnreadCntByType(2);
        int t3_cnt = GetUnreadCntByType(3);
        if (t1_cnt > 0)
        {
            txts[0].SetActive(true);
            txts[0].transform.Find("txt").gameObject.GetComponent<UILabel>().text = t1_cnt + "";
        }
        else
        {
            txts[0].SetActive(false);
        }
        if (t2_cnt > 0)
        {
            txts[1].SetActive(true);
            txts[1].transform.Find("txt").gameObject.GetComponent<UILabel>().text = t2_cnt + "";
        }
        else
        {
            txts[1].SetActive(false);
        }
        if (t3_cnt > 0)
        {
            txts[2].SetActive(true);
            txts[2].transform.Find("txt").gameObject.GetComponent<UILabel>().text = t3_cnt + "";
        }
        else
        {
            txts[2].SetActive(false);
        }
        if (selectedIndex == 0)
        {
            UpdateFriendPanel();
            if (t1_cnt > 0)
            {
                btn_agreeAll.SetActive(true);
                btn_ignoreAll.SetActive(true);
            }
            else
            {
                btn_agreeAll.SetActive(false);
                btn_ignoreAll.SetActive(false);
            }
        }
        else if (selectedIndex == 1)
        {
            UpdateGiftPanel();
            if (t2_cnt > 0)
            {
                btn_agreeAll.SetActive(true);
                btn_ignoreAll.SetActive(true);
            }
            else
            {
                btn_agreeAll.SetActive(false);
                btn_ignoreAll.SetActive(false);
            }
        }
        else
        {
            UpdateHelpPanel();
            if (t3_cnt > 0)
            {
                btn_agreeAll.SetActive(true);
                btn_ignoreAll.SetActive(true);
            }
            else
            {
                btn_agreeAll.SetActive(false);
                btn_ignoreAll.SetActive(false);
            }
        }
    }
    /// <summary>
    /// Rebuilds the rows from scratch. Row i sits at y = -187 * i, so the third row (i = 2) is at
    /// -374.
    /// </summary>
    private void UpdateFriendPanel()
    {
        friendList = GetListByType(1);

        friendRequestPanel.SetActive(false);
        noFriendRequestPanel.SetActive(false);
        if (friendList.Count == 0)
        {
            noFriendRequestPanel.SetActive(true);
        }
        else
        {
            friendRequestPanel.SetActive(true);
            foreach (UnityEngine.Transform child in friendRequestPanel.transform)
            {
                // Unity's Destroy takes effect at the end of the frame, so old rows and new rows
                // briefly coexist under the panel.
                UnityEngine.Object.Destroy(child.gameObject);
            }
            for (int i = 0; i < friendList.Count; i++)
            {
                RoleMailInfo _data = friendList[i];
                UnityEngine.GameObject item = ResourceManager.inst.InstantiatePrefab("gui/FriendRequestItem", friendRequestPanel.transform);
                item.transform.localPosition = new UnityEngine.Vector3(0, -i * 187, 0);

                UILabel txt_name = item.transform.Find("txt_name").gameObject.GetComponent<UILabel>();
                txt_name.text = _data.senderName;
                if (_data.senderIcon != string.Empty)
                {
                    // The prefab's default head sprite is kept unless the mail carries a sender
                    // icon.
                    item.transform.Find("headIcon").GetComponent<UISprite>().spriteName = _data.senderIcon;
                }

                UnityEngine.GameObject btn_agree = item.transform.Find("btn_agree").gameObject;
                UnityEngine.GameObject btn_ignore = item.transform.Find("btn_ignore").gameObject;

                btn_agree.SetActive(false);
                btn_ignore.SetActive(false);
                UnityEngine.Transform _txt_agree = item.transform.Find("operate");
                UnityEngine.Transform _txt_ignore = item.transform.Find("Ignore");
                SetMailItemButtonStatus(btn_agree, btn_ignore, _txt_agree, _txt_ignore, _data);
            }
        }
    }
    /// <summary>
    /// Gift mails use two prefabs. Type 20 rows share SetMailItemButtonStatus, while type 21 rows
    /// have their own status handling with return-gift and daily-limit buttons.
    /// </summary>
    private void UpdateGiftPanel()
    {
        giftList = GetListByType(2);

        hasGiftPanel.SetActive(false);
        noGiftPanel.SetActive(false);
        if (giftList.Count == 0)
        {
            noGiftPanel.SetActive(true);
        }
        else
        {
            hasGiftPanel.SetActive(true);
            foreach (UnityEngine.Transform child in hasGiftPanel.transform)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            for (int i = 0; i < giftList.Count; i++)
            {
                // _data is declared inside the loop, so each click handler below captures its own
                // mail rather than the last one.
                RoleMailInfo _data = giftList[i];
                if (_data.type == 20)//赠予
                {
                    UnityEngine.GameObject item = ResourceManager.inst.InstantiatePrefab("gui/GiftItemSend", hasGiftPanel.transform);
                    item.transform.localPosition = new UnityEngine.Vector3(0, -i * 187, 0);

                    UILabel txt_name = item.transform.Find("txt_name").gameObject.GetComponent<UILabel>();
                    txt_name.text = _data.senderName;
                    if (_data.senderIcon != string.Empty)
                    {
                        item.transform.Find("headIcon").GetComponent<UISprite>().spriteName = _data.senderIcon;
                    }

                    UnityEngine.GameObject btn_agree = item.transform.Find("btn_agree").gameObject;
                    UnityEngine.GameObject btn_ignore = item.transform.Find("btn_ignore").gameObject;
                    UnityEngine.Transform _txt_agree = item.transform.Find("operate");
                    UnityEngine.Transform _txt_ignore = item.transform.Find("Ignore");
                    SetMailItemButtonStatus(btn_agree, btn_ignore, _txt_agree, _txt_ignore, _data);
                }
                else if (_data.type == 21)//接受
                {
                    UnityEngine.GameObject item = ResourceManager.inst.InstantiatePrefab("gui/GiftItemRecieve", hasGiftPanel.transform);
                    item.transform.localPosition = new UnityEngine.Vector3(0, -i * 187, 0);

                    UILabel txt_name = item.transform.Find("txt_name").gameObject.GetComponent<UILabel>();

                    UILabel txt_msg = item.transform.Find("txt_msg").gameObject.GetComponent<UILabel>();
                    txt_msg.text = "好友送您一个精力瓶（+1）。";

                    txt_name.text = _data.senderName;
                    if (_data.senderIcon != string.Empty)
                    {
                        item.transform.Find("headIcon").GetComponent<UISprite>().spriteName = _data.senderIcon;
                    }

                    UnityEngine.GameObject btn_agree = item.transform.Find("btn_agree").gameObject;
                    UnityEngine.GameObject btn_rebate = item.transform.Find("btn_rebate").gameObject;
                    UnityEngine.GameObject btn_tomorrow = item.transform.Find("btn_tomorrow").gameObject;
                    UnityEngine.GameObject txt_agree = item.transform.Find("operate").gameObject;
                    btn_agree.SetActive(false);
                    btn_rebate.SetActive(false);
                    btn_tomorrow.SetActive(false);
                    txt_agree.SetActive(false);

                    // Status 1 and 2 show a fixed accepted or ignored label. Status 3 offers the
                    // return gift (operation 5), and any other status offers to collect.
                    if (_data.status == 1)
                    {
                        txt_agree.SetActive(true);
                        txt_agree.GetComponent<UILabel>().text = "已同意";
                    }
                    else if (_data.status == 2)
                    {
                        txt_agree.SetActive(true);
                        txt_agree.GetComponent<UILabel>().text = "已忽略";
                    }
                    else if (_data.status == 3)
                    {
                        txt_msg.text = "回赠好友一个精力瓶（+1）。";
                        btn_rebate.SetActive(true);
                        UIEventListener.Get(btn_rebate).onClick = delegate(UnityEngine.GameObject button)
                        {
                            MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                            operate = 5;
                            MailModel.OperateMail(5, _data);
                        };
                    }
                    else
                    {
                        // The daily collect limit is checked when the row is drawn: a count of 10
                        // shows the come-back-tomorrow button, while 9 shows the collect button.
                        if (FriendManager.GetFriendGetEnergyCount() >= 10)
                        {
                            btn_tomorrow.SetActive(true);
                        }
                        else
                        {
                            btn_agree.SetActive(true);
                        }
                        // The collect handler is attached in both cases, but it only fires when
                        // btn_agree is visible.
                        UIEventListener.Get(btn_agree).onClick = delegate(UnityEngine.GameObject button)
                        {
                            MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                            operate = 3;
                            MailModel.OperateMail(3, _data);
                        };
                    }
                }
            }
        }
    }
    /// <summary>
    /// Builds the help tab the same way as the friend tab, from category 3 mails.
    /// </summary>
    private void UpdateHelpPanel()
    {
        helpList = GetListByType(3);

        hasHelpPanel.SetActive(false);
        noHelpPanel.SetActive(false);
        if (helpList.Count == 0)
        {
            noHelpPanel.SetActive(true);
        }
        else
        {
            hasHelpPanel.SetActive(true);
            foreach (UnityEngine.Transform child in hasHelpPanel.transform)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            for (int i = 0; i < helpList.Count; i++)
            {
                RoleMailInfo _data = helpList[i];
                UnityEngine.GameObject item = ResourceManager.inst.InstantiatePrefab("gui/HelpItem", hasHelpPanel.transform);
                item.transform.localPosition = new UnityEngine.Vector3(0, -i * 187, 0);

                UILabel txt_name = item.transform.Find("txt_name").gameObject.GetComponent<UILabel>();
                txt_name.text = _data.senderName;
                if (_data.senderIcon != string.Empty)
                {
                    item.transform.Find("headIcon").GetComponent<UISprite>().spriteName = _data.senderIcon;
                }

                UnityEngine.GameObject btn_agree = item.transform.Find("btn_agree").gameObject;
                UnityEngine.GameObject btn_ignore = item.transform.Find("btn_ignore").gameObject;
                UnityEngine.Transform _txt_agree = item.transform.Find("operate");
                UnityEngine.Transform _txt_ignore = item.transform.Find("Ignore");
                SetMailItemButtonStatus(btn_agree, btn_ignore, _txt_agree, _txt_ignore, _data);
            }
        }
    }
    /// <summary>
    /// Resets both buttons and both labels, then shows the accepted label for status 1 or the
    /// ignored label for status 2. Every other status, including 3, or a row lacking the matching
    /// label, falls through to showing both buttons.
    /// </summary>
    private void SetMailItemButtonStatus(UnityEngine.GameObject btn_agree, UnityEngine.GameObject btn_ignore,
        UnityEngine.Transform txt_agree, UnityEngine.Transform txt_ignore,
        RoleMailInfo info)
    {
        btn_agree.SetActive(false);
        btn_ignore.SetActive(false);
        if (txt_agree != null) { txt_agree.gameObject.SetActive(false); }
        if (txt_ignore != null) { txt_ignore.gameObject.SetActive(false); }

        if (info.status == 1 && txt_agree != null)
        {
            txt_agree.gameObject.SetActive(true);
        }
        else if (info.status == 2 && txt_ignore != null)
        {
            txt_ignore.gameObject.SetActive(true);
        }
        else
        {
            btn_agree.SetActive(true);
            btn_ignore.SetActive(true);

            // The friend cap is checked again at click time, and only on the friend tab, because
            // the count may have changed since the row was drawn.
            UIEventListener.Get(btn_agree).onClick = delegate(UnityEngine.GameObject button)
            {
                if (selectedIndex == 0 && FriendManager.GetFriends().Count >= 2000)
                {
                    PopManager.showNotice(21, new object[] { 2000 });
                }
                else
                {
                    MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                    operate = 3;
                    MailModel.OperateMail(3, info);
                }
            };
            UIEventListener.Get(btn_ignore).onClick = delegate(UnityEngine.GameObject button)
            {
                MainController.instObj.StartUploadData(StringTable.inst.getString(20));
                operate = 4;
                MailModel.OperateMail(4, info);
            };
        }
    }
    /// <summary>
    /// Applies each result's status to the local list. For accept (3) and return (5), it also
    /// updates the friend's gift counters. isShowPop is true only for the last result, so a batch
    /// of four results shows just one notice (at i = 3).
    /// </summary>
    private void OnMailOperateReciever(EventBase e)
    {
        MainController.instObj.CompleteUploadData();
        CMD_RES_106.CMD_RES_106 vo = (CMD_RES_106.CMD_RES_106)e.eventValue;
        for (int i = 0; i < vo.mailReulst.Count; i++)
        {
            SetMailStatus(vo.mailReulst[i]);
            if (vo.operate == 3 || vo.operate == 5)
            {
                OperateMail(vo.mailReulst[i].id, i == vo.mailReulst.Count - 1, vo.operate);
            }
        }
        UpdatePanel();
    }
    /// <summary>
    /// Only gift mails (types 20 and 21) from a sender found by FriendManager change anything. A
    /// type 21 mail handled with operation 5 takes the first branch, so a return gift counts as a
    /// send.
    /// </summary>
    private void OperateMail(System.Int64 mailID, bool isShowPop, int operate)
    {
        RoleMailInfo _info = GetMailInfoByID(mailID);
        if (_info != null && (_info.type == 20 || _info.type == 21))
        {
            Friend friend = FriendManager.GetFriendByID(_info.senderId);
            if (friend != null)
            {
                int cnt = 0;
                if (_info.type == 20 || operate == 5)
                {
                    friend.sendGift++;
                    if (isShowPop)
                    {
                        // Remaining sends are clamped at zero: a send count of 7 leaves 3, and 12
                        // leaves 0.
                        cnt = 10 - FriendManager.GetFriendSendEnergyCount();
                        cnt = cnt > 0 ? cnt : 0;
                        PopManager.showNotice(10, new object[] { cnt });
                    }

                }
                else if (_info.type == 21)
                {
                    friend.getGift++;
                    if (isShowPop)
                    {
                        cnt = 10 - FriendManager.GetFriendGetEnergyCount();
                        cnt = cnt > 0 ? cnt : 0;
                        PopManager.showNotice(11, new object[] { cnt });
                    }
                    ItemManager.addItem(31, 1, 3, _info.senderId);
                }
                // The changed gift counters are written back to SQLite for that friend.
                SqliteManager.Instance.UpdateFriendData(friend);
            }
        }
    }
    /// <summary>
    /// Walks every mail and returns the tab of the last one whose category is 1 to 3. For types
    /// [11, 21, 31, 20], the last is 20, so the result is tab 1. An empty list or no matching mail
    /// gives tab 0.
    /// </summary>
    private int GetSelectIndex()
    {
        int _index = 0;
        for (int i = 0; i < list.Count; i++)
        {
            RoleMailInfo vo = list[i];
            if (vo.type / 10 == 1)
            {
                _index = 0;
            }
            else if (vo.type / 10 == 2)
            {
                _index = 1;
            }
            else if (vo.type / 10 == 3)
            {
                _index = 2;
            }
        }
        return _index;
    }
    /// <summary>
    /// Linear scan that returns the last mail with the id, or null when none matches; OperateMail
    /// checks for null.
    /// </summary>
    private RoleMailInfo GetMailInfoByID(System.Int64 mailID)
    {
        RoleMailInfo _info = null;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].id == mailID)
            {
                _info = list[i];
            }
        }
        return _info;
    }
    /// <summary>
    /// Keeps the list order. Types below 10 give category 0 and match none of the three tabs.
    /// </summary>
    private List<RoleMailInfo> GetListByType(int type)
    {
        List<RoleMailInfo> _list = new List<RoleMailInfo>();
        for (int i = 0; i < list.Count; i++)
        {
            RoleMailInfo vo = list[i];
            if (vo.type / 10 == type)
            {
                _list.Add(vo);
            }
        }
        return _list;
    }
    /// <summary>
    /// Status 0 and status 3 both count as unread. For example, gifts with statuses [0, 3, 1, 2]
    /// give 2.
    /// </summary>
    private int GetUnreadCntByType(int type)
    {
        int cnt = 0;
        for (int i = 0; i < list.Count; i++)
        {
            RoleMailInfo vo = list[i];
            if (vo.type / 10 == type)
            {
                if (vo.status == 0 || vo.status == 3)
                {
                    cnt++;
                }
            }
        }
        return cnt;
    }
    /// <summary>
    /// The copy in list holds the same RoleMailInfo objects as MailModel.list (List copying copies
    /// references), so changing status here also changes any entry still held there. Only the first
    /// match is updated.
    /// </summary>
    private void SetMailStatus(RoleMailResult _result)
    {
        for (int i = 0; i < list.Count; i++)
        {
            RoleMailInfo _info = list[i];
            if (_info.id == _result.id)
            {
                _info.status = _result.status;
                break;
            }
        }
    }
    /// <summary>
    /// Destroys the parent object, which is the whole panel. It also removes the three listeners
    /// added in Start, so the dispatcher stops calling handlers of a destroyed panel.
    /// </summary>
    public void closeFun()
    {
        UnityEngine.Object.DestroyObject(this.transform.parent.gameObject);
        EventDispatcher.Instance().removeEventListener(ModuleEvent.NETDISCONNECTED, OnConnectError);
        EventDispatcher.Instance().removeEventListener(ModuleEvent.MAIL_LIST, OnMailListReciever);
        EventDispatcher.Instance().removeEventListener(ModuleEvent.MAIL_OPERATE, OnMailOperateReciever);
    }
}

/// <summary>
/// Id-keyed, in-memory mail cache used as the offline source. GetMailList returns nothing directly;
/// its result arrives through MAIL_LIST_DB, which MailModel takes as its list.
/// </summary>
public class MailManager
{
    private static Dictionary<System.Int64, RoleMailInfo> roleMailInfos = new Dictionary<System.Int64, RoleMailInfo>();

    /// <summary>
    /// Replaces the whole cache; Dictionary.Add throws if the input list repeats an id.
    /// </summary>
    public static void Init(List<RoleMailInfo> list)
    {
        roleMailInfos.Clear();
        foreach (RoleMailInfo roleMailInfo in list)
        {
            roleMailInfos.Add(roleMailInfo.id, roleMailInfo);
        }
    }

    /// <summary>
    /// Inserts the mail, or replaces the entry with the same id.
    /// </summary>
    public static void Init(RoleMailInfo roleMailInfo)
    {
        if (roleMailInfos.ContainsKey(roleMailInfo.id))
        {
            roleMailInfos[roleMailInfo.id] = roleMailInfo;
        }
        else
        {
            roleMailInfos.Add(roleMailInfo.id, roleMailInfo);
        }
    }

    /// <summary>
    /// Removes the mail with this id, and does nothing when it is absent.
    /// </summary>
    public static void Init(System.Int64 id)
    {
        if (roleMailInfos.ContainsKey(id))
        {
            roleMailInfos.Remove(id);
        }
    }

    /// <summary>
    /// Builds a new list in the dictionary's enumeration order, which Dictionary does not define.
    /// </summary>
    public static void GetMailList()
    {
        List <RoleMailInfo> list = new List <RoleMailInfo>();
        foreach (KeyValuePair<System.Int64, RoleMailInfo> kv in roleMailInfos)
        {
            list.Add(kv.Value);
        }
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_LIST_DB, list);
    }
    /// <summary>
    /// TryGetValue leaves roleMailInfo null when the id is absent.
    /// </summary>
    public static RoleMailInfo GetMailByID(System.Int64 id)
    {
        RoleMailInfo roleMailInfo = null;
        roleMailInfos.TryGetValue(id, out roleMailInfo);

        return roleMailInfo;
    }
}
public class MailModel
{
    /// <summary>
    /// Stays null until a server reply or the cache fallback fills it; getMailList treats null as
    /// nothing cached.
    /// </summary>
    public static List<RoleMailInfo> list;
    /// <summary>
    /// Guards against registering the same callbacks twice when init is called again.
    /// </summary>
    private static bool isInit = false;
    public static void init()
    {
        if (!isInit)
        {
            isInit = true;
            EventDispatcher.Instance().addEventListener(ModuleEvent.NETDISCONNECTED, OnConnectError);
            EventDispatcher.Instance().addEventListener(ModuleEvent.MAIL_LIST_DB, OnDBMailListReciever);
            ClientSocket.inst.AddCallback(CommandID.MAIL_GET, MailReciever);
            ClientSocket.inst.AddCallback(CommandID.MAIL_OPERATE, OperateReciever);
        }
    }
    /// <summary>
    /// With no cached list, or when fromServer is true, a MAIL_GET request is sent. Otherwise the
    /// cached list is re-dispatched without contacting the server.
    /// </summary>
    public static void getMailList(bool fromServer=true)
    {
        if (list == null)
        {
            CMD_REQ_104.CMD_REQ_104 vo = new CMD_REQ_104.CMD_REQ_104();
            vo.type = 0;
            ClientSocket.inst.Send(CommandID.MAIL_GET, vo);
        }
        else if (fromServer)
        {
            CMD_REQ_104.CMD_REQ_104 vo = new CMD_REQ_104.CMD_REQ_104();
            vo.type = 0;
            ClientSocket.inst.Send(CommandID.MAIL_GET, vo);
        }
        else
        {
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_LIST, list);
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_COUNT_CHANGED, list.Count);
        }
    }
    /// <summary>
    /// Falls back to MailManager's cache only when MAIL_GET failed; the cached mails come back
    /// through MAIL_LIST_DB.
    /// </summary>
    private static void OnConnectError(EventBase e)
    {
        System.Int32 command = (System.Int32)e.eventValue;
        if (command == CommandID.MAIL_GET)
        {
            MailManager.GetMailList();
        }
    }
    private static void OnDBMailListReciever(EventBase e)
    {
        // The fallback list becomes the model's list, so later removals in RemoveMailByID act on
        // it.
        list = (List<RoleMailInfo>)e.eventValue;
        Console.print("get mail from db:" + list.Count);

        EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_LIST, list);
        EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_COUNT_CHANGED, list.Count);
    }
    /// <summary>
    /// Replaces the cached list with the server's list, writes each mail to SQLite, then notifies
    /// listeners. The using block disposes the reply stream.
    /// </summary>
    private static void MailReciever(System.Object sender, MessageEventArgs e)
    {
        Console.print("mail data back!");
        using (System.IO.MemoryStream ms = e.data)
        {
            CMD_RES_104.CMD_RES_104 vo = ProtoBuf.Serializer.Deserialize<CMD_RES_104.CMD_RES_104>(ms);
            list = vo.mailList;
            Console.print("mail cnt:" + list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                SqliteManager.Instance.UpdateMailData(list[i]);
            }
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_LIST, list);
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_COUNT_CHANGED, list.Count);
        }
    }
    public static void OperateMail(System.Int32 _operate, RoleMailInfo info)
    {
        CMD_REQ_106.CMD_REQ_106 vo = new CMD_REQ_106.CMD_REQ_106();
        vo.isAll = false;
        vo.mailId = info.id;
        vo.operate = _operate;
        // A single-mail request sends the mail's category, not its raw type: type 21 is sent as 2.
        vo.type = info.type / 10;
        ClientSocket.inst.Send(CommandID.MAIL_OPERATE, vo);
    }
    public static void OperateAllMail(int _operate, int type)
    {
        CMD_REQ_106.CMD_REQ_106 vo = new CMD_REQ_106.CMD_REQ_106();
        vo.isAll = true;
        vo.operate = _operate;
        // Here type is already a category, because the caller passes the tab index plus one.
        vo.type = type;
        ClientSocket.inst.Send(CommandID.MAIL_OPERATE, vo);
    }
    /// <summary>
    /// A category 1 reply refreshes the friend list. Every mail in the reply is removed from the
    /// cache and SQLite before MAIL_OPERATE is raised, so MAIL_COUNT_CHANGED carries the reduced
    /// count.
    /// </summary>
    private static void OperateReciever(System.Object sender, MessageEventArgs e)
    {
        Console.print("operate mail back!");
        using (System.IO.MemoryStream ms = e.data)
        {
            CMD_RES_106.CMD_RES_106 vo = ProtoBuf.Serializer.Deserialize<CMD_RES_106.CMD_RES_106>(ms);
            if (vo.type == 1)
            {
                FriendManager.requestFriendList();
            }
            for (int i = 0; i < vo.mailReulst.Count; i++)
            {
                RemoveMailByID(vo.mailReulst[i].id);
            }
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_OPERATE, vo);
            EventDispatcher.Instance().DispatchEvent(ModuleEvent.MAIL_COUNT_CHANGED, list.Count);
        }
    }
    /// <summary>
    /// Deletes the mail from SQLite, then removes every matching entry from list. Stepping i back
    /// re-checks the entry that shifted into place: in [A, B, B, C], removing B at index 1 leaves
    /// index 1 holding the second B, which is then also removed.
    /// </summary>
    private static void RemoveMailByID(System.Int64 id)
    {
        SqliteManager.Instance.DeleteMailByID(id);
        for (int i = 0; i < list.Count; i++)
        {
            RoleMailInfo vo = list[i];
            if (vo.id == id)
            {
                list.Remove(vo);
                i--;
            }
        }
    }
}
public class Tab : UnityEngine.MonoBehaviour
{
    void Start()
    {

    }
    void Update()
    {

    }
    /// <summary>
    /// Hides this tab's SlicedSprite as soon as it is clicked; Mail.tabChange also sets that
    /// sprite's visibility for every tab.
    /// </summary>
    void OnClick()
    {
        transform.Find("SlicedSprite").gameObject.SetActive(false);
    }
}
