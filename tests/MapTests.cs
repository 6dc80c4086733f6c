/*
 * Each test launches the game with SQL that seeds game.db: the user row's level, open_world and
 * star_award, and battle rows of level and stars. It then checks the world map: the stage node
 * labels, the player head, the star bar and award hint, the stacked side buttons, world switching
 * with its scroll tips, the unlock panel, the rewarded ad and the guide hand. Paths without "UI
 * Root" resolve under the main map through Play.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class MapTests
{
    /// <summary>
    /// Inserts three-star battles for the first 10 of a world's 20 stages; world w starts at level
    /// w * 20 - 19, so Nodes(1) covers levels 1 to 10 and Nodes(2) levels 21 to 30. A world holds
    /// 20 × 3 = 60 stars, so Nodes(1) gives 30 of them.
    /// </summary>
    private static string Nodes(int world)
    {
        return "INSERT INTO battle VALUES " + string.Join(",", Enumerable.Range(world * 20 - 19, 10).Select(l => "(" + l + ",3)")) + ";";
    }

    [Fact]
    public void NewPlayerSeesWorldOne()
    {
        Play.Start();
        Transform map = Play.Find("scrollView/map").transform;
        // A new player gets world 1's 20 nodes labelled 1 to 20 and an empty star bar, its fill at
        // x -97.
        Assert.Equal(Enumerable.Range(1, 20).Select(i => i + ""), map.Cast<Transform>().Where(t => t.name == "main_mapnode").Select(t => t.Find("btn_start/level").GetComponent<UILabel>().text));
        Assert.Equal(new Vector3(-200, -520, 0), Play.Position("scrollView/map/MyHead"));
        Assert.Equal("0/60", Play.Text("top/starbar/starsCount"));
        Assert.Equal(-97, Play.Position("top/starbar/numBar").x);
        Assert.Equal(430, Play.Position("rightGrid/newButton").y);
        Assert.False(Play.Shown("rightGrid/superButton"));
        Assert.False(Play.Shown("leftGrid/fightButton"));
        Assert.False(Play.Shown("leftButton"));
        Assert.False(Play.Shown("rightButton"));
    }

    [Fact]
    public void PlayerOnWorldTwoSeesItAndTheStarsOfWorldOne()
    {
        // Level 23 with world 2 open starts the map on world 2, whose first node is 21; star award
        // 1 of world 1 is already claimed.
        Play.Start("UPDATE user SET level = 23, open_world = 2, star_award = '{\"1\":[1]}';" + Nodes(1));
        Assert.Equal("21", Play.Text("scrollView/map/main_mapnode/btn_start/level"));
        Assert.Equal(new Vector3(-80, -400, 0), Play.Position("scrollView/map/MyHead"));
        // World 2 has no stars yet, so no award hint shows there.
        Assert.False(Play.Shown("top/starsAward/award"));
        // Package buttons stack from 430 down in steps of 150.
        Assert.Equal(280, Play.Position("rightGrid/superButton").y);

        // Going left to world 1, where the player is not, hides the head and shows 30/60 with the
        // fill at -48 instead of -97. The hint animates, since only award 1 was claimed.
        Play.Click("leftButton");
        Assert.Equal("1", Play.Text("scrollView/map/main_mapnode/btn_start/level"));
        Assert.False(Play.Shown("scrollView/map/MyHead"));
        Assert.Equal("30/60", Play.Text("top/starbar/starsCount"));
        Assert.Equal(-48, Play.Position("top/starbar/numBar").x);
        Assert.True(Play.Shown("top/starsAward/award"));
        Assert.Equal("tipstaraward", Play.Find("top/starsAward/starNum").GetComponent<Animator>().state);
    }

    [Fact]
    public void ClaimedAwardsGiveNoHint()
    {
        // With the same 30 stars but awards 1 and 2 claimed, the hint stays hidden and its
        // animator stays off.
        Play.Start("UPDATE user SET star_award = '{\"1\":[1,2]}';" + Nodes(1));
        Assert.False(Play.Shown("top/starsAward/award"));
        Assert.False(Play.Find("top/starsAward/starNum").GetComponent<Animator>().enabled);
    }

    [Fact]
    public void WorldsSwitchWithinTheOpenOnes()
    {
        // With world 2 shown and open as the last world, rightButton is hidden, and a direct
        // onRightClick leaves the map on world 2.
        Play.Start("UPDATE user SET level = 30, open_world = 2;");
        Assert.False(Play.Shown("rightButton"));
        Play.Run("send \"UI Root/mainmap\" onRightClick");
        Assert.Equal(2, UserModel.currentWorldMap);
        Play.Click("leftButton");
        // On world 1, onLeftClick likewise keeps the map on world 1.
        Play.Run("send \"UI Root/mainmap\" onLeftClick");
        Assert.Equal(1, UserModel.currentWorldMap);
        Assert.Equal("1", Play.Text("scrollView/map/main_mapnode/btn_start/level"));
        Assert.True(Play.Shown("rightButton"));

        // At the top end the tip points back (none before world 1); at the bottom end forward.
        Play.Run("drag \"UI Root/mainmap/scrollView\" 2000");
        // A 2000 drag stops the scroll view at y 400.
        Assert.Equal(400, Play.Position("scrollView").y);
        Assert.False(Play.Shown("leftTip"));
        Assert.False(Play.Shown("rightTip"));
        Play.Run("drag \"UI Root/mainmap/scrollView\" -2000");
        Assert.True(Play.Shown("rightTip"));
        // Moving 100 back off the bottom end hides the tip again.
        Play.Run("drag \"UI Root/mainmap/scrollView\" 100");
        Assert.False(Play.Shown("rightTip"));
        Play.Click("rightButton");
        Play.Run("drag \"UI Root/mainmap/scrollView\" 2000");
        Assert.True(Play.Shown("leftTip"));
        // On world 2 the bottom end shows no rightTip, since no later world is open.
        Play.Run("drag \"UI Root/mainmap/scrollView\" -2000");
        Assert.False(Play.Shown("rightTip"));
    }

    [Fact]
    public void ButtonsOpenTheirPanels()
    {
        // At level 26 every listed button is visible, which Click asserts before clicking it.
        Play.Start("UPDATE user SET level = 26;");
        string[,] buttons = {
            { "bottom/bagButton", "Bag" }, { "bottom/friendButton", "Friend" }, { "bottom/shopButton", "Shop" },
            { "bottom/configButton", "main_set" }, { "bottom/setButton", "about" }, { "bottom/aboutButton", "about" },
            { "rightGrid/newButton", "newpackage" }, { "rightGrid/superButton", "valuepackage" },
            { "leftGrid/fightButton", "challenge" }, { "top/starsAward", "starsaward" } };
        // Each click must open its panel, which the assertion message names on failure, and add
        // one button sound, so the count is i + 1. The panel is then destroyed and the host run
        // once before the next click. configButton opens main_set, while setButton and aboutButton
        // both open about.
        for (int i = 0; i < buttons.GetLength(0); i++)
        {
            Play.Click(buttons[i, 0]);
            Assert.True(Play.Shown("UI Root/" + buttons[i, 1]), buttons[i, 1]);
            Assert.Equal(i + 1, Play.Sounds());
            UnityEngine.Object.Destroy(Play.Find("UI Root/" + buttons[i, 1]));
            Play.Run("wait 0");
        }
        Assert.False(Play.Shown("leftGrid/fightButton/bg"));
        // These three main map handlers open Friend, Mail and jingqingqidai without any button
        // click.
        Play.Run("send \"UI Root/mainmap\" onAddFriendClick");
        Play.Run("send \"UI Root/mainmap\" onMailClick");
        Play.Run("send \"UI Root/mainmap\" onExpectedClick");
        Assert.True(Play.Shown("UI Root/Friend") && Play.Shown("UI Root/Mail") && Play.Shown("UI Root/jingqingqidai"));
    }

    [Fact]
    public void UnlockFollowsTheLastStageAndTheStars()
    {
        // Only stage 20, at one star, is recorded, so checktip shows and unlocktip does not;
        // clicking opens mapunlock and clears checktip.
        Play.Start("UPDATE user SET level = 21; INSERT INTO battle VALUES (20, 1);");
        Assert.True(Play.Shown("leftGrid/unlockButton/checktip"));
        Assert.False(Play.Shown("leftGrid/unlockButton/unlocktip"));
        Assert.False(Play.Shown("leftGrid/expectedButton"));
        // The next world can be unlocked, so the head stays on the last stage of this one.
        Assert.Equal(new Vector3(200, 620, 0), Play.Position("scrollView/map/MyHead"));
        Play.Click("leftGrid/unlockButton");
        Assert.True(Play.Shown("UI Root/mapunlock"));
        Assert.False(Play.Shown("leftGrid/unlockButton/checktip"));

        // Nodes(1) adds levels 1 to 10 at 3 stars, and the INSERT … SELECT copies them as 11 to
        // 20. All 60 stars of world 1 are earned, so unlocktip shows with its animator on.
        Play.Start("UPDATE user SET level = 21;" + Nodes(1) + "INSERT INTO battle SELECT level + 10, 3 FROM battle;");
        Assert.True(Play.Shown("leftGrid/unlockButton/unlocktip"));
        Assert.True(Play.Find("leftGrid/unlockButton").GetComponent<Animator>().enabled);

        // With world 2 already open, the unlock button gives way to expectedButton.
        Play.Start("UPDATE user SET level = 40, open_world = 2;");
        Assert.False(Play.Shown("leftGrid/unlockButton"));
        Assert.True(Play.Shown("leftGrid/expectedButton"));
        // Visible side buttons stack from 300 down in steps of 140, the hidden ones leaving no gap.
        Assert.Equal(300, Play.Position("leftGrid/fightButton").y);
        Assert.Equal(160, Play.Position("leftGrid/expectedButton").y);
    }

    [Fact]
    public void UnlockPanelOpensTheNextWorldAtItsStars()
    {
        // Stages 1 to 19 at 2 stars and stage 20 at 1 give 39 stars. At that total the unlock
        // button leaves the panel open, the map on world 1 and open_world at 1.
        Play.Start("UPDATE user SET level = 21; INSERT INTO battle VALUES " + string.Join(",", Enumerable.Range(1, 20).Select(l => "(" + l + "," + (l < 20 ? 2 : 1) + ")")) + ";");
        Play.Click("leftGrid/unlockButton");
        Play.Click("UI Root/mapunlock/btn_unlock");
        Assert.True(Play.Shown("UI Root/mapunlock") && Play.Shown("scrollView/map/map1"));
        Assert.Equal(1L, Play.Scalar("SELECT open_world FROM user"));

        // Raising stage 20 to 2 stars makes 40. After a relaunch the same clicks close the panel
        // and move to world 2, with its first node 21, the head at (200, -520) and leftButton
        // shown.
        Play.Sql("UPDATE battle SET star = 2 WHERE level = 20;");
        Play.Restart();
        Play.Click("leftGrid/unlockButton");
        Play.Click("UI Root/mapunlock/btn_unlock");
        Assert.False(Play.Shown("UI Root/mapunlock"));
        Assert.Equal("21", Play.Text("scrollView/map/main_mapnode/btn_start/level"));
        Assert.Equal(new Vector3(200, -520, 0), Play.Position("scrollView/map/MyHead"));
        Assert.True(Play.Shown("leftButton"));
        Assert.False(Play.Shown("leftGrid/unlockButton"));
        // A further relaunch still shows map2, so the opened world was stored.
        Play.Restart();
        Assert.True(Play.Shown("scrollView/map/map2"));
    }

    [Fact]
    public void CanUnlockNeedsAStarOnTheLastStageOfTheWorldBefore()
    {
        // Stage 19 alone does not allow world 2, while stage 20 at one star, put straight into
        // BattleManager.battles, does.
        Play.Start("INSERT INTO battle VALUES (19, 3);");
        Assert.False(WorldMapDataManager.CanUnlock(2));
        BattleManager.battles[20] = new proto.Battle { level = 20, star = 1 };
        Assert.True(WorldMapDataManager.CanUnlock(2));
        // World 3 stays locked with no stage 40 entry, and CanUnlock(2) turns false once
        // OpenWorldID is already 2.
        Assert.False(WorldMapDataManager.CanUnlock(3));
        UserModel.OpenWorldID = 2;
        Assert.False(WorldMapDataManager.CanUnlock(2));
    }

    [Fact]
    public void RewardedAdAddsRmbAndKeepsTheCooldown()
    {
        Play.Start();
        // One ad click credits 1000 rmb in game.db and stores the cooldown end in PlayerPrefs as a
        // date string 8 to 10 seconds ahead; the range leaves room for the time the click took.
        Play.Click("rightGrid/adButton");
        Assert.Equal(1000L, Play.Scalar("SELECT rmb FROM user"));
        DateTime until = DateTime.Parse(PlayerPrefs.GetString("RewardCooldownTime"));
        Assert.InRange((until - DateTime.Now).TotalSeconds, 8, 10);
        // After a relaunch the same end time, the rmb and the hidden adButton all come back.
        Play.Restart();
        Assert.Equal(until, LogicController.GetRewardCooldownTime());
        Assert.Equal(1000, UserModel.rmb);
        Assert.False(Play.Shown("rightGrid/adButton"));
    }

    [Fact]
    public void GuideHandShowsOnTheNodeForTwoSeconds()
    {
        Play.Start();
        // ShowHand 3 puts the hand on the third main_mapnode, ElementAt(2). It is still up at 1.5
        // s and gone by 2.1 s, which brackets two seconds.
        Play.Run("send \"UI Root/mainmap\" ShowHand 3");
        Transform node = Play.Find("scrollView/map").transform.Cast<Transform>().Where(t => t.name == "main_mapnode").ElementAt(2);
        Assert.True(node.Find("btn_start/hand").gameObject.activeSelf);
        Play.Wait(1.5f);
        Assert.True(node.Find("btn_start/hand").gameObject.activeSelf);
        Play.Wait(0.6f);
        Assert.False(node.Find("btn_start/hand").gameObject.activeSelf);
    }
}
