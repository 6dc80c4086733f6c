/*
 * Checks the map guide shown over the battle panel at given stages: which step child StagePanel
 * holds, the hand animation, and the open areas cut into BackPanel's texture mask. Battle starts a
 * fresh game at a user level, with the starter gift already taken, and enters a stage. Step taps
 * through the guide and returns its state as one string, and Alpha samples the mask texture at a
 * point of the UI root. The expected numbers are positions in the root's units, with (0,0) at its
 * centre.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class GuideTests
{
    private const string Guide = "UI Root/battle/mapguide";

    private static void Battle(int stage, int level = 1)
    {
        Play.Start("UPDATE user SET get_new_gift = 1, level = " + level + ";");
        Play.Run("send \"UI Root\" StartClick " + stage);
        Play.Run("wait 0.1");
    }

    /// <summary>The guide's step and the open areas of its mask, as the host's show prints them, after some taps.</summary>
    private static string Step(int taps)
    {
        // Each tap goes to StagePanel, which advances the guide; with no open area the result is
        // only the step name, as in "stage4-1".
        for (int i = 0; i < taps; i++) Play.Click(Guide + "/StagePanel");
        return Play.Find(Guide + "/StagePanel").transform.GetChild(0).name + string.Concat(Regex.Matches(Play.Run("show \"" + Guide + "/BackPanel\""), " open=\\S+").Select(m => m.Value));
    }

    /// <summary>The mask's alpha over a point of the root, in steps of 4 (a pixel).</summary>
    private static float Alpha(int x, int y)
    {
        // The point is mapped to a pixel around (90,160), so (-360,-640) reads pixel (0,0);
        // integer division truncates toward zero, so x from -3 to 3 all read column 90.
        return Play.Find(Guide + "/BackPanel").GetComponent<UIPanel>().clipTexture.GetPixel(90 + x / 4, 160 + y / 4).a;
    }

    [Fact]
    public void StageOneGuideStepsThroughAndCloses()
    {
        Battle(1);
        Assert.Equal("handmoveright", Play.Find(Guide + "/StagePanel/stage1-1/guidehand").GetComponent<Animator>().state);
        Assert.Equal(0, Play.Find(Guide + "/StagePanel/stage1-1/bg").GetComponent<UISprite>().alpha);
        Assert.Equal(UIDrawCall.Clipping.TextureMask, Play.Find(Guide + "/BackPanel").GetComponent<UIPanel>().clipping);
        // Holes are cells (3,4), (4,4) and (5,4): 9 units apart around the root's centre, x running left.
        Assert.Equal(new float[] { 1, 0, 0, 0, 1 }, new[] { -16, -8, 0, 8, 16 }.Select(x => Alpha(x, 0)));
        // Points above the holes and at the root's far corner stay covered.
        Assert.Equal(1, Alpha(0, 12));
        Assert.Equal(1, Alpha(-360, -640));
        // The grid list holds only two cells, although the mask opens three.
        Assert.Equal(new[] { new Vector2(4, 4), new Vector2(5, 4) }, GameController.instObj._holeGrids);

        Play.Click(Guide + "/StagePanel");
        Play.Run("wait 0");
        // On the second step the mask is switched off and the hole list is emptied, not removed.
        Assert.Equal("handmovedown", Play.Find(Guide + "/StagePanel/stage1-2/guidehand").GetComponent<Animator>().state);
        Assert.Equal(UIDrawCall.Clipping.None, Play.Find(Guide + "/BackPanel").GetComponent<UIPanel>().clipping);
        Assert.Empty(GameController.instObj._holeGrids);

        Play.Click(Guide + "/StagePanel");
        Play.Run("wait 0");
        Assert.False(Play.Shown(Guide));
        // Closing the guide sets the hole list to null, which is different from the empty list of
        // the second step.
        Assert.Null(GameController.instObj._holeGrids);
    }

    [Fact]
    public void StageThreeOpensBothBossRectangles()
    {
        Battle(3);
        // Two separate areas are open, while the centre between them stays covered.
        Assert.Equal(0, Alpha(0, 400));
        Assert.Equal(0, Alpha(200, 300));
        Assert.Equal(1, Alpha(0, 0));
        Assert.False(Play.Shown(Guide + "/StagePanel/stage3-1/bg"));
    }

    [Fact]
    public void OtherGuideOpensOnlyItsRectangle()
    {
        Battle(1);
        // The message arguments follow ShowOtherGuide's parameters: the stage, the step, a
        // position given as x,y,z, and two sizes of 40.
        Play.Run("send \"" + Guide + "\" ShowOtherGuide 1 1 100,100,0 40 40");
        Play.Run("wait 0");
        Assert.Equal("guidehand", Play.Find(Guide + "/StagePanel/stage1-1/guidehand").GetComponent<Animator>().state);
        Assert.Equal(new float[] { 0, 1 }, new[] { Alpha(100, 100), Alpha(0, 0) });
        Play.Run("send \"" + Guide + "\" ShowOtherGuide 1 1 -100,-100,0 40 40");
        // The second call moves the opening, so the first spot is covered again.
        Assert.Equal(new float[] { 0, 1 }, new[] { Alpha(-100, -100), Alpha(100, 100) });
    }

    [Fact]
    public void AStepShownTwiceInAFrameLeavesOnlyTheLast()
    {
        Battle(1);
        MapGuideView view = Play.Find(Guide).GetComponent<MapGuideView>();
        view.ShowMapGuide(1, 2);
        view.ShowMapGuide(1, 1);
        // Both calls come in one frame; after the wait only the step from the later call is a
        // child of StagePanel.
        Play.Run("wait 0.01");
        Assert.Equal(new[] { "stage1-1" }, Play.Find(Guide + "/StagePanel").transform.Cast<Transform>().Select(t => t.name));
        view.ShowOtherGuide(1, 1, Vector3.zero, 40, 40);
        view.ShowOtherGuide(1, 2, Vector3.zero, 40, 40);
        Play.Run("wait 0.01");
        Assert.Equal(new[] { "stage1-2" }, Play.Find(Guide + "/StagePanel").transform.Cast<Transform>().Select(t => t.name));
    }

    [Fact]
    public void RestartClosesTheGuide()
    {
        Battle(1);
        Play.Click("UI Root/battle/btn_restart");
        Assert.False(Play.Shown(Guide));
        // The restart closes the guide, but the battle panel stays open.
        Assert.True(Play.Shown("UI Root/battle"));
    }

    [Fact]
    public void BossGuideFollowsALossAtLevel26()
    {
        Battle(9999);
        // Stage 9999 shows no guide until a loss at level 26 has come before it.
        Assert.False(Play.Shown(Guide));

        Battle(26, 26);
        Play.Click("UI Root/battle/btn_lose");
        Play.Run("send \"UI Root\" StartClick 9999");
        Play.Run("wait 0.1");
        // Each open area prints as its lower-left and upper-right corners.
        Assert.Equal("stage9999-1 open=(-108,292)-(108,508)", Step(0));
        Assert.Equal("stage9999-2 open=(-288,360)-(-212,440)", Step(1));
        Assert.Equal("stage9999-3 open=(-308,500)-(-192,620)", Step(1));
        // The first piece of kind 5, row by row, is cell (5,0).
        Assert.Equal("stage9999-4 open=(-48,-4)-(28,76)", Step(1));
        // A tap after the fourth step closes the guide.
        Play.Click(Guide + "/StagePanel");
        Assert.False(Play.Shown(Guide));
    }

    [Fact]
    public void StageGuidesOpenTheirControls()
    {
        Battle(4);
        Assert.Equal("stage4-1", Step(0));
        // Two taps skip over stage4-2 in the checks; step 3 opens the same area as stage 9999's
        // third step.
        Assert.Equal("stage4-3 open=(-308,500)-(-192,620)", Step(2));
        Battle(5);
        Assert.Equal("stage5-1 open=(-60,-560)-(60,-440)", Step(0));
        Battle(7);
        Assert.Equal("stage7-2 open=(-236,-72)-(164,24)", Step(1));
        Assert.Equal("stage7-5 open=(-208,-560)-(-92,-440)", Step(3));
        // The last step of stage 7 opens nothing and leaves an empty hole list.
        Assert.Equal("stage7-6", Step(1));
        Assert.Empty(GameController.instObj._holeGrids);
        Battle(10);
        Assert.Equal("stage10-2 open=(192,400)-(308,520)", Step(1));
        Battle(15);
        Assert.Equal("stage15-1 open=(200,372)-(356,548)", Step(0));
        Battle(18);
        Assert.Equal("stage18-2 open=(92,-560)-(208,-440)", Step(1));
    }
}
