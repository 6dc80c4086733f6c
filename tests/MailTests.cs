/*
 * Each test starts a GameServer thread with mail and friend JSON (the sample file when none is
 * given), launches the game against it and opens the mail panel through the main map's
 * onMailClick. It then clicks tabs and row buttons. Results are read back from panel labels and
 * row positions, from the server's own data, from the game's static models and from the local
 * game.db. Paths under Tab are relative to the mail panel; the other paths resolve under the main
 * map through Play.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class MailTests
{
    /// <summary>
    /// Ends in a slash so that panel-relative paths can be appended directly.
    /// </summary>
    private const string Tab = "UI Root/Mail/mail/";

    /// <summary>
    /// The server must be listening before Play.Start so the game gets its port. The first
    /// 0.2-second wait lets the game run before the panel is opened, and the second lets the opened
    /// panel settle. The server is returned so tests can inspect its data.
    /// </summary>
    private static GameServer Open(string json = null)
    {
        GameServer server = Play.Server(json);
        Play.Start(null, server);
        Play.Wait(0.2f);
        Play.Run("send \"UI Root/mainmap\" onMailClick");
        Play.Wait(0.2f);
        return server;
    }

    /// <summary>
    /// The mail fragments go in as given, and friends get ids 2001 up to 2000 + friends, each with
    /// the same sendGift and getGift. For example, Json(Mail(1, 21), 2, 0, 5) gives one mail and
    /// friends 2001 and 2002, each with sendGift 0 and getGift 5. An empty mails string gives an
    /// empty array.
    /// </summary>
    private static string Json(string mails, int friends = 2, int sent = 1, int got = 1)
    {
        return "{ \"mails\": [" + mails + "], \"friends\": [" + string.Join(",", Enumerable.Range(1, friends).Select(i => "{ \"id\": " + (2000 + i) + ", \"sendGift\": " + sent + ", \"getGift\": " + got + " }")) + "] }";
    }

    /// <summary>
    /// Every mail starts at status 0, with the sender name "m" plus its id; Mail(2, 21, 2002) is
    /// mail 2 of type 21 from friend 2002, named "m2".
    /// </summary>
    private static string Mail(int id, int type, int sender = 2001)
    {
        return "{ \"id\": " + id + ", \"type\": " + type + ", \"status\": 0, \"senderId\": " + sender + ", \"senderName\": \"m" + id + "\" }";
    }

    /// <summary>
    /// Each row becomes its txt_name text plus "@" plus its local y, so one assertion checks both
    /// order and spacing; "Bob@-187" is a second row 187 units below a first row at 0.
    /// </summary>
    private static string[] Rows(string panel)
    {
        return Play.Find(Tab + panel).transform.Cast<Transform>().Select(t => t.Find("txt_name").GetComponent<UILabel>().text + "@" + t.localPosition.y).ToArray();
    }

    /// <summary>
    /// Index 0 is the first request row, the one the FriendRequestItem[1] path reaches.
    /// </summary>
    private static Transform Row(int index)
    {
        return Play.Find(Tab + "content1/friendRequestPanel").transform.GetChild(index);
    }

    [Fact]
    public void InboxOpensOnTheTabOfTheLastMail()
    {
        Open();
        // With the sample data, the badge shows 5, the tab counts 2, 2 and 1 add up to it, and the
        // panel opens with tab3 selected and only content3 showing.
        Assert.Equal("5", Play.Text("leftGrid/mailButton/mail_num/txt"));
        Assert.True(Play.Find(Tab + "tabs/tab3").GetComponent<UIToggle>().value);
        Assert.Equal(new[] { "2", "2", "1" }, new[] { 1, 2, 3 }.Select(i => Play.Text(Tab + "tabs/tab" + i + "/num/txt")));
        Assert.Equal(new[] { "Carol@0" }, Rows("content3/hasHelpPanel"));
        Assert.False(Play.Shown(Tab + "content1") || Play.Shown(Tab + "content2"));
        // Switching tabs swaps both the content and the toggle states; tab1's SlicedSprite stays
        // hidden after the switch.
        Play.Click(Tab + "tabs/tab1");
        Assert.False(Play.Shown(Tab + "content3"));
        Assert.False(Play.Find(Tab + "tabs/tab3").GetComponent<UIToggle>().value);
        Assert.False(Play.Shown(Tab + "tabs/tab1/SlicedSprite"));
        Assert.Equal(new[] { "Alice@0", "Bob@-187" }, Rows("content1/friendRequestPanel"));
        // Both all-at-once buttons show while friend requests wait.
        Assert.True(Play.Shown(Tab + "btn_agreeAll"));
        Assert.True(Play.Shown(Tab + "btn_ignoreAll"));
    }

    [Fact]
    public void FriendRequestsAndHelpAreAcceptedOrIgnoredOneByOne()
    {
        GameServer server = Open();
        Play.Click(Tab + "tabs/tab1");
        // Accepting the second request first shows the wait mask with its submit text. After the
        // reply the mask is gone and that row's operate label shows the accepted text, while the
        // first row still offers btn_agree.
        Play.Click(Tab + "content1/friendRequestPanel/FriendRequestItem[2]/btn_agree");
        Assert.Equal("正在提交数据……", Play.Text("UI Root/waitmask/txt"));
        Play.Wait(0.2f);
        Assert.False(Play.Shown("UI Root/waitmask"));
        Assert.Equal("已同意", Play.Text(Tab + "content1/friendRequestPanel/FriendRequestItem[2]/operate"));
        Assert.True(Row(0).Find("btn_agree").gameObject.activeSelf);
        // The new friend 1002 appears both on the server and in FriendManager. The handled mail
        // leaves MailModel.list, so the list and the badge go from 5 to 4.
        Assert.Contains(server.data.friends, f => f.id == 1002);
        Assert.Contains(FriendManager.GetFriends(), f => f.id == 1002);
        Assert.Equal(4, MailModel.list.Count);
        Assert.Equal("4", Play.Text("leftGrid/mailButton/mail_num/txt"));
        // Ignoring the first request shows its Ignore mark; tab3's count stays at 1 because only
        // friend mails were handled.
        Play.Click(Tab + "content1/friendRequestPanel/FriendRequestItem[1]/btn_ignore");
        Play.Wait(0.2f);
        Assert.True(Row(0).Find("Ignore").gameObject.activeSelf);
        Assert.Equal("1", Play.Text(Tab + "tabs/tab3/num/txt"));

        Play.Click(Tab + "tabs/tab3");
        // Accepting the help mail shows its operate label, hides tab3's count and sets mail 5 to
        // status 1 on the server.
        Play.Click(Tab + "content3/hasHelpPanel/HelpItem/btn_agree");
        Play.Wait(0.2f);
        Assert.True(Play.Shown(Tab + "content3/hasHelpPanel/HelpItem/operate"));
        Assert.False(Play.Shown(Tab + "tabs/tab3/num"));
        Assert.Equal(1, server.data.mails.Single(m => m.id == 5).status);
    }

    [Fact]
    public void ReceivedGiftIsAcceptedThenReturned()
    {
        // Two gift mails of type 21 come from friends 2001 and 2002, with every friend at sendGift
        // 6 and getGift 4.
        Open(Json(Mail(1, 21) + "," + Mail(2, 21, 2002), 2, 6, 4));
        const string row = Tab + "content2/hasGiftPanel/GiftItemRecieve[2]/";
        // Accepting the gift in the second row raises item type 31 to 1 and friend 2002's get_gift
        // from 4 to 5 in game.db. It also swaps that row's btn_agree for btn_rebate, while the
        // first row keeps btn_agree.
        Play.Click(row + "btn_agree");
        Play.Wait(0.2f);
        Assert.Equal(1L, Play.Scalar("SELECT num FROM item WHERE type = 31"));
        Assert.Equal("领取成功，今天还可以领取1次", Play.Text("UI Root/notice/txt"));
        Assert.True(Play.Shown(row + "btn_rebate"));
        Assert.True(Play.Shown(Tab + "content2/hasGiftPanel/GiftItemRecieve[1]/btn_agree"));
        Assert.Equal(5L, Play.Scalar("SELECT get_gift FROM friend WHERE id = 2002"));
        // The old notice is destroyed so the next text read comes from the notice the return
        // shows, not from the one left over.
        UnityEngine.Object.Destroy(Play.Find("UI Root/notice"));
        Play.Click(row + "btn_rebate");
        Play.Wait(0.2f);
        Assert.Equal("回赠成功，今天还可以赠送0次", Play.Text("UI Root/notice/txt"));
        Assert.True(Play.Shown(row + "operate"));
        // The panel still finds the handled mail in its own copy, though the model has dropped it.
        Assert.Single(MailModel.list);
    }

    [Fact]
    public void GiftsPastTenWaitForTomorrow()
    {
        // One gift mail with getGift already at 5 and sendGift at 0 makes the row show
        // btn_tomorrow in place of btn_agree.
        Open(Json(Mail(1, 21), 2, 0, 5));
        Assert.True(Play.Shown(Tab + "content2/hasGiftPanel/GiftItemRecieve/btn_tomorrow"));
        Assert.False(Play.Shown(Tab + "content2/hasGiftPanel/GiftItemRecieve/btn_agree"));
    }

    [Fact]
    public void AllAtOnceOnGiftsAndHelp()
    {
        // Mails 1 and 2 are gifts of type 20, and mails 3 and 4, of types 31 and 32, are help
        // rows. The panel opens on the help tab, so the first ignore-all handles those rows.
        GameServer server = Open(Json(Mail(1, 20) + "," + Mail(2, 20, 2002) + "," + Mail(3, 31) + "," + Mail(4, 32)));
        Play.Click(Tab + "btn_ignoreAll");
        Play.Wait(0.2f);
        Assert.True(Play.Find(Tab + "content3/hasHelpPanel").transform.Cast<Transform>().All(t => t.Find("Ignore").gameObject.activeSelf));
        Play.Click(Tab + "tabs/tab2");
        // Agreeing all on the gift tab leaves statuses 1, 1 for the accepted gifts and 2, 2 for
        // the ignored help. It raises both friends' sendGift from 1 to 2 and, with no mail left,
        // hides btn_agreeAll and the main map's mail button.
        Play.Click(Tab + "btn_agreeAll");
        Play.Wait(0.2f);
        Assert.Equal(new[] { 1, 1, 2, 2 }, server.data.mails.Select(m => m.status));
        Assert.Equal(new[] { 2, 2 }, FriendManager.GetFriends().Select(f => f.sendGift));
        Assert.False(Play.Shown(Tab + "btn_agreeAll"));
        Assert.False(Play.Shown("leftGrid/mailButton"));
    }

    [Fact]
    public void AcceptAllFriendRequestsKeepsTheCap()
    {
        // Requests of types 11 and 12 come from players 1 and 2, beside the two default friends.
        GameServer server = Open(Json(Mail(1, 11, 1) + "," + Mail(2, 12, 2)));
        // Back from the empty gift tab, the friend tab shows accept-all again.
        Play.Click(Tab + "tabs/tab2");
        Play.Click(Tab + "tabs/tab1");
        // After ignoring the first request and accepting the rest, the statuses end at 2 and 1,
        // and the friend count is 2 + 1 = 3.
        Play.Click(Tab + "content1/friendRequestPanel/FriendRequestItem[1]/btn_ignore");
        Play.Wait(0.2f);
        Play.Click(Tab + "btn_agreeAll");
        Play.Wait(0.2f);
        Assert.Equal(new[] { 2, 1 }, server.data.mails.Select(m => m.status));
        Assert.Equal(3, FriendManager.GetFriends().Count);

        // With 1999 friends (ids 2001 to 3999) and three requests, only one can be accepted before
        // the count reaches 2000.
        server = Open(Json(Mail(1, 11, 1) + "," + Mail(2, 12, 2) + "," + Mail(3, 11, 3), 1999));
        Play.Click(Tab + "btn_agreeAll");
        Assert.True(Play.Shown(Tab + "agreeAllPanel"));
        Play.Click(Tab + "agreeAllPanel/ui/btn_cancel");
        Assert.False(Play.Shown(Tab + "agreeAllPanel"));
        Play.Click(Tab + "btn_agreeAll");
        // After confirming, the first request is accepted (status 1) and the other two end at
        // status 2. The limit notice exists once under UIRoot, although two requests were refused.
        Play.Click(Tab + "agreeAllPanel/ui/btn_sure");
        Play.Wait(0.2f);
        Assert.Equal(new[] { 1, 2, 2 }, server.data.mails.Select(m => m.status));
        Assert.Equal("好友数量已达上限2000人", Play.Text("UI Root/notice/txt"));
        Assert.Single(GameObject.FindObjectsOfType<UIRoot>()[0].transform.Cast<Transform>(), t => t.name == "notice");
    }

    [Fact]
    public void PanelButtonsCloseIt()
    {
        // There are no mails, so each content shows its empty panel. Every button must close the
        // mail panel, open the named panel (btn_close opens none) and leave no MAIL_OPERATE
        // listener behind.
        Open(Json(""));
        string[] buttons = { "content1/noFriendRequestPanel/btn_addFriend", "content2/noGiftPanel/btn_addFriend", "content2/btn_getEnergy", "btn_close" };
        string[] opens = { "Friend", "Friend", "requestEnergy", null };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Only the first button sits on the tab shown at opening; the others are on the gift
            // tab.
            if (i > 0) Play.Click(Tab + "tabs/tab2");
            Play.Click(Tab + buttons[i]);
            // The "wait 0" runs the host once so the close takes effect before the checks.
            Play.Run("wait 0");
            Assert.False(Play.Shown("UI Root/Mail"));
            Assert.True(opens[i] == null || Play.Shown("UI Root/" + opens[i]));
            // The listener table is private in EventDispatcher, so it is read through reflection.
            Dictionary<string, List<EventDispatcher.EventHandler>> listeners = (Dictionary<string, List<EventDispatcher.EventHandler>>)typeof(EventDispatcher).GetField("listeners", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EventDispatcher.Instance());
            Assert.Empty(listeners[ModuleEvent.MAIL_OPERATE]);
            // Any panel the button opened is destroyed and the mail panel reopened for the next
            // round.
            foreach (string panel in new[] { "Friend", "requestEnergy" }) UnityEngine.Object.Destroy(Play.Find("UI Root/" + panel));
            Play.Run("send \"UI Root/mainmap\" onMailClick");
            Play.Run("wait 0");
        }
    }

    [Fact]
    public void OfflineTheCachedMailsShow()
    {
        // The relaunch gets no server port and nothing listens, so the badge and rows come from
        // what the first launch stored in the same folder.
        GameServer server = Open();
        server.Stop();
        Play.Restart();
        Assert.Equal("5", Play.Text("leftGrid/mailButton/mail_num/txt"));
        Play.Click("leftGrid/mailButton");
        Play.Click(Tab + "tabs/tab1");
        Assert.Equal(new[] { "Alice@0", "Bob@-187" }, Rows("content1/friendRequestPanel"));
        // Accepting with no server shows the failure notice and takes the wait mask down rather
        // than leaving it up.
        Play.Click(Tab + "content1/friendRequestPanel/FriendRequestItem/btn_agree");
        Assert.Equal("网络连接失败，请稍后再试", Play.Text("UI Root/notice/txt"));
        Assert.False(Play.Shown("UI Root/waitmask"));
    }
}
