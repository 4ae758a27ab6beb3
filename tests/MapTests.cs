using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

public class MapTests
{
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
        using (var g = new Game(writeMap: false))
        {
            Assert.True(File.Exists("map.png"));
            Assert.Equal(DrawMode, ((Label)g.Field("lblInitStatus")).Text);
            var map = (Bitmap)g.Field("originalMap");
            var regions = (int[,])g.Field("regionMap");
            var sea = Enumerable.Range(0, map.Width).Select(x => new Point(x, map.Height / 2))
                .First(p => map.GetPixel(p.X, p.Y).ToArgb() != Color.Green.ToArgb());
            Assert.Equal(-1, regions[sea.X, sea.Y]);
        }
    }
}
