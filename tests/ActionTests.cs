/*
 * Exercises the game's actions through the test helper: each test starts a Game, presses buttons
 * by caption with the answers to their prompts in order, moves the clock with Advance, then checks
 * resources, state fields, shown messages and the log. The prompts that follow a caption are
 * usually the amount or wage, then the confirmation; "abc" or "0" as an amount checks refusals.
 * Costs are taken at the press, while produce, tools, buildings and wage payments appear only as
 * the clock passes an operation's end. Each Game is disposed at the end of its using block.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

public class ActionTests
{
    [Fact]
    public void Collect_YieldsASegmentEvery4Points_UntilItsEnd()
    {
        // Wood starts at 10, and collecting adds 4 after every 4 points: nothing at 3.9, 14 at
        // 4.1, and 30 by 20.1, when the 20-point operation is gone.
        using (var g = new Game())
        {
            g.Start();
            // A non-numeric answer starts no operation.
            g.Press("采木头", "abc");
            Assert.Empty(g.State.Operations);
            g.Press("采木头", "0", "Yes");
            g.Advance(3.9);
            Assert.Equal(10, g[ResourceType.Wood]);
            g.Advance(0.2);
            Assert.Equal(14, g[ResourceType.Wood]);
            g.Advance(16);
            Assert.Equal(30, g[ResourceType.Wood]);
            Assert.Empty(g.State.Operations);
        }
    }

    /// <summary>
    /// Only tools with a count above zero take part, so the Saw set to 0 is skipped, and the
    /// strongest tool of each kind is used.
    /// </summary>
    [Fact]
    public void Tools_TheStrongestOfItsKindShortensCollecting()
    {
        using (var g = new Game())
        {
            g.Start();
            g.State.Tools[ToolType.StoneAxe] = 1;
            g.State.Tools[ToolType.Saw] = 0;
            g.State.Tools[ToolType.StonePickaxe] = 1;
            g.State.Tools[ToolType.IronPickaxe] = 1;
            // With those tools, wood takes 16 points using the StoneAxe and stone takes 12 using
            // the IronPickaxe.
            g.Press("采木头", "0", "Yes");
            g.Press("采石头", "0", "Yes");
            Assert.Equal(new[] { ToolType.StoneAxe, ToolType.IronPickaxe }, g.State.Operations.Select(o => o.ToolUsed).ToArray());
            Assert.Equal(new[] { 16.0, 12.0 }, g.State.Operations.Select(o => o.Duration));
        }
    }

    [Fact]
    public void MercuryOre_IsCollected_ThenSmeltedToMercury()
    {
        using (var g = new Game())
        {
            g.Start();
            // The Kiln building and one coal are given up front so that the smelting step can
            // start.
            g.State.Buildings.Add(BuildingType.Kiln);
            g[ResourceType.Coal] = 1;
            g.Press("采汞矿", "0", "Yes");
            // 28 points of collecting yield 20 ore.
            g.Advance(28);
            Assert.Equal(20, g[ResourceType.MercuryOre]);
            // Smelting 8 ore uses the one coal: 20 - 8 leaves 12 ore and 0 coal, and 8 mercury
            // after 16 points.
            g.Press("炼汞", "8", "0", "Yes");
            g.Advance(16);
            Assert.Equal(8, g[ResourceType.Mercury]);
            Assert.Equal(new[] { 12, 0 }, new[] { g[ResourceType.MercuryOre], g[ResourceType.Coal] });
        }
    }

    [Fact]
    public void WildCrop_Gathers32PointsOfWheat()
    {
        using (var g = new Game())
        {
            g.Start();
            g.Press("采野春小麦", "0", "Yes");
            g.Advance(32);
            Assert.Equal(32, g[ResourceType.Wheat]);
            Assert.Empty(g.State.Operations);
        }
    }

    [Fact]
    public void Build_ChecksAndTakesCosts_AddsToolAndHouseAtTheEnd()
    {
        using (var g = new Game())
        {
            g.Start();
            // With no clay the Kiln is refused with a message naming the missing amount.
            g.Press("窑");
            Assert.Equal("资源不足：需要 Clay 5", g.Shown.Single());
            g.Press("石斧", "0", "Yes");
            // The two builds take their costs together at once: wood falls from 10 to 5 and stone
            // to 9, before either is finished.
            g.Press("木屋", "0", "Yes");
            Assert.Equal(5, g[ResourceType.Wood]);
            Assert.Equal(9, g[ResourceType.Stone]);
            // After 4 points the axe is both counted in Tools and listed in Buildings, and the
            // house raises MaxPopulation to 125.
            g.Advance(4);
            Assert.Equal(1, g.State.Tools[ToolType.StoneAxe]);
            Assert.Equal(new[] { BuildingType.StoneAxe, BuildingType.WoodenHouse }, g.State.Buildings.ToArray());
            Assert.Equal(125, g.State.MaxPopulation);
        }
    }

    [Fact]
    public void DoughAndBread_FromASave_BreadNeedsAFreeKiln()
    {
        using (var g = new Game())
        {
            g.Start();
            // The save is written as JSON with JavaScriptSerializer to save.json, which the load
            // button then reads; LastEventDay is set to int.MaxValue and the state holds a Kiln
            // with 3 flour and 2 coal.
            var saved = new GameState { LastEventDay = int.MaxValue };
            saved.Buildings.Add(BuildingType.Kiln);
            var r = saved.Resources;
            r[ResourceType.Flour] = 3;
            r[ResourceType.Coal] = 2;
            // The edited dictionary is assigned back to the property before serialising.
            saved.Resources = r;
            System.IO.File.WriteAllText("save.json", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(saved));
            g.Press("加载");
            g.Press("发酵面糊", "0", "Yes");
            g.Advance(32);
            Assert.Equal(10, g[ResourceType.FermentedDough]);
            // The first bread occupies the only kiln, so a second press is refused while it runs.
            g.Press("面包", "0", "Yes");
            g.Press("面包");
            Assert.Equal("所有窑都在使用中，请等待", g.Shown.Single());
            g.Advance(5);
            Assert.Equal(1, g[ResourceType.Bread]);
            // After one dough batch and one bread, flour is at 1, dough at 9 of the 10 made, and
            // coal at 1.
            Assert.Equal(new[] { 1, 9, 1 }, new[] { ResourceType.Flour, ResourceType.FermentedDough, ResourceType.Coal }.Select(t => g[t]));
        }
    }

    [Fact]
    public void EveryButton_IsTheControlHitAtItsCentre()
    {
        using (var g = new Game())
        {
            // Every button on the form must be the topmost child at its own centre point, so no
            // control hides a button.
            foreach (var b in g.Form.Controls.OfType<Button>())
                Assert.Same(b, g.Form.GetChildAtPoint(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2)));
        }
    }

    /// <summary>
    /// The coal needed is one per started 8 ore: 9 ore needs 2, while 1 coal is refused.
    /// </summary>
    [Fact]
    public void Smelt_NeedsACoalPerStarted8Ore_AndAFurnace()
    {
        using (var g = new Game())
        {
            g.Start();
            g[ResourceType.IronOre] = 9;
            g[ResourceType.Coal] = 1;
            // An amount of 0 lies outside the accepted range of 1 to 100.
            g.Press("炼铁", "0");
            Assert.Equal("数量必须为1-100", g.Shown.Last());
            g.Press("炼铁", "9");
            Assert.Equal("没有足够的煤炭，需要 2", g.Shown.Last());
            g[ResourceType.Coal] = 2;
            // With enough coal the missing furnace is the last refusal, and no operation has been
            // queued by any of the three presses.
            g.Press("炼铁", "9");
            Assert.Equal("需要熔炉或高炉", g.Shown.Last());
            Assert.Empty(g.State.Operations);
        }
    }

    [Fact]
    public void Plant_HarvestsWhatTheKeepSeedDialogPromises()
    {
        using (var g = new Game())
        {
            g.Start();
            // The first answer is the keep-seed choice, "No" for wheat and "Yes" for cabbage,
            // followed by the wage and confirmation.
            g.Press("种春小麦", "No", "0", "Yes");
            g.Press("种白菜", "Yes", "0", "Yes");
            Assert.Equal(4, g[ResourceType.SeedWheatSpring]);
            // Cabbage is harvested by 320 points and raises morale to 51; wheat needs 80 points
            // more and yields 10.
            g.Advance(320);
            Assert.Equal(5, g[ResourceType.Cabbage]);
            Assert.Equal(51, g.State.Morale);
            g.Advance(80);
            Assert.Equal(10, g[ResourceType.Wheat]);
        }
    }

    [Fact]
    public void Plant_IsRefusedForSeasonSeedTerritoryAndLatitude()
    {
        using (var g = new Game())
        {
            g.Start();
            // The game starts in spring, so winter wheat is refused by season.
            g.Press("种冬小麦");
            Assert.Equal("冬小麦 只能在 Autumn 季种植", g.Shown.Single());
            g[ResourceType.SeedLinen] = 0;
            g.Press("种亚麻");
            Assert.Equal("没有种子", g.Shown.Single());
        }
        // A nation made on the map screen starts with no territory, so planting is refused until a
        // point is added, and the point (5, 8) is then refused by latitude.
        using (var g = new Game())
        {
            g.Press("新建国家", "甲");
            g.Press("设为玩家国");
            g.Press("开始游戏");
            g.Press("种春小麦");
            Assert.Equal("没有领土，无法种植", g.Shown.Single());
            g.State.PlayerNation.Territory.Add(new Point(5, 8));
            g.Press("种春小麦");
            Assert.Equal("该纬度不能种植此作物", g.Shown.Single());
            Assert.Empty(g.State.Operations);
        }
    }

    [Fact]
    public void Hunt_BringsAnAnimalAndItsMeatAndLeather()
    {
        using (var g = new Game())
        {
            g.Start();
            // One hunt over 20 points gives one cow, 20 beef and 5 leather.
            g.Press("猎野牛", "0", "Yes");
            g.Advance(20);
            Assert.Equal(1, g.State.Cows);
            Assert.Equal(new[] { 20, 5 }, new[] { g[ResourceType.Beef], g[ResourceType.Leather] });
        }
    }

    [Fact]
    public void MoraleActions_RaiseMoraleCappedAt100()
    {
        using (var g = new Game())
        {
            g.Start();
            // Starting at 98, the morale gain is clipped at 100, while the drill raises
            // MilitaryMorale to 55.
            g.State.Morale = 98;
            g.Press("娱乐", "0", "Yes");
            g.Press("演练", "0", "Yes");
            g.Advance(4);
            Assert.Equal(100, g.State.Morale);
            Assert.Equal(55, g.State.MilitaryMorale);
        }
    }

    [Fact]
    public void CoinMold_ThenCastCoin_Puts5CoinsAUnitInTheCounter()
    {
        using (var g = new Game())
        {
            g.Start();
            // Casting is refused until the coin mold has been made, which costs the iron and
            // copper set here.
            g.Press("铸币");
            Assert.Equal("需要先铸造铸币模具", g.Shown.Single());
            g[ResourceType.Iron] = 1;
            g[ResourceType.Copper] = 2;
            g.Press("铸币模具", "0", "Yes");
            g.Advance(2);
            // The prompt answers are "Yes" and 2 units; both copper are taken at the press, and
            // one point later the counter holds 2 × 5 = 10 coins.
            g.Press("铸币", "Yes", "2");
            Assert.Equal(0, g[ResourceType.Copper]);
            g.Advance(1);
            Assert.Equal(10, g.State.CoinCopperAmount);
        }
    }

    [Fact]
    public void Wage_IsAffordableOnlyWithCastsThatFinishBeforeItsEnd()
    {
        using (var g = new Game())
        {
            g.Start();
            // The pending cast of 1 copper counts as 5 future coins, so a wage of 6 is refused and
            // a wage of 5 is accepted.
            g.State.HasCoinMold = true;
            g[ResourceType.Copper] = 1;
            g.Press("铸币", "Yes", "1");
            g.Press("采木头", "6", "Yes");
            Assert.Equal("工资超出支付能力（考虑未来收支）", g.Shown.Last());
            g.Press("采木头", "5", "Yes");
            // Only the accepted wage reaches the currency choice, which shows exactly one message
            // starting "选择工资货币".
            Assert.Single(g.Shown, s => s.StartsWith("选择工资货币"));
            // By the end of the 20-point collection the cast has finished and its 5 coins pay the
            // wage, leaving 0 and morale at 51.
            g.Advance(20);
            Assert.Equal(0, g.State.CoinCopperAmount);
            Assert.Equal(51, g.State.Morale);
        }
    }

    [Fact]
    public void Wage_UnpaidAtTheEnd_CancelsTheBuild_RefundsItAndPenalises()
    {
        using (var g = new Game())
        {
            g.Start();
            // Two wages of 3 each are accepted against only 3 coins.
            g.State.CoinCopperAmount = 3;
            g.Press("木屋", "3", "Yes");
            g.Press("石斧", "3", "Yes");
            // At the end, one payment fails and that build is cancelled: its wood is refunded to
            // 9, MaxPopulation stays at 100, only the StoneAxe is built, and morale ends at 1.
            g.Advance(1);
            g.Advance(3);
            Assert.Contains("工资支付失败，CoinCopper不足，操作取消，民心-50，威望-50", g.Log);
            Assert.Equal(1, g.State.Morale);
            Assert.Equal(9, g[ResourceType.Wood]);
            Assert.Equal(100, g.State.MaxPopulation);
            Assert.Equal(new[] { BuildingType.StoneAxe }, g.State.Buildings.ToArray());
        }
    }

    [Fact]
    public void DeclareWar_SettlesThePromisedPay720PointsLater()
    {
        using (var g = new Game())
        {
            g.Start("乙");
            g.State.CoinCopperAmount = 10;
            // The answers after the enemy name are 10 and 1; the 10 coins are untouched at 719
            // points and paid by 721.
            g.Press("宣战", "乙", "10", "1");
            Assert.Equal("乙", g.State.CurrentEnemy);
            g.Advance(719);
            Assert.Equal(10, g.State.CoinCopperAmount);
            g.Advance(2);
            Assert.Equal(0, g.State.CoinCopperAmount);
            Assert.Contains("军饷支付成功，军心+5，威望+2", g.Log);
        }
    }

    [Fact]
    public void DeclareWar_OnAnUnknownNationIsRefused_UnpaidWarIsPenalised()
    {
        using (var g = new Game())
        {
            g.Start("乙");
            // A name that matches no nation is refused before any war starts.
            g.Press("宣战", "丙");
            Assert.Equal("国家不存在", g.Shown.Last());
            g.Press("宣战", "乙", "10", "1");
            // With no coins the pay fails at the end and MilitaryMorale drops to 0.
            g.Advance(721);
            Assert.Contains("军饷支付失败，军心-50，威望-50", g.Log);
            Assert.Equal(0, g.State.MilitaryMorale);
        }
    }

    [Fact]
    public void PrepareWar_IsLoggedAtItsEnd()
    {
        using (var g = new Game())
        {
            g.Start();
            g.Press("备战", "0", "Yes");
            // The log entry appears only after the 28-point operation ends, between 27.9 and 28.1.
            g.Advance(27.9);
            Assert.DoesNotContain("备战完成", g.Log);
            g.Advance(0.2);
            Assert.Contains("备战完成，可以宣战了", g.Log);
        }
    }

    [Fact]
    public void Attack_NeedsAWar_EachAdds15_100EndsIt()
    {
        using (var g = new Game())
        {
            g.Start("乙");
            g.Press("进攻");
            Assert.Equal("没有宣战", g.Shown.Single());
            // While a war is on, preparing for another one is refused.
            g.Press("宣战", "乙", "10", "0");
            g.Press("备战");
            Assert.Equal("已经在战争中，无法同时备战另一场", g.Shown.Single());
            g.Press("进攻", "0", "Yes");
            // The third attack is refused because the round allows 2 actions.
            g.Press("进攻", "0", "Yes");
            g.Press("进攻");
            Assert.Equal("本轮行动次数已达上限 (2)", g.Shown.Single());
            g.Advance(40);
            // Each finished attack adds 15, so two give 30; from 85 one more reaches 100 and the
            // enemy surrenders, clearing CurrentEnemy.
            Assert.Equal(30, g.State.SurrenderProgress);
            g.State.SurrenderProgress = 85;
            g.Press("进攻", "0", "Yes");
            g.Advance(40);
            Assert.Null(g.State.CurrentEnemy);
            Assert.Contains("战争胜利，敌方投降", g.Log);
        }
    }

    [Fact]
    public void Policy_IsSetAndItsBonusAppliedOnce()
    {
        using (var g = new Game())
        {
            g.Start();
            ((ComboBox)g.Field("cmbPolicy")).SelectedItem = "军功爵制";
            g.Press("实施");
            Assert.Equal("政策已改为: 军功爵制", g.Shown.Single());
            // Implementing the same policy again shows nothing and does not add its MilitaryMorale
            // bonus a second time.
            g.Press("实施");
            Assert.Empty(g.Shown);
            Assert.Equal("军功爵制", g.State.Policy);
            Assert.Equal(55, g.State.MilitaryMorale);
        }
    }
}
