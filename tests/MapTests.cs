/*
 * Tests the setup screen shown before play: loading or generating the map image, splitting it into
 * regions, creating nations, claiming land by drawing a loop or clicking a region, and starting
 * the game once a player nation is set. Mouse events are sent to the picture box by handler name,
 * and the tests read private fields such as regionMap, regionPixels and initNations to check what
 * each input changed. In the test map the rows from 60 down are sea.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

public class MapTests
{
    /// <summary>
    /// Status text shown when the map has no closed boundary, so land is claimed by dragging.
    /// </summary>
    const string DrawMode = "初始化: 未检测到闭合边界，请按住鼠标左键拖动圈地";

    [Fact]
    public void Start_LoadsMapPng_AndNamesTheDrawingMode()
    {
        using (var g = new Game())
        {
            Assert.True(g.Form.Visible);
            Assert.Equal(new Size(108, 90), ((PictureBox)g.Field("mapPictureBox")).Image.Size);
            Assert.Equal(DrawMode, ((Label)g.Field("lblInitStatus")).Text);
        }
    }

    [Fact]
    public void FirstStart_GeneratesAndSavesAMap_WhoseSeaIsSea()
    {
        // With no map file written beforehand, one is generated and saved as map.png.
        using (var g = new Game(writeMap: false))
        {
            Assert.True(File.Exists("map.png"));
            Assert.Equal(DrawMode, ((Label)g.Field("lblInitStatus")).Text);
            var map = (Bitmap)g.Field("originalMap");
            var regions = (int[,])g.Field("regionMap");
            // The first non-green pixel on the middle row is taken as sea, and sea pixels carry
            // region -1 in regionMap.
            var sea = Enumerable.Range(0, map.Width).Select(x => new Point(x, map.Height / 2))
                .First(p => map.GetPixel(p.X, p.Y).ToArgb() != Color.Green.ToArgb());
            Assert.Equal(-1, regions[sea.X, sea.Y]);
            Assert.NotEmpty(((List<Point>[])g.Field("regionPixels"))[0]);
        }
    }

    [Fact]
    public void NewNation_JoinsComboAndList_ButNotWithAnEmptyName()
    {
        using (var g = new Game())
        {
            // An empty name adds no nation.
            g.Press("新建国家", "");
            var combo = (ComboBox)g.Field("cmbNations");
            Assert.Empty(combo.Items);
            g.Press("新建国家", "甲");
            Assert.Equal(new object[] { "甲" }, combo.Items.Cast<object>());
            Assert.Equal("甲 AI 领土:0", ((ListBox)g.Field("lbNations")).Items[0]);
            // New nations get a fully opaque colour, alpha 255.
            Assert.Equal(255, ((List<Nation>)g.Field("initNations")).Single().Color.A);
        }
    }

    [Fact]
    public void DrawnLoop_ClaimsItsLandButNoSea_AndRecoloursTheMap()
    {
        using (var g = new Game())
        {
            // Dragging before any nation is selected is refused.
            g.Drag(new Point(10, 40), new Point(60, 40), new Point(60, 80), new Point(10, 80));
            Assert.Equal("请先选择一个国家", g.Shown.Single());
            g.Press("新建国家", "甲");
            g.Mouse("OnMouseDown", new Point(10, 40));
            g.Mouse("OnMouseMove", new Point(60, 40));
            var stroke = ((PictureBox)g.Field("mapPictureBox")).Image;
            g.Drag(new Point(10, 40), new Point(60, 40), new Point(60, 80), new Point(10, 80));
            // Once the drag completes, the image taken from the earlier unfinished stroke has been
            // disposed, so reading its Width throws ArgumentException.
            Assert.Throws<System.ArgumentException>(() => stroke.Width);
            var nation = ((List<Nation>)g.Field("initNations")).Single();
            // The loop spans x 10 to 60, 51 columns, but only rows 40 to 59, 20 rows, are land,
            // giving 1020 points.
            Assert.Equal(51 * 20, nation.Territory.Count);
            Assert.All(nation.Territory, p => Assert.True(p.Y < 60));
            var shown = (Bitmap)((PictureBox)g.Field("mapPictureBox")).Image;
            Assert.Equal(nation.Color.ToArgb(), shown.GetPixel(30, 50).ToArgb());
            // Inside the loop, land takes the nation's colour while sea keeps the sea colour.
            Assert.Equal(Game.Sea.ToArgb(), shown.GetPixel(30, 70).ToArgb());
        }
    }

    [Fact]
    public void ClickedRegion_JoinsTheNation_BoundaryPixelsAreShared_SeaIsRefused()
    {
        // The black line from (50, 0) to (50, 59) closes a boundary that splits the land into two
        // regions.
        using (var g = new Game(m => m.DrawLine(Pens.Black, 50, 0, 50, 59)))
        {
            Assert.Equal("初始化: 检测到边界，请点击区域分配国家", ((Label)g.Field("lblInitStatus")).Text);
            g.Press("新建国家", "甲");
            g.Shown.Clear();
            g.Mouse("OnMouseClick", new Point(20, 20));
            var nation = ((List<Nation>)g.Field("initNations")).Single();
            // 50 columns of 60 rows, and half of the 60 boundary pixels between the two regions
            Assert.Equal(50 * 60 + 30, nation.Territory.Count);
            g.Mouse("OnMouseClick", new Point(20, 70));
            Assert.Equal("点击了海洋，不能分配", g.Shown.Single());
            // A click on sea changes nothing, leaving the count at 50 × 60 + 30 = 3030.
            Assert.Equal(3030, nation.Territory.Count);
        }
    }

    [Fact]
    public void StartGame_NeedsAPlayerNation_ThenEnablesTheActions()
    {
        using (var g = new Game())
        {
            g.Press("新建国家", "甲");
            g.Press("开始游戏");
            Assert.Equal("请先设置一个玩家国", g.Shown.Single());
            // Action buttons stay disabled until the game is started.
            Assert.False(g.Button("采木头").Enabled);
            g.Press("设为玩家国");
            Assert.Equal("玩家国: 甲", ((Label)g.Field("lblInitStatus")).Text);
            g.Press("开始游戏");
            Assert.True(g.Button("采木头").Enabled);
            Assert.True(g.Button("铸币模具").Enabled);
            Assert.Equal("甲", g.State.PlayerNation.Name);
        }
    }
}
