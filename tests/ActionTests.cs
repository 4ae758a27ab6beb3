using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

public class ActionTests
{
    [Fact]
    public void MercuryOre_IsCollected_ThenSmeltedToMercury()
    {
        using (var g = new Game())
        {
            g.Start();
            g.State.Buildings.Add(BuildingType.Kiln);
            g[ResourceType.Coal] = 1;
            g.Press("采汞矿", "0", "Yes", "Yes");
            g.Advance(28);
            Assert.Equal(20, g[ResourceType.MercuryOre]);
            g.Press("炼汞", "8", "0", "Yes", "Yes");
            g.Advance(16);
            Assert.Equal(8, g[ResourceType.Mercury]);
            Assert.Equal(12, g[ResourceType.MercuryOre]);
        }
    }

    [Fact]
    public void EveryButton_IsTheControlHitAtItsCentre()
    {
        using (var g = new Game())
        {
            foreach (var b in g.Form.Controls.OfType<Button>())
                Assert.Same(b, g.Form.GetChildAtPoint(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2)));
        }
    }

    [Fact]
    public void Plant_HarvestsWhatTheKeepSeedDialogPromises()
    {
        using (var g = new Game())
        {
            g.Start();
            g.Press("种春小麦", "No", "0", "Yes", "Yes");
            g.Press("种白菜", "Yes", "0", "Yes", "Yes");
            Assert.Equal(4, g[ResourceType.SeedWheatSpring]);
            g.Advance(320);
            Assert.Equal(5, g[ResourceType.Cabbage]);
            Assert.Equal(51, g.State.Morale);
            g.Advance(80);
            Assert.Equal(10, g[ResourceType.Wheat]);
        }
    }

    [Fact]
    public void CoinMold_ThenCastCoin_Puts5CoinsAUnitInTheCounter()
    {
        using (var g = new Game())
        {
            g.Start();
            g.Press("铸币");
            Assert.Equal("需要先铸造铸币模具", g.Shown.Single());
            g[ResourceType.Iron] = 1;
            g[ResourceType.Copper] = 2;
            g.Press("铸币模具", "0", "Yes", "Yes");
            g.Advance(2);
            g.Press("铸币", "Yes", "2");
            Assert.Equal(0, g[ResourceType.Copper]);
            g.Advance(1);
            Assert.Equal(10, g.State.CoinCopperAmount);
        }
    }
}
