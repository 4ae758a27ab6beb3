using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

public class ClockTests
{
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
