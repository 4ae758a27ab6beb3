using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CivilizationGame;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The real MainForm in a temporary working folder. A timer on the test's thread answers the
/// form's modal dialogs (MessageBox, InputBox) from a queue and records what they said.
/// </summary>
sealed class Game : IDisposable
{
    public static readonly Color Land = Color.Green, Sea = Color.FromArgb(5, 65, 150);
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static Game current;

    public readonly MainForm Form;
    public readonly string Folder;
    public readonly List<string> Shown = new List<string>();
    readonly Queue<string> answers = new Queue<string>();
    readonly Timer answerer = new Timer { Interval = 20 };
    readonly string home = Environment.CurrentDirectory;

    /// <summary>
    /// Writes a 108×90 map.png (land above row 60, sea below) with extra drawing, unless a
    /// folder is shared with an earlier game or no map is wanted.
    /// </summary>
    public Game(Action<Graphics> draw = null, string folder = null, bool writeMap = true)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "civ" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.CurrentDirectory = Folder;
        if (folder == null && writeMap)
            using (var map = new Bitmap(108, 90))
            using (var g = Graphics.FromImage(map))
            {
                g.Clear(Land);
                g.FillRectangle(new SolidBrush(Sea), 0, 60, 108, 30);
                draw?.Invoke(g);
                map.Save("map.png", ImageFormat.Png);
            }
        current = this;
        answerer.Tick += AnswerDialogs;
        answerer.Start();
        Form = new MainForm();
        Form.Show();
        State.LastEventDay = int.MaxValue; // no random event unless a test asks for one
    }

    public GameState State => (GameState)Field("gameState");
    public object Field(string name) => typeof(MainForm).GetField(name, Any).GetValue(Form);
    public object Call(string name, params object[] args) => typeof(MainForm).GetMethod(name, Any).Invoke(Form, args);
    public Button Button(string text) => Form.Controls.OfType<Button>().Single(b => b.Text == text);
    public string Log => ((TextBox)Field("txtEventLog")).Text;

    public int this[ResourceType type]
    {
        get => State.Resources[type];
        set { var r = State.Resources; r[type] = value; State.Resources = r; }
    }

    /// <summary>Presses a button; each reply answers one question the press asks.</summary>
    public void Press(string text, params string[] replies)
    {
        Shown.Clear();
        foreach (var r in replies) answers.Enqueue(r);
        Button(text).PerformClick();
        Assert.Empty(answers);
    }

    void AnswerDialogs(object sender, EventArgs e)
    {
        if (current != this) return;
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && f.DialogResult == DialogResult.None).ToArray())
        {
            var input = f.Controls.OfType<TextBox>().FirstOrDefault();
            Shown.Add((string)f.GetType().GetField("msgbox_text", Any)?.GetValue(f) ?? f.Controls.OfType<Label>().First().Text);
            if (input != null) input.Text = answers.Count > 0 ? answers.Dequeue() : "";
            f.DialogResult = input != null || f.Controls.Count == 1 ? DialogResult.OK
                : answers.Count > 0 ? (DialogResult)Enum.Parse(typeof(DialogResult), answers.Dequeue()) : DialogResult.Cancel;
        }
    }

    /// <summary>Moves the game clock on by setting the real start back, then lets the form's own tick run.</summary>
    public void Advance(double points)
    {
        State.RealStartTime = State.RealStartTime.AddDays(-points / 32);
        Call("UpdateGameTime", null, EventArgs.Empty);
    }

    /// <summary>Raises the map's mouse events at image pixels, as a user's drag or click does.</summary>
    public void Mouse(string handler, params Point[] pixels)
    {
        var box = (PictureBox)Field("mapPictureBox");
        var r = box.ClientRectangle;
        var size = box.Image.Size;
        float scale = Math.Max((float)size.Width / r.Width, (float)size.Height / r.Height);
        var on = typeof(Control).GetMethod(handler, Any);
        foreach (var p in pixels)
            on.Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1,
                (r.Width - (int)(size.Width / scale)) / 2 + (int)((p.X + 0.5f) / scale),
                (r.Height - (int)(size.Height / scale)) / 2 + (int)((p.Y + 0.5f) / scale), 0) });
    }

    public void Drag(params Point[] loop)
    {
        Mouse("OnMouseDown", loop[0]);
        Mouse("OnMouseMove", loop);
        Mouse("OnMouseUp", loop.Last());
    }

    /// <summary>新建国家 甲, draws its land (rows 15–30, latitude 60°–29°), 设为玩家国, more nations, 开始游戏.</summary>
    public void Start(params string[] others)
    {
        Press("新建国家", "甲");
        Drag(new Point(10, 15), new Point(40, 15), new Point(40, 30), new Point(10, 30));
        Press("设为玩家国");
        foreach (var n in others) Press("新建国家", n);
        Press("开始游戏");
    }

    public void Dispose()
    {
        ((Timer)Field("gameTimer")).Stop();
        answerer.Stop();
        if (current == this) current = null;
        Form.Dispose();
        Environment.CurrentDirectory = home;
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
