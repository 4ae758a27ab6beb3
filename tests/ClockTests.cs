/*
 * Tests the game clock and the rules it drives: saving and reloading a running game, the date and
 * season display, per-round action limits, and penalties checked on timers. Tests set state fields
 * such as action start times or last check times directly so that a tiny Advance lands just past a
 * due check, then read Morale, Prestige and the log. A reload is done in a second Game sharing the
 * first one's folder, so both use the same save.json.
 */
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
            g.Press("加载");
            // Loading before any save is refused with a message.
            Assert.Equal("无存档", g.Shown.Single());
            g.Press("石斧", "0", "Yes");
            g.Advance(10);
            g.Press("采木头", "0", "Yes");
            // 200 × 200 = 40000 territory points push the save file past 2097152 bytes (2 MiB).
            for (int x = 0; x < 200; x++)
                for (int y = 0; y < 200; y++)
                    g.State.PlayerNation.Territory.Add(new Point(x, y));
            g.Press("保存");
            Assert.Equal("游戏已保存", g.Shown.Single());
            Assert.True(new FileInfo("save.json").Length > 2097152);
            // The second Game shares the first one's folder, so it reads the save just written.
            using (var loaded = new Game(folder: g.Folder))
            {
                loaded.Start();
                loaded.Press("加载");
                Assert.Equal("游戏已加载", loaded.Shown.Single());
                Assert.Equal(1, loaded.State.Tools[ToolType.StoneAxe]);
                // Wood is 9, the 10 at the start less the axe's cost, and the collection saved
                // mid-way resumes with the axe.
                Assert.Equal(9, loaded[ResourceType.Wood]);
                Assert.Equal(g.State.PlayerNation.Territory.Count, loaded.State.PlayerNation.Territory.Count);
                Assert.Equal(g.State.AllNations[0].Territory.Count, loaded.State.AllNations[0].Territory.Count);
                double saved = loaded.State.CurrentTimePoints;
                loaded.Advance(4);
                // After loading, the clock goes on from the saved time, and 4 points both advance
                // it by about 4 and deliver one 4-wood segment.
                Assert.InRange(loaded.State.CurrentTimePoints, saved + 4, saved + 4.1);
                Assert.Equal(ToolType.StoneAxe, loaded.State.Operations.Single().ToolUsed);
                Assert.Equal(13, loaded[ResourceType.Wood]);
            }
        }
    }

    [Fact]
    public void Clock_ShowsTheDate_AndChangesTheSeasonEvery360Points()
    {
        using (var g = new Game())
        {
            g.Start();
            // The shown dates fit 4 points to a day and 30 days to a month: 359 points is day
            // 89.75, so month 3, day 30 at 18Z, and 361 is day 90.25, month 4, day 1 at 06Z.
            g.Advance(359);
            Assert.Equal("游戏时间: 1年3月30日 18Z", ((Label)g.Field("lblTime")).Text);
            Assert.Equal(Season.Spring, g.State.CurrentSeason);
            g.Advance(2);
            // 360 points, three such months, end spring, and the new season is both labelled and
            // logged.
            Assert.Equal("游戏时间: 1年4月1日 06Z", ((Label)g.Field("lblTime")).Text);
            Assert.Equal("季节: Summer", ((Label)g.Field("lblSeason")).Text);
            Assert.Contains("季节变为 Summer", g.Log);
        }
    }

    [Fact]
    public void Round_LimitsActions_ThenResetsAndRecountsThemFromPopulationAndCoins()
    {
        using (var g = new Game())
        {
            g.Start();
            g.Press("娱乐", "0", "Yes");
            g.Press("演练", "0", "Yes");
            g.Press("娱乐");
            Assert.Equal("本轮行动次数已达上限 (2)", g.Shown.Single());
            g.State.CoinSilverAmount = 1;
            g.State.Population = 700;
            // Within 32 points a new round starts, which clears the used count and recomputes the
            // cap from Population and coins: 11 for 700 people with one silver coin, 13 for 1100.
            g.Advance(32);
            Assert.Equal(0, g.State.ActionsUsedThisRound);
            Assert.Equal(11, g.State.MaxActionsPerRound);
            g.State.Population = 1100;
            g.Advance(32);
            Assert.Equal(13, g.State.MaxActionsPerRound);
        }
    }

    [Fact]
    public void OverBuildingAndMilitarism_ArePenalisedByTier()
    {
        using (var g = new Game())
        {
            g.Start();
            double now = g.State.CurrentTimePoints;
            // allowance 100 / 20 + 2 = 7 under 无为而治: 13 actions are 6 too many, 19 are 12
            g.State.ActionStartTimes = Enumerable.Repeat(now, 13).ToList();
            // Putting the last check 112 points back makes the next tiny Advance run the
            // construction check.
            g.State.LastConstructionCheckTime = now - 112;
            g.Advance(0.01);
            // 6 actions over the allowance take morale from 50 to 43; 12 over take it from 43 to
            // 20 and prestige from 100 to 91.
            Assert.Equal(new[] { 43, 50 }, new[] { g.State.Morale, g.State.Prestige });
            g.State.Prestige = 100;
            g.State.ActionStartTimes = Enumerable.Repeat(now, 19).ToList();
            g.State.LastConstructionCheckTime = now - 112;
            g.Advance(0.01);
            Assert.Equal(new[] { 20, 91 }, new[] { g.State.Morale, g.State.Prestige });
            // one war action is allowed under 无为而治, three are 2 too many
            g.State.WarStartTimes = Enumerable.Repeat(now, 3).ToList();
            // The militarism check is made due the same way, with 480 points back, and lowers
            // morale, MilitaryMorale and Prestige together.
            g.State.LastMilitarismCheckTime = now - 480;
            g.Advance(0.01);
            Assert.Equal(new[] { 10, 44, 87 }, new[] { g.State.Morale, g.State.MilitaryMorale, g.State.Prestige });
            Assert.Contains("穷兵黩武！", g.Log);
        }
    }

    [Fact]
    public void WeakRuler_LosesPrestigeOncePer120Points()
    {
        using (var g = new Game())
        {
            g.Start();
            g.State.Prestige = 40;
            // Prestige of 40 loses 10 at once and MilitaryMorale reads 45.
            g.Advance(1);
            Assert.Equal(new[] { 30, 45 }, new[] { g.State.Prestige, g.State.MilitaryMorale });
            g.Advance(125);
            // Several small steps after 125 points still cost prestige only once, 2 points, and a
            // further 120 points costs 2 more and one MilitaryMorale.
            for (int i = 0; i < 5; i++) g.Advance(0.1);
            Assert.Equal(new[] { 28, 45 }, new[] { g.State.Prestige, g.State.MilitaryMorale });
            g.Advance(120);
            Assert.Equal(new[] { 26, 44 }, new[] { g.State.Prestige, g.State.MilitaryMorale });
        }
    }

    [Fact]
    public void PowerfulMinisters_RiseUnderLowPower_AndRandomEventsAreLogged()
    {
        using (var g = new Game())
        {
            g.Start();
            g.State.Power = 20;
            // The loop gives the check at most 300 steps of 0.01 points to set PowerfulMinisters,
            // and stops as soon as it is set.
            for (int i = 0; i < 300 && !g.State.PowerfulMinisters; i++) g.Advance(0.01);
            Assert.Contains("权臣当道！权力被架空", g.Log);
            g.State.Power = 30;
            // Power back at 30 clears the flag on the next step.
            g.Advance(0.01);
            Assert.False(g.State.PowerfulMinisters);
            // The random event method is invoked by name through the helper's Call.
            g.Call("TriggerRandomEvent");
            Assert.Contains("随机事件: ", g.Log);
        }
    }
}
