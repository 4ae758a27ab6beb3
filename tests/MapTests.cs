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
}
