using Xunit;

public class MapTests
{
    [Fact]
    public void NewPlayerSeesWorldOne()
    {
        Play.Start();
        Assert.Equal("1", Play.Text("scrollView/map/main_mapnode/btn_start/level"));
        Assert.Equal("0/60", Play.Text("top/starbar/starsCount"));
        Assert.True(Play.Shown("rightGrid/newButton"));
        Assert.False(Play.Shown("rightGrid/superButton"));
    }
}
