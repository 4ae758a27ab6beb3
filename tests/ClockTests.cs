using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

public class ClockTests
{
    [Fact]
    public void SaveAndLoad_BringBackToolsResourcesOperationsAndTerritory_AndTheClockGoesOn()
    {
        using (var g = new Game())
        {
            g.Start();
            g.Press("石斧", "0", "Yes", "Yes");
            g.Advance(10);
            g.Press("采木头", "0", "Yes", "Yes");
            for (int x = 0; x < 200; x++)
                for (int y = 0; y < 200; y++)
                    g.State.PlayerNation.Territory.Add(new Point(x, y));
            g.Press("保存");
            Assert.Equal("游戏已保存", g.Shown.Single());
            Assert.True(new FileInfo("save.json").Length > 2097152);
            using (var loaded = new Game(folder: g.Folder))
            {
                loaded.Start();
                loaded.Press("加载");
                Assert.Equal("游戏已加载", loaded.Shown.Single());
                Assert.Equal(1, loaded.State.Tools[ToolType.StoneAxe]);
                Assert.Equal(9, loaded[ResourceType.Wood]);
                Assert.Equal(g.State.PlayerNation.Territory.Count, loaded.State.PlayerNation.Territory.Count);
                Assert.Equal(g.State.AllNations[0].Territory.Count, loaded.State.AllNations[0].Territory.Count);
                double saved = loaded.State.CurrentTimePoints;
                loaded.Advance(4);
                Assert.InRange(loaded.State.CurrentTimePoints, saved + 4, saved + 4.1);
                Assert.Equal(ToolType.StoneAxe, loaded.State.Operations.Single().ToolUsed);
                Assert.Equal(13, loaded[ResourceType.Wood]);
            }
        }
    }

    [Fact]
    public void WeakRuler_LosesPrestigeOncePer120Points()
    {
        using (var g = new Game())
        {
            g.Start();
            g.State.Prestige = 40;
            g.Advance(1);
            Assert.Equal(new[] { 30, 45 }, new[] { g.State.Prestige, g.State.MilitaryMorale });
            g.Advance(125);
            for (int i = 0; i < 5; i++) g.Advance(0.1);
            Assert.Equal(new[] { 28, 45 }, new[] { g.State.Prestige, g.State.MilitaryMorale });
            g.Advance(120);
            Assert.Equal(new[] { 26, 44 }, new[] { g.State.Prestige, g.State.MilitaryMorale });
        }
    }
}
