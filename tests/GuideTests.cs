using System.Linq;
using UnityEngine;
using Xunit;

public class GuideTests
{
    private const string Guide = "UI Root/battle/mapguide";

    private static void Battle(int stage)
    {
        Play.Start("UPDATE user SET get_new_gift = 1;");
        Play.Run("send \"UI Root\" StartClick " + stage);
        Play.Run("wait 0.1");
    }

    /// <summary>The mask's alpha over a point of the root, in steps of 4 (a pixel).</summary>
    private static float Alpha(int x, int y)
    {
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
        Assert.Equal(1, Alpha(0, 12));
        Assert.Equal(1, Alpha(-360, -640));
        Assert.Equal(new[] { new Vector2(4, 4), new Vector2(5, 4) }, GameController.instObj._holeGrids);

        Play.Click(Guide + "/StagePanel");
        Play.Run("wait 0");
        Assert.Equal("handmovedown", Play.Find(Guide + "/StagePanel/stage1-2/guidehand").GetComponent<Animator>().state);
        Assert.Equal(UIDrawCall.Clipping.None, Play.Find(Guide + "/BackPanel").GetComponent<UIPanel>().clipping);
        Assert.Empty(GameController.instObj._holeGrids);

        Play.Click(Guide + "/StagePanel");
        Play.Run("wait 0");
        Assert.False(Play.Shown(Guide));
        Assert.Null(GameController.instObj._holeGrids);
    }

    [Fact]
    public void StageThreeOpensBothBossRectangles()
    {
        Battle(3);
        Assert.Equal(0, Alpha(0, 400));
        Assert.Equal(0, Alpha(200, 300));
        Assert.Equal(1, Alpha(0, 0));
        Assert.False(Play.Shown(Guide + "/StagePanel/stage3-1/bg"));
    }

    [Fact]
    public void OtherGuideOpensOnlyItsRectangle()
    {
        Battle(1);
        Play.Run("send \"" + Guide + "\" ShowOtherGuide 1 1 100,100,0 40 40");
        Play.Run("wait 0");
        Assert.Equal("guidehand", Play.Find(Guide + "/StagePanel/stage1-1/guidehand").GetComponent<Animator>().state);
        Assert.Equal(new float[] { 0, 1 }, new[] { Alpha(100, 100), Alpha(0, 0) });
        Play.Run("send \"" + Guide + "\" ShowOtherGuide 1 1 -100,-100,0 40 40");
        Assert.Equal(new float[] { 0, 1 }, new[] { Alpha(-100, -100), Alpha(100, 100) });
    }

    [Fact]
    public void RestartClosesTheGuide()
    {
        Battle(1);
        Play.Click("UI Root/battle/btn_restart");
        Assert.False(Play.Shown(Guide));
        Assert.True(Play.Shown("UI Root/battle"));
    }

    [Fact]
    public void BossGuideShowsOnlyWhenAsked()
    {
        Battle(2);
        Assert.False(Play.Shown(Guide));
    }
}
