/*
 * Plays whole battles through the Play host and checks what follows: the rows saved in the user,
 * battle and item tables, the map head, the pop-ups, and whether the next battle opens by itself.
 * Each test starts a fresh game with Play.Start, often with SQL that sets get_new_gift to 1, the
 * value the first test reads back after claiming the gift, and that sets the user's level. Battle
 * then enters a stage and presses one of the battle panel's result buttons. Timed effects are
 * checked by advancing time with Play.Wait and then reading which objects are shown, where they
 * sit and what the database holds.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class BattleTests
{
    /// <summary>
    /// Checks that the main map is hidden and GameController.SceneID equals the level before
    /// pressing the result button, such as btn_win3 for a three-star win or btn_lose.
    /// </summary>
    private static void Battle(int level, string button)
    {
        Play.Run("send \"UI Root\" StartClick " + level);
        Assert.False(Play.Shown("UI Root/mainmap"));
        Assert.Equal(level, GameController.SceneID);
        Play.Click("UI Root/battle/" + button);
        Play.Run("wait 0");
    }

    [Fact]
    public void StarterGiftIsClaimedThenTheLevelStarts()
    {
        Play.Start();
        Play.Click("rightGrid/newButton");
        Play.Run("wait 0");
        // The four icons are read in order, icon1 to icon4, so the expected arrays are also the
        // panel's order.
        Assert.Equal(new[] { "money", "rmb", "energy", "hammer" }, Enumerable.Range(1, 4).Select(i => Play.Find("UI Root/newpackage/icon" + i).GetComponent<UISprite>().spriteName));
        Assert.Equal(new[] { "500", "20", "5", "2" }, Enumerable.Range(1, 4).Select(i => Play.Text("UI Root/newpackage/icon" + i + "/Label " + i)));
        Play.Click("UI Root/newpackage/btn_get");
        // These columns match the labels: 500 money, 20 rmb and 5 energy, get_new_gift now 1, and
        // the 2 of the fourth icon stored as item type 1; Scalar gives integers back as long,
        // hence 500L.
        Assert.Equal(new object[] { 500L, 20L, 5L, 1L, 2L }, new[] { "money", "rmb", "energy", "get_new_gift" }.Select(c => Play.Scalar("SELECT " + c + " FROM user")).Append(Play.Scalar("SELECT num FROM item WHERE type = 1")));
        Assert.False(Play.Shown("UI Root/newpackage"));
        Assert.False(Play.Shown("rightGrid/newButton"));
        Assert.True(Play.Shown("mask"));
        // After the claim, a mask is shown and the level-1 battle is opened only after 1.1
        // seconds.
        Play.Wait(1.1f);
        Assert.True(Play.Shown("UI Root/battle"));
        Assert.Equal(1, GameController.SceneID);
        // A restart must not put the claimed gift back into NewGift.gifts.
        Play.Restart();
        Assert.Empty(NewGift.gifts);
    }

    [Fact]
    public void GiftPanelShowsFourIconsAtMostAndCloses()
    {
        Play.Start();
        NewGift.SetNewGift(31, 1);
        Play.Click("rightGrid/newButton");
        Play.Run("wait 0");
        // Item 31 is added on top of the starter gifts, yet only four icon children are active.
        Assert.Equal(4, Play.Find("UI Root/newpackage").transform.Cast<Transform>().Count(t => t.name.StartsWith("icon") && t.gameObject.activeSelf));
        Play.Click("UI Root/newpackage/btn_get");
        // Item 31 is still stored by the claim, even though at most four icons are shown.
        Assert.Equal(1L, Play.Scalar("SELECT num FROM item WHERE type = 31"));

        // With the gift already taken, the panel is opened by sending onNewClick and shows no
        // icon.
        Play.Start("UPDATE user SET get_new_gift = 1;");
        Play.Run("send \"UI Root/mainmap\" onNewClick");
        Play.Run("wait 0");
        Assert.False(Play.Shown("UI Root/newpackage/icon1"));
        Play.Click("UI Root/newpackage/btn_close");
        Play.Run("wait 0");
        Assert.False(Play.Shown("UI Root/newpackage"));
    }

    [Fact]
    public void WinAtOwnLevelMovesTheHeadThenStartsTheNextStage()
    {
        Play.Start("UPDATE user SET get_new_gift = 1;");
        Battle(1, "btn_win3");
        Assert.Equal(2L, Play.Scalar("SELECT level FROM user"));
        Assert.Equal(3L, Play.Scalar("SELECT star FROM battle WHERE level = 1"));
        // The three active star children of the node match the three stars saved for level 1.
        Assert.Equal(3, Play.Find("scrollView/map/main_mapnode/btn_start").transform.Cast<Transform>().Count(t => t.name.StartsWith("star") && t.gameObject.activeSelf));
        Transform head = Play.Find("scrollView/map/MyHead").transform;
        Assert.Equal(new Vector3(-200, -520, 0), head.localPosition);
        Assert.True(Play.Shown("mask"));
        // The gains fly from the stage's node, once.
        Assert.Equal(new[] { "+1", "+300" }, Play.Find("UI Root").transform.Cast<Transform>().Where(t => t.name == "getresource").Select(t => t.Find("num").GetComponent<UILabel>().text));
        Assert.Equal(new Vector3(-190, -171, 0), Play.Position("UI Root/getresource"));
        // Neither count has grown while the gains are still flying.
        Assert.Equal(0, SqliteManager.Instance.moneyCount + SqliteManager.Instance.energyCount);
        // After 1.6 seconds the head's movie Animator plays movestage and the flying gains are
        // gone; 1.1 seconds later the head sits at the next node and battle 2 opens.
        Play.Wait(1.6f);
        Assert.Equal("movestage", Play.Find("scrollView/map/MyHead/movie").GetComponent<Animator>().state);
        Assert.False(Play.Shown("UI Root/getresource"));
        Play.Wait(1.1f);
        Assert.Equal(new Vector3(-60, -460, 0), head.localPosition);
        Assert.True(Play.Shown("UI Root/battle"));
        Assert.Equal(2, GameController.SceneID);
    }

    [Fact]
    public void WinBelowOwnLevelLeavesTheHead()
    {
        Play.Start("UPDATE user SET get_new_gift = 1, level = 5;");
        Battle(2, "btn_win1");
        Assert.Equal(5L, Play.Scalar("SELECT level FROM user"));
        // Play.Position gives a world position, unlike the localPosition that the test above
        // compares.
        Assert.Equal(new Vector3(-200, -280, 0), Play.Position("scrollView/map/MyHead"));
        Assert.False(Play.Shown("mask"));
        // Waiting 2.7 seconds, longer than the 1.6 + 1.1 that the own-level win needs, shows that
        // no battle opens here.
        Play.Wait(2.7f);
        Assert.False(Play.Shown("UI Root/battle"));
    }

    [Fact]
    public void NoAutoStartAtLevelEightOnlineOrAtTwentySix()
    {
        // Winning at the own level raises 7 to 8 and 25 to 26; with a Play.Server running, neither
        // case goes on to the next battle.
        foreach (string setup in new[] { "UPDATE user SET level = 7;", "UPDATE user SET level = 25;" })
        {
            GameServer server = Play.Server();
            Play.Start("UPDATE user SET get_new_gift = 1;" + setup, server);
            Battle(UserModel.level, "btn_win1");
            Play.Wait(2.7f);
            Assert.False(Play.Shown("UI Root/battle"));
            Assert.False(Play.Shown("mask"));
            server.Stop();
        }
        // The same win at 7 without a server does open the next battle.
        Play.Start("UPDATE user SET get_new_gift = 1, level = 7;");
        Battle(7, "btn_win1");
        Play.Wait(2.7f);
        Assert.True(Play.Shown("UI Root/battle"));
    }

    [Fact]
    public void LastStageOfTheOpenWorldShowsTheUnlock()
    {
        Play.Start("UPDATE user SET get_new_gift = 1, level = 20;");
        Battle(20, "btn_win2");
        Assert.True(Play.Shown("leftGrid/unlockButton/checktip"));
        Assert.Equal(new Vector3(200, 620, 0), Play.Position("scrollView/map/MyHead"));
        Assert.False(Play.Shown("mask"));
        Play.Wait(2.7f);
        Assert.False(Play.Shown("UI Root/battle"));
    }

    [Fact]
    public void FirstWinOfFifteenLightsTheAddFriendButton()
    {
        GameServer server = Play.Server();
        Play.Start("UPDATE user SET get_new_gift = 1, level = 15;", server);
        // The restart against the server comes before the check, so the button is hidden even
        // after a load with that server.
        Play.Restart(server);
        Play.Wait(0.2f);
        Assert.False(Play.Shown("leftGrid/addFriendButton"));
        Battle(15, "btn_win1");
        Assert.True(Play.Shown("leftGrid/addFriendButton/bg"));
    }

    [Fact]
    public void LossAtTwentySixLightsTheFightButtonAndLeavesTheMap()
    {
        Play.Start("UPDATE user SET get_new_gift = 1, level = 26;");
        Play.Click("leftGrid/fightButton");
        // Clicking fightButton hides its bg, so seeing it again below shows that the loss lit it.
        Assert.False(Play.Shown("leftGrid/fightButton/bg"));
        Battle(26, "btn_lose");
        Assert.True(Play.Shown("leftGrid/fightButton/bg"));
        Assert.True(Assets.Scripts.com.tortaren.app.guide.GuideController.IsShowBossGuide);
        Assert.Equal(26, UserModel.level);
        Assert.False(Play.Shown("mask"));
        Assert.False(Play.Shown("UI Root/getresource"));
        // A loss saves no battle row, so the query finds nothing and Scalar gives null.
        Assert.Null(Play.Scalar("SELECT star FROM battle"));
    }
}
