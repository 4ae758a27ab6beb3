/*
 * Runs a real-time nation-building game in a single Windows Forms window. The constructor fills
 * static rule tables, builds the controls, loads or generates a map and starts a one-second timer.
 * Before play, land is claimed in one of two ways: by clicking regions flood-filled between dark
 * boundary pixels, or, when the map has no dark pixels, by dragging closed outlines. Each claim
 * adds pixels to the selected nation's territory. Starting the game hands the nations to the
 * shared GameState, enables the action buttons and detaches the map mouse handlers. Each Start*
 * handler checks limits and inputs, asks for a wage, deducts costs and queues a GameOperation.
 * Each timer tick turns elapsed real time into game time points, pays collection segments,
 * completes due operations and runs the periodic morale, prestige and event checks, all under
 * stateLock; the state can also be saved to and loaded from a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CivilizationGame
{
    /// <summary>
    /// The form holds both the controls and the game rules. Per-game data lives in gameState, while
    /// the rule tables below are static and are refilled each time a MainForm is constructed.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// With 32 points per real day and 4 per game day, eight game days pass per real day and
        /// one point lasts 45 real minutes. UpdateGameTime also uses this value as the length of an
        /// action round.
        /// </summary>
        private const int TimePointsPerRealDay = 32;   // 游戏时间点
        /// <summary>
        /// One point is a quarter of a game day; FormatDate shows the four quarters as 00Z, 06Z,
        /// 12Z and 18Z.
        /// </summary>
        private const int TimePointsPerGameDay = 4;
        /// <summary>
        /// Measured in game days, a season is 360 points, or 11.25 real days, and four seasons make
        /// the 360-day year that FormatDate counts.
        /// </summary>
        private const int SeasonLength = 90; // 每季度90游戏日

        /// <summary>
        /// With these usings the type resolves to System.Windows.Forms.Timer, so its Tick handler
        /// runs on the UI thread.
        /// </summary>
        private Timer gameTimer;
        private Label lblTime, lblPop, lblMorale, lblPolicy, lblActions, lblCoin, lblSeason;
        /// <summary>
        /// lbNations is refilled by both UpdateNationList and UpdateUI, and lbEvents keeps the
        /// newest 20 log messages at the top.
        /// </summary>
        private ListBox lbResources, lbOperations, lbBuildings, lbNations, lbEvents;
        private Button btnCollectWood, btnCollectStone, btnCollectClay, btnCollectCoal, btnCollectIronOre, btnCollectCopperOre, btnCollectMercuryOre;
        private Button btnCollectWildWheatSpring, btnCollectWildWheatWinter, btnCollectWildLinen;
        private Button btnBuildStoneAxe, btnBuildStonePick, btnBuildWoodenHouse, btnBuildStoneWoodHouse, btnBuildKiln;
        private Button btnBuildIronAxe, btnBuildIronPick, btnBuildBlastFurnace, btnBuildFermentedDough, btnBuildBread, btnBuildCoinMold;
        private Button btnSmeltIron, btnSmeltCopper, btnSmeltMercury;
        private Button btnPlantWheatSpring, btnPlantWheatWinter, btnPlantLinen, btnPlantCabbage;
        private Button btnHuntBoar, btnHuntBison;
        private Button btnMoraleEntertain, btnMoraleDrill;
        private Button btnChangePolicy, btnCastCoin, btnDeclareWar, btnPrepareWar, btnAttack;
        private ComboBox cmbPolicy;
        private Button btnSave, btnLoad;
        private PictureBox mapPictureBox;
        private TextBox txtEventLog;
        /// <summary>
        /// The nation chosen in cmbNations during setup; region clicks and drawn outlines add
        /// territory to it, and BtnSetPlayerNation_Click marks it as the player.
        /// </summary>
        private Nation currentInitNation;
        private Button btnNewNation, btnSetPlayerNation, btnStartGame;
        private ComboBox cmbNations;
        private Label lblInitStatus;

        // 地图分析相关
        private bool hasClosedBoundaries;
        private bool isDrawingMode; // 初始化模式中是否在手动圈地
        /// <summary>
        /// Set between a left-button MouseDown and MouseUp in drawing mode; MouseMove records
        /// points only while it is true.
        /// </summary>
        private bool isMouseDown;
        /// <summary>
        /// Image-space pixels of the outline being dragged, in drag order. Only sampled mouse
        /// positions are stored, so consecutive points can be far apart when the mouse moves fast.
        /// </summary>
        private List<Point> currentDrawPoints = new List<Point>();
        /// <summary>
        /// A transparent map-sized bitmap that holds the black stroke. It is drawn over a copy of
        /// originalMap for display and disposed when the drag ends.
        /// </summary>
        private Bitmap drawOverlay; // 叠加层，用于显示绘制路径

        // 区域分析结果（闭合边界模式）
        private int[,] regionMap;
        /// <summary>
        /// Indexed by region id. regionMap holds, for each pixel, -2 for unassigned, -1 for sea, or
        /// an index into this array.
        /// </summary>
        private List<Point>[] regionPixels;
        /// <summary>
        /// Number of entries in regionPixels: one in drawing mode, or the number of flood-filled
        /// regions in boundary mode.
        /// </summary>
        private int regionCount;

        // 地图尺寸
        private int mapWidth;
        /// <summary>
        /// Pixel size of the analysed map; every regionMap lookup and mouse-to-image check is
        /// bounded by mapWidth and mapHeight.
        /// </summary>
        private int mapHeight;
        /// <summary>
        /// Base map bitmap that the colored and outlined display images are copied from. Both
        /// display updaters skip disposing it when it is the image being replaced.
        /// </summary>
        private Bitmap originalMap;

        // 游戏状态
        private GameState gameState;
        /// <summary>
        /// Stays true until BtnStartGame_Click. The mouse handlers return early once it is false,
        /// and UpdateUI uses it to choose which nation list to show.
        /// </summary>
        private bool initializationMode = true;
        /// <summary>
        /// Nations created during setup. cmbNations items are appended in step with this list, so a
        /// combo index is also an index into it.
        /// </summary>
        private List<Nation> initNations = new List<Nation>();

        /// <summary>
        /// Monitor taken by the timer tick and by the action, policy, save and load handlers before
        /// they touch gameState.
        /// </summary>
        private readonly object stateLock = new object();

        #region 数据定义
        /// <summary>
        /// Maps a building type to the inputs StartBuild requires in full and deducts before
        /// queuing. Keys in the inner maps can be made items such as WoodenBoat or Motor, which are
        /// counted as resources.
        /// </summary>
        private static Dictionary<BuildingType, Dictionary<ResourceType, int>> BuildCosts;
        /// <summary>
        /// Build time in game time points (4 per game day); StartBuild uses 1 point for any
        /// building without an entry.
        /// </summary>
        private static Dictionary<BuildingType, int> BuildDurations;
        /// <summary>
        /// Side effects that run once when a build completes, after the building has been added to
        /// gameState.Buildings.
        /// </summary>
        private static Dictionary<BuildingType, Action<GameState>> BuildEffects;
        /// <summary>
        /// Base collection time in points before tool reduction; StartCollect uses 20 for resources
        /// without an entry.
        /// </summary>
        private static Dictionary<ResourceType, int> BaseCollectTime;
        /// <summary>
        /// Points subtracted from the base collection time for the best tool owned. ToolType.None
        /// has no entry, so having no tool gives no reduction.
        /// </summary>
        private static Dictionary<ToolType, int> ToolTimeReduction;
        /// <summary>
        /// Output per 4-point segment of a collection, indexed by segment number; segments past the
        /// end of a list add nothing.
        /// </summary>
        private static Dictionary<ResourceType, List<int>> CollectSegmentOutput;
        /// <summary>
        /// Keyed by ore: Item1 is the metal credited on completion and Item3 the duration of the
        /// whole batch in points.
        /// </summary>
        private static Dictionary<ResourceType, Tuple<ResourceType, int, int>> SmeltRecipes;
        /// <summary>
        /// Named changes to the 0–100 indicators, applied by CheckCompletedOperations when a Morale
        /// operation ends.
        /// </summary>
        private static Dictionary<string, Action<GameState>> MoraleActions;
        /// <summary>
        /// Applied once each time ChangePolicy switches to a new policy. Unlike MoraleActions,
        /// these changes are not clamped to 0–100.
        /// </summary>
        private static Dictionary<string, Action<GameState>> PolicyEffects;
        /// <summary>
        /// Maps a crop name to its growth duration in points and its planting season. The names
        /// must match the strings passed by the plant and wild-collect buttons and those compared
        /// in StartPlant and CheckCompletedOperations.
        /// </summary>
        private static Dictionary<string, Tuple<int, Season>> CropData;
        #endregion

        /// <summary>
        /// Order matters here: the controls must exist before LoadMapAndNations sets the map image
        /// and status label, and gameState must exist before UpdateUI reads it.
        /// </summary>
        public MainForm()
        {
            InitializeData();
            InitializeComponent();
            gameState = new GameState();
            LoadMapAndNations();
            UpdateUI();
            // The timer ticks once a second. Game time is recomputed from the real clock on each
            // tick instead of counting ticks, so a late or skipped tick loses no game time. Ticks
            // begin at once, so time also passes during setup.
            gameTimer = new Timer { Interval = 1000 };
            gameTimer.Tick += UpdateGameTime;
            gameTimer.Start();
        }

        /// <summary>
        /// Fills the static rule tables that the Start* handlers, ChangePolicy and
        /// CheckCompletedOperations look up by key.
        /// </summary>
        private void InitializeData()
        {
            // 建造成本
            BuildCosts = new Dictionary<BuildingType, Dictionary<ResourceType, int>>
            {
                { BuildingType.StoneAxe, new Dictionary<ResourceType,int>{{ResourceType.Wood,1},{ResourceType.Stone,1}} },
                { BuildingType.StonePickaxe, new Dictionary<ResourceType,int>{{ResourceType.Wood,1},{ResourceType.Stone,1}} },
                { BuildingType.IronAxe, new Dictionary<ResourceType,int>{{ResourceType.Wood,1},{ResourceType.Iron,1}} },
                { BuildingType.IronPickaxe, new Dictionary<ResourceType,int>{{ResourceType.Wood,1},{ResourceType.Iron,1}} },
                { BuildingType.Saw, new Dictionary<ResourceType,int>{{ResourceType.Iron,5},{ResourceType.Wood,2}} },
                { BuildingType.Drill, new Dictionary<ResourceType,int>{{ResourceType.Diamond,3},{ResourceType.Iron,2},{ResourceType.Motor,1}} },
                { BuildingType.WoodenBoat, new Dictionary<ResourceType,int>{{ResourceType.Wood,4}} },
                { BuildingType.AdvancedWoodenBoat, new Dictionary<ResourceType,int>{{ResourceType.Wood,7}} },
                { BuildingType.Ironclad, new Dictionary<ResourceType,int>{{ResourceType.Iron,5},{ResourceType.Wood,7},{ResourceType.SteamEngine,1}} },
                { BuildingType.WeatherShip, new Dictionary<ResourceType,int>{{ResourceType.WoodenBoat,1},{ResourceType.WindCup,1},{ResourceType.WindSock,1}} },
                { BuildingType.Kiln, new Dictionary<ResourceType,int>{{ResourceType.Clay,5}} },
                { BuildingType.BlastFurnace, new Dictionary<ResourceType,int>{{ResourceType.Clay,7}} },
                { BuildingType.Smelter, new Dictionary<ResourceType,int>{{ResourceType.Stone,3},{ResourceType.Clay,2}} },
                { BuildingType.Loom, new Dictionary<ResourceType,int>{{ResourceType.Wood,3}} },
                { BuildingType.WoodenHouse, new Dictionary<ResourceType,int>{{ResourceType.Wood,4}} },
                { BuildingType.StoneWoodHouse, new Dictionary<ResourceType,int>{{ResourceType.Wood,1},{ResourceType.Stone,3}} },
                { BuildingType.SteamEngine, new Dictionary<ResourceType,int>{{ResourceType.Iron,1},{ResourceType.Copper,1},{ResourceType.Wood,1}} },
                { BuildingType.Motor, new Dictionary<ResourceType,int>{{ResourceType.Iron,1},{ResourceType.Copper,1},{ResourceType.Magnetite,1}} },
                { BuildingType.WireSwitch, new Dictionary<ResourceType,int>{{ResourceType.Copper,1}} },
                { BuildingType.WindWheel, new Dictionary<ResourceType,int>{{ResourceType.Iron,10}} },
                { BuildingType.Tower, new Dictionary<ResourceType,int>{{ResourceType.Iron,10}} },
                { BuildingType.WindGenerator, new Dictionary<ResourceType,int>{{ResourceType.WindWheel,1},{ResourceType.WireSwitch,1},{ResourceType.Motor,1},{ResourceType.Tower,1}} },
                { BuildingType.Gunpowder, new Dictionary<ResourceType,int>{{ResourceType.Saltpeter,7},{ResourceType.Coal,2},{ResourceType.Sulfur,1}} },
                { BuildingType.WoodenBucket, new Dictionary<ResourceType,int>{{ResourceType.Wood,1}} },
                { BuildingType.IronBucket, new Dictionary<ResourceType,int>{{ResourceType.Iron,1}} },
                { BuildingType.LinenCloth, new Dictionary<ResourceType,int>{{ResourceType.Linen,3}} },
                { BuildingType.WindSock, new Dictionary<ResourceType,int>{{ResourceType.LinenCloth,2},{ResourceType.Iron,3}} },
                { BuildingType.Hub, new Dictionary<ResourceType,int>{{ResourceType.Iron,2}} },
                { BuildingType.WindCup, new Dictionary<ResourceType,int>{{ResourceType.Iron,2}} },
                { BuildingType.ThermometerScreen, new Dictionary<ResourceType,int>{{ResourceType.Wood,2}} },
                { BuildingType.Condenser, new Dictionary<ResourceType,int>{{ResourceType.Glass,3}} },
                { BuildingType.Glass, new Dictionary<ResourceType,int>{{ResourceType.Sand,1}} },
                { BuildingType.Thermometer, new Dictionary<ResourceType,int>{{ResourceType.Glass,1},{ResourceType.Mercury,1}} },
                { BuildingType.Millstone, new Dictionary<ResourceType,int>{{ResourceType.Stone,2}} },
                { BuildingType.FlourProduct, new Dictionary<ResourceType,int>{{ResourceType.Wheat,1}} },
                { BuildingType.ExplosivePack, new Dictionary<ResourceType,int>{{ResourceType.LinenCloth,1},{ResourceType.Gunpowder,1}} },
                { BuildingType.SolarPanel, new Dictionary<ResourceType,int>{{ResourceType.Aluminum,5},{ResourceType.Silicon,3}} },
                { BuildingType.ManganeseDioxide, new Dictionary<ResourceType,int>{{ResourceType.ManganeseOre,1}} },
                { BuildingType.ZincManganeseBattery, new Dictionary<ResourceType,int>{{ResourceType.Zinc,1},{ResourceType.ManganeseDioxide,1}} },
                { BuildingType.Accumulator, new Dictionary<ResourceType,int>{{ResourceType.Lead,2},{ResourceType.Iron,1},{ResourceType.SulfuricAcid,1}} },
                { BuildingType.StainlessSteel, new Dictionary<ResourceType,int>{{ResourceType.Iron,1},{ResourceType.Chromium,1},{ResourceType.Nickel,1}} },
                { BuildingType.Electrolyzer, new Dictionary<ResourceType,int>{{ResourceType.StainlessSteel,3},{ResourceType.WireSwitch,1},{ResourceType.Motor,1}} },
                { BuildingType.SmallWaterTank, new Dictionary<ResourceType,int>{{ResourceType.Iron,2}} },
                { BuildingType.WaterTank, new Dictionary<ResourceType,int>{{ResourceType.Iron,5}} },
                { BuildingType.LargeWaterTank, new Dictionary<ResourceType,int>{{ResourceType.Iron,8}} },
                { BuildingType.Hygrometer, new Dictionary<ResourceType,int>{{ResourceType.Thermometer,2},{ResourceType.LinenCloth,1},{ResourceType.SmallWaterTank,1}} },
                { BuildingType.RainGauge, new Dictionary<ResourceType,int>{{ResourceType.Iron,3}} },
                { BuildingType.TungstenFilament, new Dictionary<ResourceType,int>{{ResourceType.Tungsten,1}} },
                { BuildingType.Bulb, new Dictionary<ResourceType,int>{{ResourceType.TungstenFilament,1},{ResourceType.Glass,2}} },
                // 阿法长徽章
                { BuildingType.FermentedDough, new Dictionary<ResourceType,int>{{ResourceType.Flour,1}} },
                { BuildingType.Bread, new Dictionary<ResourceType,int>{{ResourceType.Flour,1},{ResourceType.FermentedDough,1},{ResourceType.Coal,1}} },
                { BuildingType.Lumbermill1, new Dictionary<ResourceType,int>{{ResourceType.Iron,15},{ResourceType.StoneAxe,3}} },
                { BuildingType.Quarry1, new Dictionary<ResourceType,int>{{ResourceType.Iron,15},{ResourceType.StonePickaxe,3}} },
                { BuildingType.Lumbermill2, new Dictionary<ResourceType,int>{{ResourceType.Iron,15},{ResourceType.IronAxe,3}} },
                { BuildingType.Quarry2, new Dictionary<ResourceType,int>{{ResourceType.Iron,15},{ResourceType.IronPickaxe,3}} },
                { BuildingType.ChemicalPlant1, new Dictionary<ResourceType,int>{{ResourceType.Iron,15}} },
                { BuildingType.WeatherStationWind, new Dictionary<ResourceType,int>{{ResourceType.Wood,10},{ResourceType.Stone,5},{ResourceType.Iron,3},{ResourceType.WindCup,1},{ResourceType.WindSock,1}} },
                { BuildingType.WeatherStationTempHum, new Dictionary<ResourceType,int>{{ResourceType.Wood,10},{ResourceType.Stone,5},{ResourceType.Iron,3},{ResourceType.Thermometer,1},{ResourceType.Hygrometer,1}} },
                { BuildingType.CoinMold, new Dictionary<ResourceType,int>{{ResourceType.Iron,1}} },
                { BuildingType.Ranch, new Dictionary<ResourceType,int>{{ResourceType.Wood,30},{ResourceType.Stone,15}} },
            };

            // At 4 points per game day, WoodenHouse takes one game day (three real hours),
            // FermentedDough's 28 points take seven game days, and Ironclad's 24 points take six.
            BuildDurations = new Dictionary<BuildingType, int>
            {
                { BuildingType.StoneAxe, 1 },
                { BuildingType.StonePickaxe, 1 },
                { BuildingType.WoodenBoat, 8 },
                { BuildingType.AdvancedWoodenBoat, 16 },
                { BuildingType.Kiln, 4 },
                { BuildingType.BlastFurnace, 8 },
                { BuildingType.Smelter, 4},
                { BuildingType.IronAxe, 2 },
                { BuildingType.IronPickaxe, 2 },
                { BuildingType.WoodenHouse, 4 },
                { BuildingType.StoneWoodHouse, 4 },
                { BuildingType.SteamEngine, 3 },
                { BuildingType.Motor, 4},
                { BuildingType.WireSwitch, 2},
                { BuildingType.WindWheel, 8 },
                { BuildingType.Tower, 8 },
                { BuildingType.WindGenerator, 16 },
                { BuildingType.Gunpowder, 1 },                
                { BuildingType.WoodenBucket, 1 },
                { BuildingType.IronBucket, 1 },
                { BuildingType.Loom, 2 },                
                { BuildingType.LinenCloth, 3 },
                { BuildingType.WindSock, 1 },
                { BuildingType.Hub, 1 },
                { BuildingType.WindCup, 2 },
                { BuildingType.ThermometerScreen, 2 },
                { BuildingType.Condenser, 2 },
                { BuildingType.Glass, 2 },
                { BuildingType.Thermometer, 2 },
                { BuildingType.Millstone, 1 },
                { BuildingType.FlourProduct, 1 },
                { BuildingType.ExplosivePack, 2},
                { BuildingType.Ironclad, 24},
                { BuildingType.WeatherShip, 8},
                { BuildingType.SolarPanel, 20},
                { BuildingType.ManganeseDioxide, 1},
                { BuildingType.ZincManganeseBattery, 1},
                { BuildingType.Drill, 2},
                { BuildingType.Accumulator, 1},
                { BuildingType.StainlessSteel, 4},
                { BuildingType.Electrolyzer, 8},
                { BuildingType.SmallWaterTank, 1},
                { BuildingType.WaterTank, 1},
                { BuildingType.LargeWaterTank, 1},
                { BuildingType.Hygrometer, 2},
                { BuildingType.RainGauge, 1},
                { BuildingType.TungstenFilament, 2},
                { BuildingType.Bulb, 1},
    
                // 阿法长徽章
                { BuildingType.FermentedDough, 28 },
                { BuildingType.Bread, 5 },
                { BuildingType.Lumbermill1, 4 },
                { BuildingType.Quarry1, 4 },
                { BuildingType.Lumbermill2, 4 },
                { BuildingType.Quarry2, 4 },
                { BuildingType.ChemicalPlant1, 4 },
                // 天气
                { BuildingType.WeatherStationWind, 4 },
                { BuildingType.WeatherStationTempHum, 4 },
                // 经济
                { BuildingType.CoinMold, 2 },      // 铸造模具
                // 军事
                { BuildingType.Ranch, 12 },       // 养殖场
            };

            // Entries with empty lambdas change nothing beyond adding the building to
            // gameState.Buildings, which is also what happens for buildings with no entry here.
            BuildEffects = new Dictionary<BuildingType, Action<GameState>>
            {
                { BuildingType.WoodenHouse, s => s.MaxPopulation += 25 },
                { BuildingType.StoneWoodHouse, s => s.MaxPopulation += 50 },
                { BuildingType.Lumbermill1, s => { } },
                { BuildingType.Quarry1, s => { } },
                { BuildingType.Lumbermill2, s => { } },
                { BuildingType.Quarry2, s => { } },
                { BuildingType.ChemicalPlant1, s => { } },
                { BuildingType.WeatherStationWind, s => { } },
                { BuildingType.WeatherStationTempHum, s => { } },
                { BuildingType.CoinMold, s => s.HasCoinMold = true },
            };

            // Example: Wood takes 20 points. With an IronAxe (reduction 8), StartCollect queues a
            // 12-point collection, and with a Saw (reduction 12) an 8-point one.
            BaseCollectTime = new Dictionary<ResourceType, int>
            {
                { ResourceType.Wood, 20 }, { ResourceType.Stone, 20 }, { ResourceType.Clay, 16 },
                { ResourceType.Coal, 20 }, { ResourceType.Sand, 16 }, { ResourceType.Lime, 20 },
                { ResourceType.IronOre, 24 }, { ResourceType.CopperOre, 24 }, { ResourceType.AluminumOre, 24 },
                { ResourceType.SilverOre, 24 }, { ResourceType.TungstenOre, 40 }, { ResourceType.Magnetite, 32 },
                { ResourceType.Cryolite, 36 }, { ResourceType.Monazite, 36 }, { ResourceType.Saltpeter, 24 },
                { ResourceType.Sulfur, 24 }, { ResourceType.Silicon, 32 }, { ResourceType.ZincOre, 24 },
                { ResourceType.LeadOre, 28 }, { ResourceType.Chromite, 28 }, { ResourceType.MercuryOre, 28 },
                { ResourceType.NickelOre, 28 }, { ResourceType.ManganeseOre, 24 }, { ResourceType.Pyrolusite, 32 },
                { ResourceType.Diamond, 40 }, { ResourceType.Chalcanthite, 24 }, { ResourceType.Copperas, 24 },
                { ResourceType.Linen, 32 }, { ResourceType.Wheat, 32 }, { ResourceType.Cabbage, 32 }
            };

            // StartCollect clamps base time minus reduction to at least 1 point, so no tool can
            // make a collection instant.
            ToolTimeReduction = new Dictionary<ToolType, int>
            {
                { ToolType.StoneAxe, 4 },
                { ToolType.StonePickaxe, 4 },
                { ToolType.IronAxe, 8 },
                { ToolType.IronPickaxe, 8 },
                { ToolType.Saw, 12 },
                { ToolType.Drill, 12 }
            };

            // Every 4 points, ProcessSegmentProductions credits the next entry. A wood collection
            // that stays listed for 20 points passes five segments of 4, giving 20 wood; IronOre's
            // six entries span 24 points.
            CollectSegmentOutput = new Dictionary<ResourceType, List<int>>
            {
                { ResourceType.Wood, new List<int>{4,4,4,4,4} },
                { ResourceType.Stone, new List<int>{4,4,4,4,4} },
                { ResourceType.Clay, new List<int>{5,5,5,5} },
                { ResourceType.Coal, new List<int>{4,4,4,4,4} },
                { ResourceType.Sand, new List<int>{5,5,5,5} },
                { ResourceType.Lime, new List<int>{4,4,4,4,4} },
                { ResourceType.IronOre, new List<int>{3,3,3,3,3,5} },
                { ResourceType.CopperOre, new List<int>{3,3,3,3,3,5} },
                { ResourceType.AluminumOre, new List<int>{3,3,3,3,3,5} },
                { ResourceType.SilverOre, new List<int>{3,3,3,3,3,5} },
                { ResourceType.TungstenOre, new List<int>{3,3,3,3,3,3,2} },
                { ResourceType.Magnetite, new List<int>{2,2,2,2,2,2,2,2,2,2,2,2,2,2,2,2,2,2,2,2} },
                { ResourceType.Cryolite, new List<int>{3,3,3,3,3,3,1,1} },
                { ResourceType.Monazite, new List<int>{2,2,2,2,2,2,2,2,4} },
                { ResourceType.Saltpeter, new List<int>{2,2,2,2,2,2,2,2,4} },
                { ResourceType.Sulfur, new List<int>{3,3,3,3,3,5} },
                { ResourceType.Silicon, new List<int>{3,3,3,3,3,5} },
                { ResourceType.ZincOre, new List<int>{3,3,3,3,3,3,1,1} },
                { ResourceType.LeadOre, new List<int>{3,3,3,3,3,3,2} },
                { ResourceType.Chromite, new List<int>{3,3,3,3,3,3,2} },
                { ResourceType.MercuryOre, new List<int>{3,3,3,3,3,3,2} },
                { ResourceType.NickelOre, new List<int>{3,3,3,3,3,3,2} },
                { ResourceType.ManganeseOre, new List<int>{3,3,3,3,3,5} },
                { ResourceType.Pyrolusite, new List<int>{3,3,3,3,3,3,1,1} },
                { ResourceType.Diamond, new List<int>{2,2,2,2,2,2,2,2,2,2} },
                { ResourceType.Chalcanthite, new List<int>{3,3,3,3,3,5} },
                { ResourceType.Copperas, new List<int>{3,3,3,3,3,5} },
                { ResourceType.Linen, new List<int>{4,4,4,4,4,4,4,4} },
                { ResourceType.Wheat, new List<int>{4,4,4,4,4,4,4,4} },
                { ResourceType.Cabbage, new List<int>{4,4,4,4,4,4,4,4} }
            };

            // The batch time does not depend on quantity: 100 iron ore smelt in the same 10 points
            // as one, and TungstenOre batches take 32 points.
            SmeltRecipes = new Dictionary<ResourceType, Tuple<ResourceType, int, int>>
            {
                { ResourceType.IronOre, Tuple.Create(ResourceType.Iron, 1, 10) },
                { ResourceType.CopperOre, Tuple.Create(ResourceType.Copper, 1, 10) },
                { ResourceType.Magnetite, Tuple.Create(ResourceType.Iron, 1, 10) },
                { ResourceType.SilverOre, Tuple.Create(ResourceType.Silver, 1, 16) },
                { ResourceType.LeadOre, Tuple.Create(ResourceType.Lead, 1, 16) },
                { ResourceType.Chromite, Tuple.Create(ResourceType.Chromium, 1, 16) },
                { ResourceType.NickelOre, Tuple.Create(ResourceType.Nickel, 1, 16) },
                { ResourceType.MercuryOre, Tuple.Create(ResourceType.Mercury, 1, 16) },
                { ResourceType.TungstenOre, Tuple.Create(ResourceType.Tungsten, 1, 32) },
                { ResourceType.ManganeseOre, Tuple.Create(ResourceType.Manganese, 1, 10) },
                { ResourceType.Pyrolusite, Tuple.Create(ResourceType.Manganese, 1, 10) },
                { ResourceType.ZincOre, Tuple.Create(ResourceType.Zinc, 1, 10) }
            };

            // Every indicator change is capped at 100 with Math.Min. 取缔权臣 does nothing unless
            // Power is at least 30 when the operation completes.
            MoraleActions = new Dictionary<string, Action<GameState>>
            {
                { "娱乐", s => s.Morale = Math.Min(100, s.Morale + 5) },
                { "演练", s => s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 5) },
                { "监督", s => s.Prestige = Math.Min(100, s.Prestige + 3) },
                { "清扫", s => s.Power = Math.Min(100, s.Power + 5) },
                { "团结军民", s => { s.Morale = Math.Min(100, s.Morale + 5); s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 5); } },
                { "阅兵仪式", s => { s.Prestige = Math.Min(100, s.Prestige + 5); s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 10); } },
                { "访问民间", s => { s.Prestige = Math.Min(100, s.Prestige + 5); s.Morale = Math.Min(100, s.Morale + 5); } },
                { "大赦天下", s => { s.Prestige = Math.Min(100, s.Prestige + 5); s.Morale = Math.Min(100, s.Morale + 10); } },
                { "取缔权臣", s => { if (s.Power >= 30) { s.Prestige = Math.Min(100, s.Prestige + 5); s.Power = Math.Min(100, s.Power + 10); } } },
                { "开国大典", s => { s.Morale = Math.Min(100, s.Morale + 10); s.MilitaryMorale = Math.Min(100, s.MilitaryMorale + 10); s.Prestige = Math.Min(100, s.Prestige + 10); s.Power = Math.Min(100, s.Power + 10); } }
            };

            // Example: switching to 独裁统治 raises Power by 10 and lowers Morale by 5, and switching
            // away and back applies the same change again.
            PolicyEffects = new Dictionary<string, Action<GameState>>
            {
                { "无为而治", s => s.Morale += 5 },
                { "军功爵制", s => s.MilitaryMorale += 5 },
                { "独裁统治", s => { s.Power += 10; s.Morale -= 5; } }
            };

            // 400 points are 100 game days (12.5 real days) and 880 points are 220 game days.
            // Winter wheat is listed with Autumn, but StartPlant also accepts Winter for it.
            CropData = new Dictionary<string, Tuple<int, Season>>
            {
                { "春小麦", Tuple.Create(400, Season.Spring) },
                { "冬小麦", Tuple.Create(880, Season.Autumn) },  // 冬小麦为秋播春收，持续约880点
                { "亚麻", Tuple.Create(360, Season.Spring) },
                { "白菜", Tuple.Create(320, Season.Spring) }
            };
        }

        #region UI 初始化
        /// <summary>
        /// Places every control at fixed pixel positions and wires up the events. The ten collect
        /// buttons stack down from y=160 in 30-pixel steps, ending at y=460 where the build rows
        /// begin. Tools start at 460, houses and kiln at 490, furnace, dough, bread and mold at
        /// 520, and smelting at 550, which stays above the fixed planting row at 580. The policy
        /// combo's item texts must equal the PolicyEffects keys. Game buttons stay disabled until
        /// BtnStartGame_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "国家争霸赛 alpha1.2.4";
            this.Size = new Size(1800, 1000);
            this.StartPosition = FormStartPosition.CenterScreen;

            lblTime = new Label { Location = new Point(10, 10), Width = 350, Text = "游戏时间: 1年1月1日 周一" };
            lblPop = new Label { Location = new Point(10, 30), Width = 300, Text = "人口: 100/100" };
            lblMorale = new Label { Location = new Point(10, 50), Width = 500, Text = "民心:50 军心:50 威望:50 权利:50" };
            lblPolicy = new Label { Location = new Point(10, 70), Width = 200, Text = "政策: 无为而治" };
            lblActions = new Label { Location = new Point(10, 90), Width = 300, Text = "本轮可用行动: 8/8" };
            lblCoin = new Label { Location = new Point(10, 110), Width = 400, Text = "铜币:0 铝币:0 银币:0 通胀:0%" };
            lblSeason = new Label { Location = new Point(10, 130), Width = 200, Text = "季节: 春" };

            lbResources = new ListBox { Location = new Point(10, 160), Size = new Size(200, 200) };
            lbOperations = new ListBox { Location = new Point(10, 370), Size = new Size(200, 150) };
            lbBuildings = new ListBox { Location = new Point(10, 530), Size = new Size(200, 100) };
            lbNations = new ListBox { Location = new Point(10, 640), Size = new Size(200, 100) };
            lbEvents = new ListBox { Location = new Point(10, 750), Size = new Size(200, 100) };

            int x = 220, y = 160;
            btnCollectWood = new Button { Location = new Point(x, y), Text = "采木头" }; y += 30;
            btnCollectStone = new Button { Location = new Point(x, y), Text = "采石头" }; y += 30;
            btnCollectClay = new Button { Location = new Point(x, y), Text = "采粘土" }; y += 30;
            btnCollectCoal = new Button { Location = new Point(x, y), Text = "采煤炭" }; y += 30;
            btnCollectIronOre = new Button { Location = new Point(x, y), Text = "采铁矿" }; y += 30;
            btnCollectCopperOre = new Button { Location = new Point(x, y), Text = "采铜矿" }; y += 30;
            btnCollectMercuryOre = new Button { Location = new Point(x, y), Text = "采汞矿" }; y += 30;
            btnCollectWildWheatSpring = new Button { Location = new Point(x, y), Text = "采野春小麦" }; y += 30;
            btnCollectWildWheatWinter = new Button { Location = new Point(x, y), Text = "采野冬小麦" }; y += 30;
            btnCollectWildLinen = new Button { Location = new Point(x, y), Text = "采野亚麻" }; y += 30;

            int bx = 220, by = y;
            btnBuildStoneAxe = new Button { Location = new Point(bx, by), Text = "石斧" }; bx += 60;
            btnBuildStonePick = new Button { Location = new Point(bx, by), Text = "石镐" }; bx += 60;
            btnBuildIronAxe = new Button { Location = new Point(bx, by), Text = "铁斧" }; bx += 60;
            btnBuildIronPick = new Button { Location = new Point(bx, by), Text = "铁镐" }; bx = 220; by += 30;
            btnBuildWoodenHouse = new Button { Location = new Point(bx, by), Text = "木屋" }; bx += 60;
            btnBuildStoneWoodHouse = new Button { Location = new Point(bx, by), Text = "木石屋" }; bx += 60;
            btnBuildKiln = new Button { Location = new Point(bx, by), Text = "窑" }; bx = 220; by += 30;
            btnBuildBlastFurnace = new Button { Location = new Point(bx, by), Text = "高炉" }; bx += 60;
            btnBuildFermentedDough = new Button { Location = new Point(bx, by), Text = "发酵面糊" };bx += 80;
            btnBuildBread = new Button { Location = new Point(bx, by), Text = "面包" };bx += 60;
            btnBuildCoinMold = new Button { Location = new Point(bx, by), Text = "铸币模具" }; bx = 220; by += 30;
            btnSmeltIron = new Button { Location = new Point(bx, by), Text = "炼铁" }; bx += 60;
            btnSmeltCopper = new Button { Location = new Point(bx, by), Text = "炼铜" }; bx += 60;
            btnSmeltMercury = new Button { Location = new Point(bx, by), Text = "炼汞" }; bx = 220; by += 30;

            btnPlantWheatSpring = new Button { Location = new Point(220, 580), Text = "种春小麦" };
            btnPlantWheatWinter = new Button { Location = new Point(300, 580), Text = "种冬小麦" };
            btnPlantLinen = new Button { Location = new Point(380, 580), Text = "种亚麻" };
            btnPlantCabbage = new Button { Location = new Point(460, 580), Text = "种白菜" };
            btnHuntBoar = new Button { Location = new Point(540, 580), Text = "猎野猪" };
            btnHuntBison = new Button { Location = new Point(620, 580), Text = "猎野牛" };
            btnMoraleEntertain = new Button { Location = new Point(220, 620), Text = "娱乐" };
            btnMoraleDrill = new Button { Location = new Point(280, 620), Text = "演练" };
            btnCastCoin = new Button { Location = new Point(340, 620), Text = "铸币" };
            btnDeclareWar = new Button { Location = new Point(400, 620), Text = "宣战" };
            btnPrepareWar = new Button { Location = new Point(460, 620), Text = "备战" };
            btnAttack = new Button { Location = new Point(520, 620), Text = "进攻" };
            cmbPolicy = new ComboBox { Location = new Point(220, 660), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPolicy.Items.AddRange(new string[] { "无为而治", "军功爵制", "独裁统治" });
            cmbPolicy.SelectedIndex = 0;
            btnChangePolicy = new Button { Location = new Point(380, 660), Text = "实施" };
            btnSave = new Button { Location = new Point(220, 700), Text = "保存" };
            btnLoad = new Button { Location = new Point(300, 700), Text = "加载" };

            txtEventLog = new TextBox { Location = new Point(550, 750), Size = new Size(1000, 150), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

            mapPictureBox = new PictureBox
            {
                Location = new Point(550, 160),
                Size = new Size(1080, 900),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Green
            };
            mapPictureBox.MouseClick += MapPictureBox_MouseClick;
            mapPictureBox.MouseDown += MapPictureBox_MouseDown;
            mapPictureBox.MouseMove += MapPictureBox_MouseMove;
            mapPictureBox.MouseUp += MapPictureBox_MouseUp;

            btnNewNation = new Button { Location = new Point(10, 860), Text = "新建国家" };
            btnNewNation.Click += BtnNewNation_Click;
            cmbNations = new ComboBox { Location = new Point(100, 860), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbNations.SelectedIndexChanged += CmbNations_SelectedIndexChanged;
            btnSetPlayerNation = new Button { Location = new Point(260, 860), Text = "设为玩家国" };
            btnSetPlayerNation.Click += BtnSetPlayerNation_Click;
            btnStartGame = new Button { Location = new Point(360, 860), Text = "开始游戏" };
            btnStartGame.Click += BtnStartGame_Click;
            lblInitStatus = new Label { Location = new Point(460, 860), Width = 300, Text = "初始化: 检测到边界? 请等待..." };

            this.Controls.AddRange(new Control[] {
                lblTime, lblPop, lblMorale, lblPolicy, lblActions, lblCoin, lblSeason,
                lbResources, lbOperations, lbBuildings, lbNations, lbEvents,
                btnCollectWood, btnCollectStone, btnCollectClay, btnCollectCoal,
                btnCollectIronOre, btnCollectCopperOre, btnCollectMercuryOre,
                btnCollectWildWheatSpring, btnCollectWildWheatWinter, btnCollectWildLinen,
                btnBuildStoneAxe, btnBuildStonePick, btnBuildIronAxe, btnBuildIronPick,
                btnBuildWoodenHouse, btnBuildStoneWoodHouse, btnBuildKiln,
                btnBuildBlastFurnace, btnBuildFermentedDough, btnBuildBread, btnBuildCoinMold,
                btnSmeltIron, btnSmeltCopper, btnSmeltMercury,
                btnPlantWheatSpring, btnPlantWheatWinter, btnPlantLinen, btnPlantCabbage,
                btnHuntBoar, btnHuntBison,
                btnMoraleEntertain, btnMoraleDrill, btnCastCoin,
                btnDeclareWar, btnPrepareWar, btnAttack,
                cmbPolicy, btnChangePolicy, btnSave, btnLoad,
                mapPictureBox, txtEventLog, btnNewNation, cmbNations, btnSetPlayerNation, btnStartGame, lblInitStatus
            });

            // 事件绑定
            btnCollectWildWheatSpring.Click += (s, e) => StartCollectWild(ResourceType.Wheat, "春小麦");
            btnCollectWildWheatWinter.Click += (s, e) => StartCollectWild(ResourceType.Wheat, "冬小麦");
            btnCollectWildLinen.Click += (s, e) => StartCollectWild(ResourceType.Linen, "亚麻");
            btnPlantWheatSpring.Click += (s, e) => StartPlant("春小麦");
            btnPlantWheatWinter.Click += (s, e) => StartPlant("冬小麦");
            btnPlantLinen.Click += (s, e) => StartPlant("亚麻");
            btnPlantCabbage.Click += (s, e) => StartPlant("白菜");
            btnBuildStoneWoodHouse.Click += (s, e) => StartBuild(BuildingType.StoneWoodHouse);
            btnCollectWood.Click += (s, e) => StartCollect(ResourceType.Wood);
            btnCollectStone.Click += (s, e) => StartCollect(ResourceType.Stone);
            btnCollectClay.Click += (s, e) => StartCollect(ResourceType.Clay);
            btnCollectCoal.Click += (s, e) => StartCollect(ResourceType.Coal);
            btnCollectIronOre.Click += (s, e) => StartCollect(ResourceType.IronOre);
            btnCollectCopperOre.Click += (s, e) => StartCollect(ResourceType.CopperOre);
            btnCollectMercuryOre.Click += (s, e) => StartCollect(ResourceType.MercuryOre);
            btnBuildStoneAxe.Click += (s, e) => StartBuild(BuildingType.StoneAxe);
            btnBuildStonePick.Click += (s, e) => StartBuild(BuildingType.StonePickaxe);
            btnBuildIronAxe.Click += (s, e) => StartBuild(BuildingType.IronAxe);
            btnBuildIronPick.Click += (s, e) => StartBuild(BuildingType.IronPickaxe);
            btnBuildWoodenHouse.Click += (s, e) => StartBuild(BuildingType.WoodenHouse);
            btnBuildKiln.Click += (s, e) => StartBuild(BuildingType.Kiln);
            btnBuildBlastFurnace.Click += (s, e) => StartBuild(BuildingType.BlastFurnace);
            btnBuildFermentedDough.Click += (s, e) => StartBuild(BuildingType.FermentedDough);
            btnBuildBread.Click += (s, e) => StartBuild(BuildingType.Bread);
            btnBuildCoinMold.Click += (s, e) => StartBuild(BuildingType.CoinMold);
            btnSmeltIron.Click += (s, e) => StartSmelt(ResourceType.IronOre);
            btnSmeltCopper.Click += (s, e) => StartSmelt(ResourceType.CopperOre);
            btnSmeltMercury.Click += (s, e) => StartSmelt(ResourceType.MercuryOre);
            btnHuntBoar.Click += (s, e) => StartHunt("野猪");
            btnHuntBison.Click += (s, e) => StartHunt("野牛");
            btnMoraleEntertain.Click += (s, e) => StartMoraleAction("娱乐");
            btnMoraleDrill.Click += (s, e) => StartMoraleAction("演练");
            btnCastCoin.Click += (s, e) => StartCastCoin();
            btnDeclareWar.Click += (s, e) => DeclareWar();
            btnPrepareWar.Click += (s, e) => PrepareWar();
            btnAttack.Click += (s, e) => Attack();
            btnChangePolicy.Click += ChangePolicy;
            btnSave.Click += SaveGame;
            btnLoad.Click += LoadGame;

            SetGameControlsEnabled(false);
        }

        /// <summary>
        /// Turns every game action button, the policy button and save/load on or off together. The
        /// setup controls (new nation, nation combo, set player, start) are handled separately in
        /// BtnStartGame_Click.
        /// </summary>
        private void SetGameControlsEnabled(bool enabled)
        {
            btnCollectWood.Enabled = enabled;
            btnCollectStone.Enabled = enabled;
            btnCollectClay.Enabled = enabled;
            btnCollectCoal.Enabled = enabled;
            btnCollectIronOre.Enabled = enabled;
            btnCollectCopperOre.Enabled = enabled;
            btnCollectMercuryOre.Enabled = enabled;
            btnCollectWildWheatSpring.Enabled = enabled;
            btnCollectWildWheatWinter.Enabled = enabled;
            btnCollectWildLinen.Enabled = enabled;
            btnBuildStoneAxe.Enabled = enabled;
            btnBuildStonePick.Enabled = enabled;
            btnBuildIronAxe.Enabled = enabled;
            btnBuildIronPick.Enabled = enabled;
            btnBuildWoodenHouse.Enabled = enabled;
            btnBuildStoneWoodHouse.Enabled = enabled;
            btnBuildKiln.Enabled = enabled;
            btnBuildBlastFurnace.Enabled = enabled;
            btnBuildFermentedDough.Enabled = enabled;
            btnBuildBread.Enabled = enabled;
            btnBuildCoinMold.Enabled = enabled;
            btnSmeltIron.Enabled = enabled;
            btnSmeltCopper.Enabled = enabled;
            btnSmeltMercury.Enabled = enabled;
            btnPlantWheatSpring.Enabled = enabled;
            btnPlantWheatWinter.Enabled = enabled;
            btnPlantLinen.Enabled = enabled;
            btnPlantCabbage.Enabled = enabled;
            btnHuntBoar.Enabled = enabled;
            btnHuntBison.Enabled = enabled;
            btnMoraleEntertain.Enabled = enabled;
            btnMoraleDrill.Enabled = enabled;
            btnCastCoin.Enabled = enabled;
            btnDeclareWar.Enabled = enabled;
            btnPrepareWar.Enabled = enabled;
            btnAttack.Enabled = enabled;
            btnChangePolicy.Enabled = enabled;
            btnSave.Enabled = enabled;
            btnLoad.Enabled = enabled;
        }
        #endregion

        #region 初始化界面事件
        private void BtnNewNation_Click(object sender, EventArgs e)
        {
            // InputBox returns an empty string when cancelled, which the next line treats as no
            // new nation. The default name counts from the current list, so 国家3 is offered when
            // two nations exist.
            string name = Microsoft.VisualBasic.Interaction.InputBox("输入国家名称", "新建国家", $"国家{initNations.Count + 1}");
            if (string.IsNullOrEmpty(name)) return;
            Color color = GetRandomColor();
            // Every new nation starts as an AI non-colony with an empty territory list;
            // BtnSetPlayerNation_Click later picks the human one.
            Nation newNation = new Nation { Name = name, Color = color, IsHuman = false, IsColony = false, Territory = new List<Point>() };
            initNations.Add(newNation);
            cmbNations.Items.Add(name);
            // Selecting index 0 for the first nation fires CmbNations_SelectedIndexChanged, which
            // sets currentInitNation, so a map click works right after the first nation is
            // created.
            if (cmbNations.SelectedIndex == -1) cmbNations.SelectedIndex = 0;
            UpdateNationList();
        }

        /// <summary>
        /// Random.Next's upper bound is exclusive, so each channel is 50–199. No nation color has
        /// every channel at or below 50, and R never falls into the sea range of 0–10.
        /// </summary>
        private Color GetRandomColor()
        {
            Random random = new Random();
            return Color.FromArgb(random.Next(50, 200), random.Next(50, 200), random.Next(50, 200));
        }

        private void CmbNations_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The bounds check keeps a -1 or out-of-range index away from initNations.
            if (cmbNations.SelectedIndex >= 0 && cmbNations.SelectedIndex < initNations.Count)
                currentInitNation = initNations[cmbNations.SelectedIndex];
        }

        /// <summary>
        /// Makes the selected nation the only human one by clearing the flag on all nations before
        /// setting it.
        /// </summary>
        private void BtnSetPlayerNation_Click(object sender, EventArgs e)
        {
            if (currentInitNation == null) return;
            foreach (var nation in initNations) nation.IsHuman = false;
            currentInitNation.IsHuman = true;
            lblInitStatus.Text = "玩家国: " + currentInitNation.Name;
        }

        private void BtnStartGame_Click(object sender, EventArgs e)
        {
            // At least one human nation is required; BtnSetPlayerNation_Click ensures there is
            // never more than one.
            if (!initNations.Any(n => n.IsHuman))
            {
                MessageBox.Show("请先设置一个玩家国");
                return;
            }
            gameState.AllNations = initNations;
            // First cannot fail here because the check above found a human nation.
            gameState.PlayerNation = initNations.First(n => n.IsHuman);
            initializationMode = false;
            SetGameControlsEnabled(true);
            btnNewNation.Enabled = false;
            cmbNations.Enabled = false;
            btnSetPlayerNation.Enabled = false;
            btnStartGame.Enabled = false;
            // Detaching the map handlers ends all territory editing for the rest of the session.
            mapPictureBox.MouseClick -= MapPictureBox_MouseClick;
            mapPictureBox.MouseDown -= MapPictureBox_MouseDown;
            mapPictureBox.MouseMove -= MapPictureBox_MouseMove;
            mapPictureBox.MouseUp -= MapPictureBox_MouseUp;
            // An overlay left by a drag still in progress is drawn into originalMap and saved to
            // map.png. Its black pen pixels pass the dark-pixel test in DetectClosedBoundaries, so
            // a later start treats that file as having boundaries.
            if (drawOverlay != null)
            {
                using (Graphics g = Graphics.FromImage(originalMap))
                {
                    g.DrawImage(drawOverlay, 0, 0);
                }
                originalMap.Save("map.png", ImageFormat.Png);
                drawOverlay.Dispose();
                drawOverlay = null;
            }
            UpdateUI();
        }
        #endregion

        #region 地图点击/绘制处理
        private void MapPictureBox_MouseClick(object sender, MouseEventArgs e)
        {
            if (!initializationMode) return;
            // In boundary mode a click claims the whole region under the cursor; in drawing mode
            // clicks only show a hint.
            if (hasClosedBoundaries)
            {
                if (currentInitNation == null)
                {
                    MessageBox.Show("请先新建或选择一个国家");
                    return;
                }
                Point pos = TranslateMouseToImage(e.Location);
                // TranslateMouseToImage returns (-1,-1) outside the image, and a point on the
                // right or bottom edge can equal mapWidth or mapHeight, so both ends are checked
                // before regionMap is indexed.
                if (pos.X < 0 || pos.Y < 0 || pos.X >= mapWidth || pos.Y >= mapHeight) return;
                int regionId = regionMap[pos.X, pos.Y];
                // -1 marks sea. -2 marks a dark boundary pixel that AnalyzeMapRegions could not
                // attach to any region.
                if (regionId < 0)
                {
                    if (regionId == -1) MessageBox.Show("点击了海洋，不能分配");
                    else MessageBox.Show("该区域尚未正确识别");
                    return;
                }
                // Duplicates are checked only against this nation's own territory, so one pixel
                // can belong to two nations. UpdateMapWithNationColors paints nations in list
                // order, so the later one shows.
                var owned = new HashSet<Point>(currentInitNation.Territory);
                // Boundary pixels attached to the region during analysis are claimed along with
                // it.
                foreach (var pt in regionPixels[regionId])
                {
                    if (owned.Add(pt))
                        currentInitNation.Territory.Add(pt);
                }
                UpdateMapWithNationColors();
                UpdateNationList();
            }
            else
            {
                // Without boundaries a click assigns nothing; territory comes only from drags
                // handled by MouseDown, MouseMove and MouseUp.
                MessageBox.Show("请按住鼠标左键拖动圈地");
            }
        }

        private void MapPictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (!initializationMode || hasClosedBoundaries) return;
            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = true;
                // Each drag starts a new outline. A start point outside the image is skipped, so
                // the outline begins at the first move inside the image.
                currentDrawPoints.Clear();
                Point pos = TranslateMouseToImage(e.Location);
                if (pos.X >= 0 && pos.Y >= 0 && pos.X < mapWidth && pos.Y < mapHeight)
                {
                    currentDrawPoints.Add(pos);
                }
            }
        }

        private void MapPictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!initializationMode || hasClosedBoundaries) return;
            if (isMouseDown)
            {
                Point pos = TranslateMouseToImage(e.Location);
                if (pos.X >= 0 && pos.Y >= 0 && pos.X < mapWidth && pos.Y < mapHeight)
                {
                    // Repeats of the last point are dropped so a still mouse does not pile up
                    // identical vertices; the stroke is redrawn on every move inside the image.
                    if (currentDrawPoints.Count == 0 || currentDrawPoints.Last() != pos)
                        currentDrawPoints.Add(pos);
                    DrawCurrentPath();
                }
            }
        }

        private void MapPictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (!initializationMode || hasClosedBoundaries) return;
            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = false;
                // Fewer than three points cannot enclose an area, so short drags and plain clicks
                // only clear the stroke.
                if (currentDrawPoints.Count >= 3)
                {
                    // 闭合路径：添加起点以形成封闭多边形
                    List<Point> closedPath = new List<Point>(currentDrawPoints);
                    // BresenhamLine includes both endpoints, and both are already in the path, so
                    // they are trimmed to leave only the pixels between last and first point.
                    List<Point> closeSegment = BresenhamLine(currentDrawPoints.First(), currentDrawPoints.Last());
                    if (closeSegment.Count > 0 && closeSegment[0] == currentDrawPoints.First())
                        closeSegment.RemoveAt(0);
                    if (closeSegment.Count > 0 && closeSegment.Last() == currentDrawPoints.Last())
                        closeSegment.RemoveAt(closeSegment.Count - 1);
                    closedPath.AddRange(closeSegment);

                    // The nation check comes after the path is built. Without a nation the stroke
                    // is discarded and the map is redrawn without it.
                    if (currentInitNation == null)
                    {
                        MessageBox.Show("请先选择一个国家");
                        drawOverlay?.Dispose();
                        drawOverlay = null;
                        UpdateMapWithNationColors();
                        return;
                    }

                    // 精确填充多边形内部像素（包含边界）
                    HashSet<Point> insidePixels = GetPixelsInsidePolygon(closedPath);
                    var owned = new HashSet<Point>(currentInitNation.Territory);
                    foreach (var pt in insidePixels)
                    {
                        // Sea pixels (regionMap -1) are never claimed; in drawing mode every land
                        // pixel is region 0.
                        if (regionMap[pt.X, pt.Y] >= 0 && owned.Add(pt))
                        {
                            currentInitNation.Territory.Add(pt);
                        }
                    }
                    UpdateMapWithNationColors();
                    UpdateNationList();
                }
                // The outline and overlay are cleared on every left release, whether or not
                // territory was added.
                currentDrawPoints.Clear();
                if (drawOverlay != null)
                {
                    drawOverlay.Dispose();
                    drawOverlay = null;
                }
                mapPictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Returns every pixel on the line from p1 to p2 with both ends included, using integer
        /// error stepping: err tracks dx − dy, and each step moves in x, y or both. Example: (0,0)
        /// to (3,1) yields (0,0), (1,0), (2,1), (3,1).
        /// </summary>
        private List<Point> BresenhamLine(Point p1, Point p2)
        {
            List<Point> points = new List<Point>();
            int x1 = p1.X, y1 = p1.Y;
            int x2 = p2.X, y2 = p2.Y;
            int dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1, sy = y1 < y2 ? 1 : -1;
            int err = dx - dy;
            while (true)
            {
                points.Add(new Point(x1, y1));
                // The loop ends only on reaching p2. At least one of the two updates below runs on
                // every step unless dx and dy are both zero, and that case has already stopped
                // here.
                if (x1 == x2 && y1 == y2) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x1 += sx; }
                if (e2 < dx) { err += dx; y1 += sy; }
            }
            return points;
        }

        /// <summary>
        /// Fills a polygon row by row with the even-odd rule. Crossings are only computed inside
        /// the bounding box of the vertices, and only land pixels inside the map are returned.
        /// </summary>
        private HashSet<Point> GetPixelsInsidePolygon(List<Point> polygon)
        {
            HashSet<Point> inside = new HashSet<Point>();
            int minX = polygon.Min(p => p.X);
            int maxX = polygon.Max(p => p.X);
            int minY = polygon.Min(p => p.Y);
            int maxY = polygon.Max(p => p.Y);

            for (int y = minY; y <= maxY; y++)
            {
                List<int> intersections = new List<int>();
                for (int i = 0; i < polygon.Count; i++)
                {
                    Point a = polygon[i];
                    Point b = polygon[(i + 1) % polygon.Count];
                    // Horizontal edges are skipped. The half-open test (a.Y > y) != (b.Y > y)
                    // counts a vertex shared by two edges once. Example: for the square
                    // (0,0),(4,0),(4,4),(0,4) at y=2, the vertical edges give crossings 4 and 0.
                    if (a.Y == b.Y) continue;
                    if ((a.Y > y) != (b.Y > y))
                    {
                        // Linear interpolation of the crossing x. Example: edge (0,0)–(4,8) at y=2
                        // gives x = 0 + 2·4/8 = 1.
                        double x = a.X + (y - a.Y) * (double)(b.X - a.X) / (b.Y - a.Y);
                        intersections.Add((int)Math.Round(x));
                    }
                }
                // After sorting, crossings are taken in pairs; in the square example [0,4] fills x
                // = 0 through 4 on row 2.
                intersections.Sort();
                for (int i = 0; i + 1 < intersections.Count; i += 2)
                {
                    int startX = intersections[i];
                    int endX = intersections[i + 1];
                    for (int x = startX; x <= endX; x++)
                    {
                        // Rounded crossings can fall outside the map, so each pixel is
                        // range-checked, and sea pixels are dropped here as well.
                        if (x >= 0 && x < mapWidth && y >= 0 && y < mapHeight && regionMap[x, y] >= 0)
                            inside.Add(new Point(x, y));
                    }
                }
            }
            return inside;
        }

        /// <summary>
        /// Redraws the stroke being dragged on top of the plain map and shows the result,
        /// allocating the overlay on first use.
        /// </summary>
        private void DrawCurrentPath()
        {
            if (drawOverlay == null)
            {
                drawOverlay = new Bitmap(mapWidth, mapHeight);
            }
            using (Graphics g = Graphics.FromImage(drawOverlay))
            {
                // The overlay is cleared and the whole stroke is redrawn on each call, so it
                // always shows exactly currentDrawPoints.
                g.Clear(Color.Transparent);
                if (currentDrawPoints.Count >= 2)
                {
                    using (Pen pen = new Pen(Color.Black, 2))
                    {
                        for (int i = 0; i < currentDrawPoints.Count - 1; i++)
                        {
                            g.DrawLine(pen, currentDrawPoints[i], currentDrawPoints[i + 1]);
                        }
                    }
                }
            }
            // The overlay goes onto a fresh copy of originalMap, so the base map is not changed
            // while drawing.
            Bitmap displayMap = new Bitmap(originalMap);
            using (Graphics g = Graphics.FromImage(displayMap))
            {
                g.DrawImage(drawOverlay, 0, 0);
            }
            // The previous display image is disposed once it has been replaced, unless it is
            // originalMap, which later copies still need.
            Image shown = mapPictureBox.Image;
            mapPictureBox.Image = displayMap;
            if (shown != originalMap) shown?.Dispose();
        }

        /// <summary>
        /// Converts a point on the PictureBox to image pixels under Zoom sizing, where the image is
        /// scaled to fit and centred. Example: a 2000×1000 image in a 1000×1000 client gives scale
        /// 2, a 1000×500 picture at offsetY 250, and the mouse point (500,500) maps to (1000,500).
        /// </summary>
        private Point TranslateMouseToImage(Point mousePos)
        {
            if (mapPictureBox.Image == null) return new Point(-1, -1);
            Rectangle clientRect = mapPictureBox.ClientRectangle;
            float scaleX = (float)mapPictureBox.Image.Width / clientRect.Width;
            float scaleY = (float)mapPictureBox.Image.Height / clientRect.Height;
            // Zoom fits the whole image, so the larger ratio sets the scale and the other axis
            // gets centred empty bands.
            float scale = Math.Max(scaleX, scaleY);
            int imageWidthInClient = (int)(mapPictureBox.Image.Width / scale);
            int imageHeightInClient = (int)(mapPictureBox.Image.Height / scale);
            int offsetX = (clientRect.Width - imageWidthInClient) / 2;
            int offsetY = (clientRect.Height - imageHeightInClient) / 2;
            // Points in the empty bands return (-1,-1), which every caller rejects with its range
            // check.
            if (mousePos.X < offsetX || mousePos.X > offsetX + imageWidthInClient ||
                mousePos.Y < offsetY || mousePos.Y > offsetY + imageHeightInClient)
                return new Point(-1, -1);
            int imageX = (int)((mousePos.X - offsetX) * scale);
            int imageY = (int)((mousePos.Y - offsetY) * scale);
            return new Point(imageX, imageY);
        }
        #endregion

        #region 地图加载与分析
        /// <summary>
        /// Loads map.png if it exists and picks the claiming mode from its pixels; otherwise, or on
        /// any error, a map is generated.
        /// </summary>
        private void LoadMapAndNations()
        {
            string mapPath = "map.png";
            if (File.Exists(mapPath))
            {
                try
                {
                    // Image.FromFile keeps the file locked while the image exists. Copying into a
                    // new Bitmap and disposing the loaded image frees map.png so it can be
                    // overwritten later.
                    using (Image loaded = Image.FromFile(mapPath))
                    {
                        originalMap = new Bitmap(loaded);
                    }
                    mapPictureBox.Image = originalMap;
                    // Any dark pixel selects region mode with a flood-fill analysis; otherwise the
                    // whole landmass becomes one region for drawing mode.
                    hasClosedBoundaries = DetectClosedBoundaries(originalMap);
                    if (hasClosedBoundaries)
                    {
                        AnalyzeMapRegions(originalMap);
                        lblInitStatus.Text = "初始化: 检测到边界，请点击区域分配国家";
                    }
                    else
                    {
                        lblInitStatus.Text = "初始化: 未检测到闭合边界，请按住鼠标左键拖动圈地";
                        AnalyzeMapForDrawing(originalMap);
                    }
                }
                catch
                {
                    // Any exception while loading or analysing falls back to a generated map,
                    // which also overwrites map.png.
                    GenerateDefaultMap();
                }
            }
            else
            {
                GenerateDefaultMap();
            }
        }

        /// <summary>
        /// Reports boundaries as soon as one pixel has R, G and B all at or below 50, so a single
        /// dark pixel is enough. The sea range needs B of at least 95, so sea never counts.
        /// </summary>
        private bool DetectClosedBoundaries(Bitmap bmp)
        {
            for (int x = 0; x < bmp.Width; x++)
            {
                for (int y = 0; y < bmp.Height; y++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R <= 50 && c.G <= 50 && c.B <= 50)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prepares drawing mode: sea pixels become -1 and every other pixel becomes region 0, so a
        /// drawn outline can claim any land pixel.
        /// </summary>
        private void AnalyzeMapForDrawing(Bitmap bmp)
        {
            mapWidth = bmp.Width;
            mapHeight = bmp.Height;
            regionMap = new int[mapWidth, mapHeight];
            bool[,] isLand = new bool[mapWidth, mapHeight];

            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                {
                    Color c = bmp.GetPixel(x, y);
                    // The same sea colour range as AnalyzeMapRegions; everything outside it,
                    // including dark pixels, counts as land here.
                    if (c.R >= 0 && c.R <= 10 && c.G >= 50 && c.G <= 75 && c.B >= 95 && c.B <= 170)
                        isLand[x, y] = false;
                    else
                        isLand[x, y] = true;
                }

            // A single region holds every land pixel, so regionPixels has exactly one entry in
            // this mode.
            regionPixels = new List<Point>[1];
            regionPixels[0] = new List<Point>();
            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                {
                    if (!isLand[x, y])
                        regionMap[x, y] = -1;
                    else
                    {
                        regionMap[x, y] = 0;
                        regionPixels[0].Add(new Point(x, y));
                    }
                }
            regionCount = 1;
        }

        /// <summary>
        /// Splits the map into regions separated by dark boundary pixels. Land is flood-filled into
        /// numbered regions, and the dark pixels are then attached to neighbouring regions:
        /// directly when only one region touches them, round-robin when several do.
        /// </summary>
        private void AnalyzeMapRegions(Bitmap bmp)
        {
            mapWidth = bmp.Width;
            mapHeight = bmp.Height;
            regionMap = new int[mapWidth, mapHeight];
            // -2 marks a pixel as not yet assigned. Sea is overwritten with -1 next, and any dark
            // pixel that never gets attached keeps -2.
            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    regionMap[x, y] = -2;

            bool[,] isSea = new bool[mapWidth, mapHeight];
            bool[,] isBlack = new bool[mapWidth, mapHeight];

            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                {
                    Color c = bmp.GetPixel(x, y);
                    // Sea is tested first. Because the sea range needs B ≥ 95, the dark test in
                    // the else-if never catches a sea pixel.
                    if (c.R >= 0 && c.R <= 10 && c.G >= 50 && c.G <= 75 && c.B >= 95 && c.B <= 170)
                        isSea[x, y] = true;
                    else if (c.R <= 50 && c.G <= 50 && c.B <= 50)
                        isBlack[x, y] = true;
                }

            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    if (isSea[x, y])
                        regionMap[x, y] = -1;

            int nextRegionId = 0;
            List<List<Point>> regionsList = new List<List<Point>>();

            // Column-major scan: each unvisited land pixel starts a breadth-first flood fill, so
            // ids are numbered from 0 in the order the scan first meets each region.
            for (int x = 0; x < mapWidth; x++)
            {
                for (int y = 0; y < mapHeight; y++)
                {
                    if (!isSea[x, y] && !isBlack[x, y] && regionMap[x, y] == -2)
                    {
                        List<Point> pixels = new List<Point>();
                        Queue<Point> queue = new Queue<Point>();
                        queue.Enqueue(new Point(x, y));
                        // The id is written when a pixel is enqueued, not when dequeued, so no
                        // pixel enters the queue twice.
                        regionMap[x, y] = nextRegionId;

                        while (queue.Count > 0)
                        {
                            Point p = queue.Dequeue();
                            pixels.Add(p);
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                for (int dy = -1; dy <= 1; dy++)
                                {
                                    // Only the four orthogonal neighbours count (|dx|+|dy| = 1),
                                    // so even a one-pixel diagonal line of dark pixels separates
                                    // two regions.
                                    if (Math.Abs(dx) + Math.Abs(dy) != 1) continue;
                                    int nx = p.X + dx;
                                    int ny = p.Y + dy;
                                    if (nx < 0 || nx >= mapWidth || ny < 0 || ny >= mapHeight) continue;
                                    if (!isSea[nx, ny] && !isBlack[nx, ny] && regionMap[nx, ny] == -2)
                                    {
                                        regionMap[nx, ny] = nextRegionId;
                                        queue.Enqueue(new Point(nx, ny));
                                    }
                                }
                            }
                        }
                        regionsList.Add(pixels);
                        nextRegionId++;
                    }
                }
            }

            // Dark pixels touching exactly one region join it. Those touching none stay -2, and
            // those touching two or more are settled below.
            List<Point> boundaryPixels = new List<Point>();
            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    if (isBlack[x, y])
                        boundaryPixels.Add(new Point(x, y));

            foreach (var bp in boundaryPixels)
            {
                int bx = bp.X, by = bp.Y;
                var neighborRegions = new HashSet<int>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (Math.Abs(dx) + Math.Abs(dy) != 1) continue;
                        int nx = bx + dx, ny = by + dy;
                        if (nx < 0 || nx >= mapWidth || ny < 0 || ny >= mapHeight) continue;
                        int nid = regionMap[nx, ny];
                        if (nid >= 0) neighborRegions.Add(nid);
                    }
                if (neighborRegions.Count == 1)
                {
                    int id = neighborRegions.First();
                    regionMap[bx, by] = id;
                    regionsList[id].Add(bp);
                }
            }

            // Neighbours are computed again after the first pass, so dark pixels attached there
            // now count as region pixels for the pixels beside them.
            var ambiguousBoundary = boundaryPixels.Where(bp =>
            {
                var neighborRegions = new HashSet<int>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (Math.Abs(dx) + Math.Abs(dy) != 1) continue;
                        int nx = bp.X + dx, ny = bp.Y + dy;
                        if (nx >= 0 && nx < mapWidth && ny >= 0 && ny < mapHeight && regionMap[nx, ny] >= 0)
                            neighborRegions.Add(regionMap[nx, ny]);
                    }
                return neighborRegions.Count >= 2;
            }).ToList();

            // Ambiguous pixels are grouped by their sorted neighbour ids, such as the key "0,3",
            // so each group collects the pixels lying between the same set of regions.
            var groups = ambiguousBoundary.GroupBy(bp =>
            {
                var neighborRegions = new HashSet<int>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (Math.Abs(dx) + Math.Abs(dy) != 1) continue;
                        int nx = bp.X + dx, ny = bp.Y + dy;
                        if (nx >= 0 && nx < mapWidth && ny >= 0 && ny < mapHeight && regionMap[nx, ny] >= 0)
                            neighborRegions.Add(regionMap[nx, ny]);
                    }
                return string.Join(",", neighborRegions.OrderBy(a => a));
            });

            foreach (var group in groups)
            {
                var candidates = group.Key.Split(',').Select(int.Parse).ToList();
                if (candidates.Count < 2) continue;
                // Each group's pixels are shared out in turn: five pixels with key "0,3" go to
                // regions 0, 3, 0, 3, 0.
                for (int i = 0; i < group.Count(); i++)
                {
                    int choice = candidates[i % candidates.Count];
                    Point p = group.ElementAt(i);
                    regionMap[p.X, p.Y] = choice;
                    regionsList[choice].Add(p);
                }
            }

            // regionPixels[i] lists the pixels of region i, using the same numbering as regionMap.
            regionPixels = regionsList.ToArray();
            regionCount = regionsList.Count;
        }

        /// <summary>
        /// This generates a cellular-automaton continent map. The land probability is picked once,
        /// either 0.5 or 0.48; after the majority votes about 29% or 9% of the map is land.
        /// </summary>
        private void GenerateDefaultMap()
        {
            // The generated map has a fixed 2699×2250 size. Each cell later becomes plain
            // Color.Green land or a single sea colour.
            int width = 2699, height = 2250;
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            Random rand = new Random();
            double initialProb = rand.Next(2) == 0 ? 0.5 : 0.48;
            bool[,] grid = new bool[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    grid[x, y] = rand.NextDouble() < initialProb;
            // Each of the ten passes sets a cell to land when more than half of its in-bounds
            // neighbours within three cells are land. An interior cell has 48 neighbours, so it
            // needs more than 24.
            int iterations = 10;
            for (int iter = 0; iter < iterations; iter++)
            {
                bool[,] newGrid = new bool[width, height];
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                    {
                        int count = 0, total = 0;
                        for (int dx = -3; dx <= 3; dx++)
                            for (int dy = -3; dy <= 3; dy++)
                            {
                                if (dx == 0 && dy == 0) continue;
                                int nx = x + dx, ny = y + dy;
                                if (nx >= 0 && nx < width && ny >= 0 && ny < height)
                                {
                                    if (grid[nx, ny]) count++;
                                    total++;
                                }
                            }
                        // total / 2 is integer division. A corner cell has 15 neighbours, so 15/2
                        // = 7 and it needs at least 8 land neighbours.
                        newGrid[x, y] = count > total / 2;
                    }
                // Each pass reads only the previous grid, so all cells update together instead of
                // seeing values changed in the same pass.
                grid = newGrid;
            }
            // The sea colour (5,65,150) lies inside the sea range used by the analysers (R 0–10, G
            // 50–75, B 95–170). Neither colour has every channel at or below 50, so a reload of
            // this file finds no boundaries.
            Color land = Color.Green, sea = Color.FromArgb(5, 65, 150);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    bmp.SetPixel(x, y, grid[x, y] ? land : sea);
            originalMap = bmp;
            mapPictureBox.Image = bmp;
            // Saving lets the next start load the same map, which then opens again in drawing
            // mode.
            bmp.Save("map.png", ImageFormat.Png);
            hasClosedBoundaries = false;
            lblInitStatus.Text = "初始化: 未检测到闭合边界，请按住鼠标左键拖动圈地";
            AnalyzeMapForDrawing(bmp);
        }
        #endregion

        /// <summary>
        /// Paints every nation's territory over a copy of originalMap, pixel by pixel in
        /// initNations order, and swaps the copy into the PictureBox.
        /// </summary>
        private void UpdateMapWithNationColors()
        {
            if (originalMap == null) return;
            Bitmap bmp = new Bitmap(originalMap);
            foreach (var nation in initNations)
            {
                foreach (var pt in nation.Territory)
                {
                    if (pt.X >= 0 && pt.X < bmp.Width && pt.Y >= 0 && pt.Y < bmp.Height)
                        bmp.SetPixel(pt.X, pt.Y, nation.Color);
                }
            }
            Image shown = mapPictureBox.Image;
            mapPictureBox.Image = bmp;
            if (shown != originalMap) shown?.Dispose();
        }

        /// <summary>
        /// Lists each setup nation with its role and the number of territory pixels; a nation that
        /// is human shows as 玩家 even if it is also a colony.
        /// </summary>
        private void UpdateNationList()
        {
            lbNations.Items.Clear();
            foreach (var n in initNations)
            {
                string role = n.IsHuman ? "玩家" : (n.IsColony ? "殖民地" : "AI");
                lbNations.Items.Add($"{n.Name} {role} 领土:{n.Territory.Count}");
            }
        }
        #region 行动方法
        private bool CanPlant(string crop, int y)
        {
            // Maps the row linearly onto latitude: row 0 is 90, the last row is −90. On the
            // 2250-row generated map, row 200 gives about 74 and row 1124 about 0.
            double latitude = 90.0 - ((double)y / (mapHeight - 1)) * 180.0;
            // Flax is refused within 23.5° of the equator, and every crop is refused beyond 66.5°
            // north or south.
            if (crop == "亚麻" && latitude > -23.5 && latitude < 23.5) return false;
            else if (Math.Abs(latitude) > 66.5) return false;
            else return true;
        }

        // 检查工资余额是否足够（考虑未来已启动操作的收支）
        private bool CanAffordWage(double startTime, double duration, int wage, ResourceType currency)
        {
            // Projects the balance of the chosen coin at the end of the new operation. Wages of
            // listed operations ending in (start, end] are subtracted, coins from CastCoin
            // operations ending there are added, and the new wage is subtracted. Example: with
            // silver 10, another 6-silver wage due in the window and a new 5-silver wage, 10 − 6 −
            // 5 = −1, so the wage is refused; a 5-coin casting finishing in the window makes it 4
            // and allowed.
            double endTime = startTime + duration;
            int currentBalance = currency switch
            {
                ResourceType.CoinCopper => gameState.CoinCopperAmount,
                ResourceType.CoinAluminum => gameState.CoinAluminumAmount,
                _ => gameState.CoinSilverAmount
            };
            int balanceChange = 0;
            foreach (var op in gameState.Operations)
            {
                // Operations ending after the new one are left out, because their wages fall due
                // only after it has been paid.
                if (op.EndTime > startTime && op.EndTime <= endTime)
                {
                    if (op.WageCurrency == currency)
                        balanceChange -= op.WageAmount;
                    if (op.Type == "CastCoin" && op.Produced != null)
                    {
                        foreach (var item in op.Produced)
                            if (item.Type == currency) balanceChange += item.Amount;
                    }
                }
            }
            balanceChange -= wage;
            return currentBalance + balanceChange >= 0;
        }

        // 调用工资输入框并检查余额
        private int PromptForWage(string prompt, double startTime, double duration, out ResourceType currency)
        {
            // Defaults currency before any early return, because an out parameter must be assigned
            // on every path.
            currency = ResourceType.CoinSilver;
            string input = Microsoft.VisualBasic.Interaction.InputBox(prompt, "工资", "0");
            // A return of -1 means "cancel", and callers test for a negative result. A wage of 0
            // is valid and means no pay. The coin checked here is handed back as the wage currency.
            if (!int.TryParse(input, out int wage) || wage < 0) return -1;
            // The currency is asked even for a wage of 0, and affordability is checked against
            // that currency.
            currency = PromptForCurrency();
            if (!CanAffordWage(startTime, duration, wage, currency))
            {
                MessageBox.Show("工资超出支付能力（考虑未来收支）");
                return -1;
            }
            return wage;
        }

        // 询问货币类型
        private ResourceType PromptForCurrency()
        {
            // Closing the dialog returns Cancel, so any answer other than Yes or No selects
            // silver.
            DialogResult result = MessageBox.Show("选择工资货币:\n是=铜币, 否=铝币, 取消=银币", "货币", MessageBoxButtons.YesNoCancel);
            if (result == DialogResult.Yes) return ResourceType.CoinCopper;
            if (result == DialogResult.No) return ResourceType.CoinAluminum;
            return ResourceType.CoinSilver;
        }

        /// <summary>
        /// Refuses a new action once the round's quota is used up. UpdateGameTime resets the count
        /// every 32 points.
        /// </summary>
        private bool CanStartNewAction(bool isWar = false)
        {
            if (gameState.ActionsUsedThisRound >= gameState.MaxActionsPerRound)
            {
                MessageBox.Show($"本轮行动次数已达上限 ({gameState.MaxActionsPerRound})");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called only after an operation has been queued. It spends one action of the round and
        /// records the start time for the abuse checks.
        /// </summary>
        private void RecordActionStart(bool isWar = false)
        {
            gameState.ActionsUsedThisRound++;
            double now = gameState.CurrentTimePoints;
            // ActionStartTimes feed CheckConstructionAbuse and WarStartTimes feed
            // CheckMilitarismAbuse; both checks prune old entries.
            gameState.ActionStartTimes.Add(now);
            if (isWar) gameState.WarStartTimes.Add(now);
        }

        /// <summary>
        /// Queues a timed collection. Output is not paid at the end but in 4-point segments by
        /// ProcessSegmentProductions, and the wage is settled when the operation completes.
        /// </summary>
        private void StartCollect(ResourceType res)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                int baseTime = BaseCollectTime.ContainsKey(res) ? BaseCollectTime[res] : 20;
                // The tool only shortens the time; it is not used up, and its count stays as it
                // is.
                ToolType tool = GetBestToolForResource(res);
                int reduction = ToolTimeReduction.ContainsKey(tool) ? ToolTimeReduction[tool] : 0;
                // Example: Stone at 20 points with a StonePickaxe (4) gives 16; Math.Max keeps the
                // result at 1 point or more for any table values.
                int adjustedTime = Math.Max(1, baseTime - reduction);
                double now = gameState.CurrentTimePoints;

                // A negative return means the wage was cancelled or cannot be afforded, and no
                // operation or action is recorded.
                int wage = PromptForWage("采集工资（0表示不支付）", now, adjustedTime, out ResourceType currency);
                if (wage < 0) return;

                // SegmentIndex and LastSegmentTime start at now, so the first segment is credited
                // 4 points after the start.
                GameOperation op = new GameOperation
                {
                    Type = "Collect",
                    Resource = res,
                    StartTime = now,
                    Duration = adjustedTime,
                    ToolUsed = tool,
                    SegmentIndex = 0,
                    LastSegmentTime = now,
                    Produced = new List<ResourceEntry>(),
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Wood uses the saw or axes and every other resource uses the drill or pickaxes, trying
        /// the strongest first. A tool counts only when its count is above zero.
        /// </summary>
        private ToolType GetBestToolForResource(ResourceType res)
        {
            if (res == ResourceType.Wood)
            {
                if (gameState.Tools.ContainsKey(ToolType.Saw) && gameState.Tools[ToolType.Saw] > 0) return ToolType.Saw;
                if (gameState.Tools.ContainsKey(ToolType.IronAxe) && gameState.Tools[ToolType.IronAxe] > 0) return ToolType.IronAxe;
                if (gameState.Tools.ContainsKey(ToolType.StoneAxe) && gameState.Tools[ToolType.StoneAxe] > 0) return ToolType.StoneAxe;
            }
            else
            {
                if (gameState.Tools.ContainsKey(ToolType.Drill) && gameState.Tools[ToolType.Drill] > 0) return ToolType.Drill;
                if (gameState.Tools.ContainsKey(ToolType.IronPickaxe) && gameState.Tools[ToolType.IronPickaxe] > 0) return ToolType.IronPickaxe;
                if (gameState.Tools.ContainsKey(ToolType.StonePickaxe) && gameState.Tools[ToolType.StonePickaxe] > 0) return ToolType.StonePickaxe;
            }
            // Returning None gives no time reduction, since ToolTimeReduction has no entry for
            // None.
            return ToolType.None;
        }

        /// <summary>
        /// Collects a wild crop over one real day (32 points). cropType only labels the operation
        /// in the list, while res decides what the segments produce.
        /// </summary>
        private void StartCollectWild(ResourceType res, string cropType)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                // Wheat and Linen each have eight 4-point segments of 4, so a full 32-point run
                // yields up to 32 units.
                int duration = TimePointsPerRealDay;
                double now = gameState.CurrentTimePoints;

                int wage = PromptForWage("采集工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                GameOperation op = new GameOperation
                {
                    Type = "CollectWild",
                    Resource = res,
                    CropType = cropType,
                    StartTime = now,
                    Duration = duration,
                    SegmentIndex = 0,
                    LastSegmentTime = now,
                    Produced = new List<ResourceEntry>(),
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Validates and queues a build. Costs are paid at the start, the building is added on
        /// completion, and the costs are refunded if the wage cannot be paid then.
        /// </summary>
        private void StartBuild(BuildingType building)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                if (!BuildCosts.ContainsKey(building))
                {
                    MessageBox.Show("该建筑无成本定义");
                    return;
                }

                var cost = BuildCosts[building];
                var currentResources = gameState.Resources;
                // 面包载窑限制
                if (building == BuildingType.Bread)
                {
                    // Bread needs a free kiln: the number of bread bakes in progress must stay
                    // below the number of kilns. With 2 kilns and 2 bakes running, a third is
                    // refused.
                    int kilnCount = gameState.Buildings.Count(b => b == BuildingType.Kiln);
                    int breadBakingBusy = gameState.Operations.Count(op => op.Type == "Build" && op.Building == BuildingType.Bread);
                    if (breadBakingBusy >= kilnCount)
                    {
                        MessageBox.Show("所有窑都在使用中，请等待");
                        return;
                    }
                    // 还依赖铁桶
                    if (!gameState.Buildings.Contains(BuildingType.IronBucket) && !currentResources.ContainsKey(ResourceType.IronBucket))
                    {
                        // Reached when there is neither a built IronBucket nor an IronBucket key
                        // among the resources.
                        MessageBox.Show("需要铁桶");
                        return;
                    }
                }
                // Every cost is checked before the wage prompt, and resources are deducted only
                // after a valid wage, so cancelling leaves them untouched.
                foreach (var kv in cost)
                {
                    var type = kv.Key;
                    var amount = kv.Value;
                    if (!currentResources.ContainsKey(type) || currentResources[type] < amount)
                    {
                        MessageBox.Show($"资源不足：需要 {type} {amount}");
                        return;
                    }
                }

                double now = gameState.CurrentTimePoints;
                int duration = BuildDurations.ContainsKey(building) ? BuildDurations[building] : 1;

                int wage = PromptForWage("建造工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                foreach (var kv in cost)
                {
                    var type = kv.Key;
                    var amount = kv.Value;
                    currentResources[type] = currentResources[type] - amount;
                }
                gameState.Resources = currentResources;

                // Consumed keeps the paid costs so CheckCompletedOperations can refund them if the
                // wage fails at completion.
                GameOperation op = new GameOperation
                {
                    Type = "Build",
                    Building = building,
                    StartTime = now,
                    Duration = duration,
                    Consumed = cost.Select(kv => new ResourceEntry { Type = kv.Key, Amount = kv.Value }).ToList(),
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Queues one smelting batch: ore and coal are deducted now, and the metal is credited at
        /// completion, multiplied by the wage multiplier.
        /// </summary>
        private void StartSmelt(ResourceType ore)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                if (!SmeltRecipes.ContainsKey(ore))
                {
                    MessageBox.Show("不可冶炼该矿石");
                    return;
                }
                Tuple<ResourceType, int, int> recipe = SmeltRecipes[ore];
                ResourceType output = recipe.Item1;
                int batchDuration = recipe.Item3;

                string input = Microsoft.VisualBasic.Interaction.InputBox("请输入冶炼数量（最多100）", "数量", "1");
                if (!int.TryParse(input, out int quantity) || quantity < 1 || quantity > 100)
                {
                    MessageBox.Show("数量必须为1-100");
                    return;
                }

                // One coal per eight ore, rounded up: 1 to 8 ore need 1 coal, 9 need 2, and the
                // maximum of 100 needs 13.
                int coalNeeded = (quantity + 7) / 8;
                var res = gameState.Resources;
                if (!res.ContainsKey(ore) || res[ore] < quantity)
                {
                    MessageBox.Show($"没有足够的矿石，需要 {quantity}");
                    return;
                }
                if (!res.ContainsKey(ResourceType.Coal) || res[ResourceType.Coal] < coalNeeded)
                {
                    MessageBox.Show($"没有足够的煤炭，需要 {coalNeeded}");
                    return;
                }
                // Any one of BlastFurnace, Smelter or Kiln is enough to smelt.
                bool hasSmelter = gameState.Buildings.Contains(BuildingType.BlastFurnace) || gameState.Buildings.Contains(BuildingType.Smelter) || gameState.Buildings.Contains(BuildingType.Kiln);
                if (!hasSmelter)
                {
                    MessageBox.Show("需要熔炉或高炉");
                    return;
                }

                double now = gameState.CurrentTimePoints;

                // The whole batch takes batchDuration points, not quantity × batchDuration, so
                // the wage check uses that one span.
                int wage = PromptForWage("冶炼工资（0表示不支付）", now, batchDuration, out ResourceType currency);
                if (wage < 0) return;

                // Deducted only after the wage prompt succeeds; Consumed below records both
                // amounts for a refund if the wage fails later.
                res[ore] = res[ore] - quantity;
                res[ResourceType.Coal] = res[ResourceType.Coal] - coalNeeded;
                gameState.Resources = res;

                // Produced holds the unscaled amount. Example: 10 iron ore with a wage of 12 gives
                // multiplier 3 and credits 30 iron.
                GameOperation op = new GameOperation
                {
                    Type = "Smelt",
                    Resource = ore,
                    Amount = quantity,
                    StartTime = now,
                    Duration = batchDuration,
                    Consumed = new List<ResourceEntry> { new ResourceEntry { Type = ore, Amount = quantity }, new ResourceEntry { Type = ResourceType.Coal, Amount = coalNeeded } },
                    Produced = new List<ResourceEntry> { new ResourceEntry { Type = output, Amount = quantity } },
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Queues a crop growth operation after checking season, territory, latitude and seed. The
        /// harvest is credited when the operation completes.
        /// </summary>
        private void StartPlant(string crop)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                if (!CropData.ContainsKey(crop))
                {
                    MessageBox.Show("未知作物");
                    return;
                }

                // Item1 is the growth time in points and Item2 the required season, compared with
                // CurrentSeason below.
                var cropInfo = CropData[crop];
                int duration = cropInfo.Item1;
                Season plantingSeason = cropInfo.Item2;

                // 冬小麦例外：可以在秋季或冬季种植
                if (gameState.CurrentSeason != plantingSeason &&
                    !(crop == "冬小麦" && (gameState.CurrentSeason == Season.Autumn || gameState.CurrentSeason == Season.Winter)))
                {
                    MessageBox.Show($"{crop} 只能在 {plantingSeason} 季种植");
                    return;
                }

                if (gameState.PlayerNation.Territory.Count == 0)
                {
                    MessageBox.Show("没有领土，无法种植");
                    return;
                }

                // The player's latitude is taken from the mean row of all territory pixels, so a
                // widely spread territory is judged by its centre row.
                int avgY = (int)gameState.PlayerNation.Territory.Average(p => p.Y);
                if (!CanPlant(crop, avgY))
                {
                    MessageBox.Show("该纬度不能种植此作物");
                    return;
                }

                // 种子映射
                ResourceType seedType;
                // Any crop not named here falls through to cabbage seed; the CropData check above
                // already limits crop to its four keys.
                if (crop == "亚麻") seedType = ResourceType.SeedLinen;
                else if (crop == "春小麦") seedType = ResourceType.SeedWheatSpring;
                else if (crop == "冬小麦") seedType = ResourceType.SeedWheatWinter;
                else seedType = ResourceType.SeedCabbage;

                var res = gameState.Resources;
                if (!res.ContainsKey(seedType) || res[seedType] < 1)
                {
                    MessageBox.Show("没有种子");
                    return;
                }

                // Keeping seed halves the base harvest and adds 1 morale at completion; the choice
                // is stored in the operation's Amount field.
                DialogResult keepSeed = MessageBox.Show("是否留种50%给农民？\n是=留种（实际收获5，民心+1），否=全得（收获10）", "留种", MessageBoxButtons.YesNo);
                bool keepSeedFlag = keepSeed == DialogResult.Yes;

                double now = gameState.CurrentTimePoints;

                int wage = PromptForWage("种植工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                // One seed is spent after the wage is accepted and is refunded through Consumed if
                // the wage fails at completion.
                res[seedType] = res[seedType] - 1;
                gameState.Resources = res;

                // Amount is a flag here, not a quantity: 1 means seed is kept and 0 means full
                // harvest.
                GameOperation op = new GameOperation
                {
                    Type = "Plant",
                    CropType = crop,
                    StartTime = now,
                    Duration = duration,
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency,
                    Consumed = new List<ResourceEntry> { new ResourceEntry { Type = seedType, Amount = 1 } },
                    Amount = keepSeedFlag ? 1 : 0
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Queues a 20-point hunt with no inputs; meat, leather and the animal counters are added
        /// on completion.
        /// </summary>
        private void StartHunt(string animal)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                double now = gameState.CurrentTimePoints;
                int duration = 20;

                int wage = PromptForWage("狩猎工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                GameOperation op = new GameOperation
                {
                    Type = "Hunt",
                    ActionName = animal,
                    StartTime = now,
                    Duration = duration,
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Queues a 4-point operation whose MoraleActions effect is applied only when it completes,
        /// not when it starts.
        /// </summary>
        private void StartMoraleAction(string action)
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;

                if (!MoraleActions.ContainsKey(action)) return;

                double now = gameState.CurrentTimePoints;
                int duration = 4;

                int wage = PromptForWage("指标操作工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                GameOperation op = new GameOperation
                {
                    Type = "Morale",
                    ActionName = action,
                    StartTime = now,
                    Duration = duration,
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Casts coins from metal: each unit of copper, aluminium or silver gives 5 coins of the
        /// chosen kind, credited when the 1-point operation ends.
        /// </summary>
        private void StartCastCoin()
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(false)) return;
                if (!gameState.HasCoinMold)
                {
                    MessageBox.Show("需要先铸造铸币模具");
                    return;
                }

                // Closing the dialog returns Cancel, which selects silver like the Cancel button.
                DialogResult coinChoice = MessageBox.Show("选择货币类型:\n是=铜币, 否=铝币, 取消=银币", "铸币", MessageBoxButtons.YesNoCancel);
                ResourceType coinMetal;
                if (coinChoice == DialogResult.Yes) coinMetal = ResourceType.CoinCopper;
                else if (coinChoice == DialogResult.No) coinMetal = ResourceType.CoinAluminum;
                else if (coinChoice == DialogResult.Cancel) coinMetal = ResourceType.CoinSilver;
                else return;

                ResourceType needed = coinMetal == ResourceType.CoinCopper ? ResourceType.Copper :
                                      coinMetal == ResourceType.CoinAluminum ? ResourceType.Aluminum : ResourceType.Silver;
                var res = gameState.Resources;
                // An early check for at least one unit, so a missing metal is reported before the
                // quantity prompt; the exact quantity is checked after it.
                if (!res.ContainsKey(needed) || res[needed] < 1)
                {
                    MessageBox.Show($"需要1单位 {needed}");
                    return;
                }

                string input = Microsoft.VisualBasic.Interaction.InputBox("请输入铸币数量（每次最多10）", "数量", "1");
                if (!int.TryParse(input, out int quantity) || quantity < 1 || quantity > 10)
                {
                    MessageBox.Show("数量必须为1-10");
                    return;
                }
                if (res[needed] < quantity)
                {
                    MessageBox.Show($"金属不足，需要 {quantity} 单位");
                    return;
                }

                // No wage is asked, so completion costs nothing, and CanAffordWage counts these
                // coins as income for other wages falling due after this operation.
                double now = gameState.CurrentTimePoints;
                int duration = 1;

                // 约定铸币不支付工资
                res[needed] = res[needed] - quantity;
                gameState.Resources = res;

                // Example: casting 3 units gives 15 coins. Amount and Produced carry the same
                // number.
                GameOperation op = new GameOperation
                {
                    Type = "CastCoin",
                    Resource = coinMetal,
                    Amount = quantity * 5,
                    StartTime = now,
                    Duration = duration,
                    Produced = new List<ResourceEntry> { new ResourceEntry { Type = coinMetal, Amount = quantity * 5 } },
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay
                };
                gameState.Operations.Add(op);
                RecordActionStart(false);
                UpdateUI();
            }
        }

        /// <summary>
        /// Starts a war at once, with no timed operation, against a nation named by the player. The
        /// troop and pay promise is settled later by CheckWarPayment.
        /// </summary>
        private void DeclareWar()
        {
            lock (stateLock)
            {
                // Only one enemy at a time; Attack needs CurrentEnemy, and a victory clears it.
                if (gameState.CurrentEnemy != null)
                {
                    MessageBox.Show("已经在战争中");
                    return;
                }

                if (gameState.AllNations.Count <= 1)
                {
                    MessageBox.Show("没有其他国家");
                    return;
                }

                string enemy = Microsoft.VisualBasic.Interaction.InputBox("输入敌方国家名称", "宣战", "");
                if (string.IsNullOrEmpty(enemy)) return;
                // Matching is by exact name, and the player's own nation is excluded; with
                // duplicate names the first match wins.
                var targetNation = gameState.AllNations.FirstOrDefault(n => n.Name == enemy && n != gameState.PlayerNation);
                if (targetNation == null)
                {
                    MessageBox.Show("国家不存在");
                    return;
                }

                // 询问士兵数量
                string troopsInput = Microsoft.VisualBasic.Interaction.InputBox("出兵人数", "宣战", "100");
                if (!int.TryParse(troopsInput, out int troops) || troops < 1)
                    return;

                // 询问每人军饷
                string payInput = Microsoft.VisualBasic.Interaction.InputBox("每人军饷（货币数）", "宣战", "5");
                if (!int.TryParse(payInput, out int payPerTroop) || payPerTroop < 0)
                    return;

                // WarDeclarationTime starts the 720-point countdown (180 game days) that
                // CheckWarPayment waits for.
                gameState.CurrentEnemy = enemy;
                gameState.SurrenderProgress = 0;
                gameState.WarDeclarationTime = gameState.CurrentTimePoints;
                gameState.TroopsSent = troops;
                gameState.PayPerTroopPromised = payPerTroop;

                MessageBox.Show($"对 {enemy} 宣战！出兵 {troops}，每人军饷 {payPerTroop}");
                // This counts toward the militarism check but not toward the round's action limit,
                // since neither CanStartNewAction nor RecordActionStart is called here.
                gameState.WarStartTimes.Add(gameState.CurrentTimePoints);
            }
        }

        /// <summary>
        /// Queues a 28-point preparation that only logs a message on completion; it is refused
        /// while a war is running.
        /// </summary>
        private void PrepareWar()
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(true)) return;

                if (gameState.CurrentEnemy != null)
                {
                    MessageBox.Show("已经在战争中，无法同时备战另一场");
                    return;
                }

                double now = gameState.CurrentTimePoints;
                int duration = 28;

                int wage = PromptForWage("备战工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                GameOperation op = new GameOperation
                {
                    Type = "PrepareWar",
                    StartTime = now,
                    Duration = duration,
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(true);
                UpdateUI();
            }
        }

        /// <summary>
        /// Queues a 40-point attack on the current enemy. Each completed attack adds 15 to the
        /// surrender progress, so seven of them (105) win the war.
        /// </summary>
        private void Attack()
        {
            lock (stateLock)
            {
                if (!CanStartNewAction(true)) return;

                if (gameState.CurrentEnemy == null)
                {
                    MessageBox.Show("没有宣战");
                    return;
                }

                double now = gameState.CurrentTimePoints;
                int duration = 40;

                int wage = PromptForWage("进攻工资（0表示不支付）", now, duration, out ResourceType currency);
                if (wage < 0) return;

                GameOperation op = new GameOperation
                {
                    Type = "Attack",
                    EnemyNation = gameState.CurrentEnemy,
                    StartTime = now,
                    Duration = duration,
                    RealStartTime = (DateTime.UtcNow - gameState.RealStartTime).TotalDays * TimePointsPerRealDay,
                    WageAmount = wage,
                    WageCurrency = currency
                };
                gameState.Operations.Add(op);
                RecordActionStart(true);
                UpdateUI();
            }
        }

        /// <summary>
        /// Switches the policy and applies its one-time effect; picking the policy already in force
        /// does nothing.
        /// </summary>
        private void ChangePolicy(object sender, EventArgs e)
        {
            // DropDownList style and SelectedIndex 0 set in InitializeComponent make sure an item
            // is always selected.
            string newPolicy = cmbPolicy.SelectedItem.ToString();
            lock (stateLock)
            {
                if (gameState.Policy == newPolicy) return;
                gameState.Policy = newPolicy;
                if (PolicyEffects.ContainsKey(newPolicy))
                    PolicyEffects[newPolicy].Invoke(gameState);
                UpdateUI();
                MessageBox.Show($"政策已改为: {newPolicy}");
            }
        }
        #endregion

        #region 游戏时间与操作更新
        /// <summary>
        /// Each tick derives game time from the real clock and, if time has moved forward, runs
        /// every game rule for the span since the previous tick.
        /// </summary>
        private void UpdateGameTime(object sender, EventArgs e)
        {
            lock (stateLock)
            {
                // Game time is real time since RealStartTime times 32, so one real second adds
                // about 0.00037 points and a 4-point segment takes three real hours.
                double realDays = (DateTime.UtcNow - gameState.RealStartTime).TotalDays;
                double gameTimePoints = realDays * TimePointsPerRealDay;  // 32游戏时间点 = 1真实天
                // Time only moves forward.
                if (gameTimePoints > gameState.CurrentTimePoints)
                {
                    double oldTime = gameState.CurrentTimePoints;
                    gameState.CurrentTimePoints = gameTimePoints;

                    // 更新轮次（每32游戏时间点重置一次）
                    if (gameState.CurrentTimePoints - gameState.RoundResetTime >= TimePointsPerRealDay)
                    {
                        // The round restarts from the current time rather than adding 32, so each
                        // round lasts at least 32 points; UpdateMaxActions then sets the new cap.
                        gameState.RoundResetTime = gameState.CurrentTimePoints;
                        gameState.ActionsUsedThisRound = 0;
                        gameState.UpdateMaxActions();
                    }

                    // Segment production runs before completion checks, so segments due in the
                    // tick when a collection ends are still credited before it is removed.
                    UpdateSeason();
                    ProcessSegmentProductions(oldTime, gameTimePoints);
                    // oldTime and gameTimePoints bound the window (oldTime, new] that decides
                    // which operations complete in this tick.
                    CheckCompletedOperations(oldTime, gameTimePoints);

                    CheckConstructionAbuse();
                    CheckMilitarismAbuse();
                    CheckWeakRuler(oldTime);
                    CheckPowerfulMinisters();
                    CheckAutoProduction();
                    CheckRandomEvent();
                    CheckWarPayment();

                    UpdateUI();
                }
            }
        }

        /// <summary>
        /// Settles the war pay promise once, 720 points after a declaration, then marks it done
        /// with -1.
        /// </summary>
        private void CheckWarPayment()
        {
            if (gameState.WarDeclarationTime < 0) return;
            double paymentDue = TimePointsPerGameDay * 180;
            if (gameState.CurrentTimePoints - gameState.WarDeclarationTime >= paymentDue)
            {
                // Example: 100 troops at 5 coins each cost 500. When paid, military morale rises
                // by 25 and prestige by 10, each capped at 100.
                int totalPayment = gameState.TroopsSent * gameState.PayPerTroopPromised;
                bool paid = false;
                // The whole sum must come from one coin type, tried in the order copper,
                // aluminium, silver. A promise of 0 makes the total 0, which skips payment and
                // takes the failure branch.
                if (totalPayment > 0)
                {
                    if (gameState.CoinCopperAmount >= totalPayment) { gameState.CoinCopperAmount -= totalPayment; paid = true; }
                    else if (gameState.CoinAluminumAmount >= totalPayment) { gameState.CoinAluminumAmount -= totalPayment; paid = true; }
                    else if (gameState.CoinSilverAmount >= totalPayment) { gameState.CoinSilverAmount -= totalPayment; paid = true; }
                }
                if (paid)
                {
                    gameState.MilitaryMorale = Math.Min(100, gameState.MilitaryMorale + 5 * gameState.PayPerTroopPromised);
                    gameState.Prestige = Math.Min(100, gameState.Prestige + 2 * gameState.PayPerTroopPromised);
                    AddEventLog($"军饷支付成功，军心+{5 * gameState.PayPerTroopPromised}，威望+{2 * gameState.PayPerTroopPromised}");
                }
                else
                {
                    gameState.MilitaryMorale = Math.Max(0, gameState.MilitaryMorale - 50);
                    gameState.Prestige = Math.Max(0, gameState.Prestige - 50);
                    AddEventLog("军饷支付失败，军心-50，威望-50");
                }
                // Resetting to -1 makes the first check in this method skip until the next
                // declaration.
                gameState.WarDeclarationTime = -1; // 标记已检查
            }
        }

        /// <summary>
        /// Derives the season from total game days: 90 days per season cycling through four.
        /// Example: 400 points are 100 days, which gives index 1; 1440 points give index 0 again.
        /// </summary>
        private void UpdateSeason()
        {
            double days = gameState.CurrentTimePoints / TimePointsPerGameDay;
            int seasonIndex = (int)(days / SeasonLength) % 4;
            Season newSeason = (Season)seasonIndex;
            if (newSeason != gameState.CurrentSeason)
            {
                gameState.CurrentSeason = newSeason;
                AddEventLog($"季节变为 {newSeason}");
            }
        }

        /// <summary>
        /// Credits collection output in 4-point segments, measured from each operation's
        /// LastSegmentTime.
        /// </summary>
        private void ProcessSegmentProductions(double oldTime, double newTime)
        {
            foreach (var op in gameState.Operations.Where(o => o.Type == "Collect" || o.Type == "CollectWild"))
            {
                double elapsed = newTime - op.LastSegmentTime;
                // Only whole segments count. Example: 9.5 points elapsed give 2 segments, and
                // LastSegmentTime advances by 8 so the remaining 1.5 carry over.
                int segmentsDue = (int)(elapsed / 4.0);
                if (segmentsDue > 0)
                {
                    var outputs = CollectSegmentOutput.ContainsKey(op.Resource) ? CollectSegmentOutput[op.Resource] : null;
                    if (outputs != null)
                    {
                        for (int i = 0; i < segmentsDue; i++)
                        {
                            int idx = op.SegmentIndex + i;
                            // Segments beyond the end of the output list add nothing, but
                            // SegmentIndex still advances.
                            if (idx < outputs.Count)
                            {
                                int amount = outputs[idx];
                                var res = gameState.Resources;
                                res[op.Resource] = res[op.Resource] + amount;
                                gameState.Resources = res;
                                if (op.Produced == null) op.Produced = new List<ResourceEntry>();
                                op.Produced.Add(new ResourceEntry { Type = op.Resource, Amount = amount });
                            }
                        }
                    }
                    op.SegmentIndex += segmentsDue;
                    op.LastSegmentTime += segmentsDue * 4;
                }
            }
        }

        private void CheckCompletedOperations(double oldTime, double newTime)
        {
            // Operations ending in (oldTime, newTime] complete; since each tick starts where the
            // previous one ended, each operation falls in exactly one window. ToList takes a
            // snapshot so operations can be removed inside the loop.
            var completedOps = gameState.Operations.Where(op => op.EndTime <= newTime && op.EndTime > oldTime).ToList();
            foreach (var op in completedOps)
            {
                // 工资支付检查
                if (op.WageAmount > 0)
                {
                    int balance = op.WageCurrency == ResourceType.CoinCopper ? gameState.CoinCopperAmount :
                                  op.WageCurrency == ResourceType.CoinAluminum ? gameState.CoinAluminumAmount :
                                  gameState.CoinSilverAmount;
                    // A wage that cannot be paid cancels the operation: morale and prestige drop
                    // by 50, Consumed inputs are refunded, and nothing is produced. Output already
                    // credited by collection segments stays, since collections record no Consumed
                    // entries.
                    if (balance < op.WageAmount)
                    {
                        AddEventLog($"工资支付失败，{op.WageCurrency}不足，操作取消，民心-50，威望-50");
                        gameState.Morale = Math.Max(0, gameState.Morale - 50);
                        gameState.Prestige = Math.Max(0, gameState.Prestige - 50);
                        // 退还操作中已消耗的资源
                        if (op.Consumed != null)
                        {
                            var refundRes = gameState.Resources;
                            foreach (var kv in op.Consumed)
                            {
                                refundRes[kv.Type] = refundRes[kv.Type] + kv.Amount;
                            }
                            gameState.Resources = refundRes;
                        }
                        // Removed here because the continue below skips the removal at the end of
                        // the loop.
                        gameState.Operations.Remove(op);
                        continue;
                    }
                    else
                    {
                        if (op.WageCurrency == ResourceType.CoinCopper) gameState.CoinCopperAmount -= op.WageAmount;
                        else if (op.WageCurrency == ResourceType.CoinAluminum) gameState.CoinAluminumAmount -= op.WageAmount;
                        else gameState.CoinSilverAmount -= op.WageAmount;
                        gameState.Morale = Math.Min(100, gameState.Morale + 1);
                        gameState.Prestige = Math.Min(100, gameState.Prestige + 1);
                    }
                }
                // Integer division: wages 0–4 give multiplier 1, 5–9 give 2, and 12 gives 3. It
                // scales the outputs of the Build, Smelt, Plant and Hunt cases below.
                int wageMultiplier = 1 + op.WageAmount / 5;
                switch (op.Type)
                {
                    case "Collect":
                    case "CollectWild":
                        break;
                    case "Build":
                        gameState.Buildings.Add(op.Building);
                        if (BuildEffects.ContainsKey(op.Building))
                            BuildEffects[op.Building].Invoke(gameState);
                        // Tool items are counted in gameState.Tools when built;
                        // GetBestToolForResource reads those counts.
                        ToolType tool = ToolType.None;
                        if (op.Building == BuildingType.StoneAxe) tool = ToolType.StoneAxe;
                        else if (op.Building == BuildingType.StonePickaxe) tool = ToolType.StonePickaxe;
                        else if (op.Building == BuildingType.IronAxe) tool = ToolType.IronAxe;
                        else if (op.Building == BuildingType.IronPickaxe) tool = ToolType.IronPickaxe;
                        else if (op.Building == BuildingType.Saw) tool = ToolType.Saw;
                        else if (op.Building == BuildingType.Drill) tool = ToolType.Drill;
                        if (tool != ToolType.None)
                        {
                            if (!gameState.Tools.ContainsKey(tool)) gameState.Tools[tool] = 0;
                            gameState.Tools[tool] = gameState.Tools[tool] + 1;
                        }
                        // FermentedDough gives 10 per wage multiplier and Bread 1 per multiplier,
                        // on top of being listed as buildings.
                        if (op.Building == BuildingType.FermentedDough)
                        {
                            int baseAmount = 10;
                            int amount = baseAmount * wageMultiplier;
                            var res = gameState.Resources;
                            res[ResourceType.FermentedDough] = res[ResourceType.FermentedDough] + amount;
                            gameState.Resources = res;
                        }
                        else if (op.Building == BuildingType.Bread)
                        {
                            int baseAmt = 1;
                            int amt = baseAmt * wageMultiplier;
                            var res = gameState.Resources;
                            res[ResourceType.Bread] = res[ResourceType.Bread] + amt;
                            gameState.Resources = res;
                        }
                        break;
                    case "Smelt":
                        if (op.Produced != null)
                        {
                            foreach (var item in op.Produced)
                            {
                                int qty = item.Amount * wageMultiplier;
                                var res = gameState.Resources;
                                res[item.Type] = res[item.Type] + qty;
                                gameState.Resources = res;
                            }
                        }
                        break;
                    // Both wheat kinds harvest plain Wheat. Example: a full harvest with a wage of
                    // 5 gives 20, and with seed kept 10.
                    case "Plant":
                        ResourceType crop = op.CropType == "亚麻" ? ResourceType.Linen :
                                     op.CropType == "春小麦" ? ResourceType.Wheat :
                                     op.CropType == "冬小麦" ? ResourceType.Wheat :
                                     ResourceType.Cabbage;
                        // The normal harvest is 10. Keeping seed gives 5 instead, plus morale +1.
                        // Both are scaled by the wage multiplier.
                        int baseYield = 10;
                        int yield = baseYield * wageMultiplier;
                        if (op.Amount == 1) yield = 5 * wageMultiplier;
                        var resPlant = gameState.Resources;
                        resPlant[crop] = resPlant[crop] + yield;
                        gameState.Resources = resPlant;
                        if (op.Amount == 1)
                            gameState.Morale = Math.Min(100, gameState.Morale + 1);
                        AddEventLog($"收获 {yield} {crop}");
                        break;
                    case "Hunt":
                        // Boar gives 10 pork per multiplier and one pig; bison gives 20 beef and 5
                        // leather per multiplier and one cow.
                        if (op.ActionName == "野猪")
                        {
                            gameState.Pigs += 1;
                            var resHunt = gameState.Resources;
                            resHunt[ResourceType.Pork] = resHunt[ResourceType.Pork] + 10 * wageMultiplier;
                            gameState.Resources = resHunt;
                        }
                        else if (op.ActionName == "野牛")
                        {
                            gameState.Cows += 1;
                            var resHunt = gameState.Resources;
                            resHunt[ResourceType.Beef] = resHunt[ResourceType.Beef] + 20 * wageMultiplier;
                            resHunt[ResourceType.Leather] = resHunt[ResourceType.Leather] + 5 * wageMultiplier;
                            gameState.Resources = resHunt;
                        }
                        break;
                    case "Morale":
                        if (MoraleActions.ContainsKey(op.ActionName))
                            MoraleActions[op.ActionName].Invoke(gameState);
                        break;
                    // Coins go into the coin counters rather than Resources; coins from casting
                    // are not scaled by a wage multiplier.
                    case "CastCoin":
                        if (op.Produced != null)
                        {
                            foreach (var item in op.Produced)
                            {
                                if (item.Type == ResourceType.CoinCopper) gameState.CoinCopperAmount += item.Amount;
                                else if (item.Type == ResourceType.CoinAluminum) gameState.CoinAluminumAmount += item.Amount;
                                else if (item.Type == ResourceType.CoinSilver) gameState.CoinSilverAmount += item.Amount;
                            }
                        }
                        break;
                    case "PrepareWar":
                        AddEventLog("备战完成，可以宣战了");
                        break;
                    // Progress goes up by 15 per completed attack: six attacks reach 90, and the
                    // seventh reaches 105, ends the war and resets the progress to 0.
                    case "Attack":
                        gameState.SurrenderProgress += 15;
                        if (gameState.SurrenderProgress >= 100)
                        {
                            AddEventLog("战争胜利，敌方投降");
                            gameState.CurrentEnemy = null;
                            gameState.SurrenderProgress = 0;
                        }
                        else
                        {
                            AddEventLog($"进攻成功，敌方投降进度 {gameState.SurrenderProgress}%");
                        }
                        break;
                }
                gameState.Operations.Remove(op);
            }
        }

        /// <summary>
        /// Every 112 points (28 game days), counts the action starts in the last 112 points and
        /// penalises any excess over a population-based quota. Older start times are then dropped.
        /// </summary>
        private void CheckConstructionAbuse()
        {
            double now = gameState.CurrentTimePoints;
            double interval = TimePointsPerGameDay * 28;
            if (now - gameState.LastConstructionCheckTime >= interval)
            {
                double cutoff = now - interval;
                int actionsInInterval = gameState.ActionStartTimes.Count(t => t >= cutoff);
                // Quota is population / 20: 100 people allow 5, 7 under 无为而治 and 2 under 军功爵制.
                int perPersonThreshold = gameState.Population / 20;
                if (gameState.Policy == "无为而治") perPersonThreshold += 2;
                else if (gameState.Policy == "军功爵制") perPersonThreshold -= 3;
                if (actionsInInterval > perPersonThreshold)
                {
                    int excess = actionsInInterval - perPersonThreshold;
                    int moralePenalty = 0, prestigePenalty = 0;
                    // Penalties grow in tiers. An excess of 7 costs 5 + 2·2 = 9 morale and 1
                    // prestige; an excess of 12 costs 15 + 2·4 = 23 morale and 5 + 2·2 = 9
                    // prestige.
                    if (excess <= 5) moralePenalty = excess;
                    else if (excess <= 10) { moralePenalty = 5 + (excess - 5) * 2; prestigePenalty = (excess - 5) / 2; }
                    else { moralePenalty = 15 + (excess - 10) * 4; prestigePenalty = 5 + (excess - 10) * 2; }
                    gameState.Morale = Math.Max(0, gameState.Morale - moralePenalty);
                    gameState.Prestige = Math.Max(0, gameState.Prestige - prestigePenalty);
                    AddEventLog($"大兴土木！过去3.5天内进行了 {actionsInInterval} 次行动，超出上限 {perPersonThreshold}，民心-{moralePenalty}，威望-{prestigePenalty}");
                }
                gameState.ActionStartTimes.RemoveAll(t => t < cutoff);
                gameState.LastConstructionCheckTime = now;
            }
        }

        /// <summary>
        /// Every 480 points (120 game days), counts war starts in that window and penalises each
        /// one above the policy's allowance.
        /// </summary>
        private void CheckMilitarismAbuse()
        {
            double now = gameState.CurrentTimePoints;
            double interval = TimePointsPerGameDay * 120;
            if (now - gameState.LastMilitarismCheckTime >= interval)
            {
                double cutoff = now - interval;
                int warActionsInInterval = gameState.WarStartTimes.Count(t => t >= cutoff);
                int allowedThreshold = 2;
                // Default allowance is 2. 无为而治 allows 1, and 军功爵制 allows any number. Example: 4
                // war starts under the default give an excess of 2, costing 10 morale, 6 military
                // morale and 4 prestige.
                if (gameState.Policy == "无为而治") allowedThreshold = 1;
                else if (gameState.Policy == "军功爵制") allowedThreshold = int.MaxValue;
                if (warActionsInInterval > allowedThreshold)
                {
                    int excess = warActionsInInterval - allowedThreshold;
                    int moralePenalty = excess * 5;
                    int militaryMoralePenalty = excess * 3;
                    int prestigePenalty = excess * 2;
                    gameState.Morale = Math.Max(0, gameState.Morale - moralePenalty);
                    gameState.MilitaryMorale = Math.Max(0, gameState.MilitaryMorale - militaryMoralePenalty);
                    gameState.Prestige = Math.Max(0, gameState.Prestige - prestigePenalty);
                    AddEventLog($"穷兵黩武！过去15天内进行了 {warActionsInInterval} 次战争，超出{allowedThreshold}次，民心-{moralePenalty}，军心-{militaryMoralePenalty}，威望-{prestigePenalty}");
                }
                gameState.WarStartTimes.RemoveAll(t => t < cutoff);
                gameState.LastMilitarismCheckTime = now;
            }
        }

        private void CheckWeakRuler(double oldTime)
        {
            // The weak-ruler state holds while prestige is below 50, or under 无为而治 once game time
            // passes 4380 points; otherwise the flag is cleared.
            if (gameState.Prestige < 50 || (gameState.Policy == "无为而治" && gameState.CurrentTimePoints > 4380))
            {
                if (!gameState.WeakRuler)
                {
                    // Entering the state costs 10 prestige and 5 military morale once; after that,
                    // the ongoing losses are counted from this start time.
                    gameState.WeakRuler = true;
                    gameState.WeakRulerStartTime = (int)gameState.CurrentTimePoints;
                    gameState.Prestige = Math.Max(0, gameState.Prestige - 10);
                    gameState.MilitaryMorale = Math.Max(0, gameState.MilitaryMorale - 5);
                    AddEventLog("软弱无能触发，威望-10，军心-5");
                }
                else
                {
                    // Only the 120-point periods completed since the previous tick are charged, so
                    // after 240 points the totals lost are prestige −4 and military morale −1.
                    int passed = (int)((gameState.CurrentTimePoints - gameState.WeakRulerStartTime) / 120.0);
                    int passedBefore = (int)((oldTime - gameState.WeakRulerStartTime) / 120.0);
                    int prestigeLoss = (passed - passedBefore) * 2;
                    int militaryLoss = passed / 2 - passedBefore / 2;
                    gameState.Prestige = Math.Max(0, gameState.Prestige - prestigeLoss);
                    gameState.MilitaryMorale = Math.Max(0, gameState.MilitaryMorale - militaryLoss);
                }
            }
            else gameState.WeakRuler = false;
        }

        /// <summary>
        /// While Power is below 30, each tick has a 10% chance of setting the flag, so it tends to
        /// appear within a few seconds; Power of 30 or more clears it.
        /// </summary>
        private void CheckPowerfulMinisters()
        {
            if (gameState.Power < 30)
            {
                if (!gameState.PowerfulMinisters && new Random().Next(100) < 10)
                {
                    gameState.PowerfulMinisters = true;
                    AddEventLog("权臣当道！权力被架空");
                }
            }
            else gameState.PowerfulMinisters = false;
        }

        private void CheckAutoProduction()
        {
        }

        /// <summary>
        /// At most one roll per game day (4 points, three real hours), with a 5% chance of an
        /// event.
        /// </summary>
        private void CheckRandomEvent()
        {
            int days = (int)(gameState.CurrentTimePoints / TimePointsPerGameDay);
            if (days > gameState.LastEventDay)
            {
                gameState.LastEventDay = days;
                if (new Random().Next(100) < 5) TriggerRandomEvent();
            }
        }

        /// <summary>
        /// Picks one event text at random and applies its effect by matching a keyword in that
        /// text.
        /// </summary>
        private void TriggerRandomEvent()
        {
            string[] events = { "丰收: 民心+5", "瘟疫: 人口-10, 民心-5", "野兽袭击: 军心-5", "发现矿脉: 获得10铁矿", "工匠改进: 工具效率提升（暂未实现）" };
            string e = events[new Random().Next(events.Length)];
            if (e.Contains("丰收")) gameState.Morale = Math.Min(100, gameState.Morale + 5);
            else if (e.Contains("瘟疫"))
            {
                gameState.Population = Math.Max(0, gameState.Population - 10);
                gameState.Morale = Math.Max(0, gameState.Morale - 5);
            }
            else if (e.Contains("野兽")) gameState.MilitaryMorale = Math.Max(0, gameState.MilitaryMorale - 5);
            else if (e.Contains("矿脉"))
            {
                var resources = gameState.Resources;
                resources[ResourceType.IronOre] = resources[ResourceType.IronOre] + 10;
                gameState.Resources = resources;
            }
            AddEventLog("随机事件: " + e);
        }

        /// <summary>
        /// Calls from another thread are sent to the UI thread. Each message goes to the text log
        /// with the local clock time and to the top of lbEvents.
        /// </summary>
        private void AddEventLog(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(AddEventLog), message);
                return;
            }
            txtEventLog.AppendText($"{DateTime.Now:HH:mm:ss} {message}\r\n");
            // Newest first; the list keeps at most 20 entries.
            lbEvents.Items.Insert(0, message);
            while (lbEvents.Items.Count > 20) lbEvents.Items.RemoveAt(20);
        }

        private string FormatDate(double timePoints)
        {
            // 1 游戏天 = 4 时间点，每年360天，每月30天
            int totalDays = (int)(timePoints / TimePointsPerGameDay);   // 游戏天数
            // Years have 360 days and months 30. Example: 1445 points are 361 game days, giving
            // year 2, month 1, day 2, and 1445 % 4 = 1 selects 06Z.
            int year = 1 + totalDays / 360;
            int dayOfYear = totalDays % 360;
            int month = 1 + dayOfYear / 30;
            int day = 1 + dayOfYear % 30;
            int quarterDayIndex = (int)timePoints % TimePointsPerGameDay;
            string timeStr;
            switch (quarterDayIndex)
            {
                case 0: timeStr = "00Z"; break;
                case 1: timeStr = "06Z"; break;
                case 2: timeStr = "12Z"; break;
                case 3: timeStr = "18Z"; break;
                default: timeStr = "00Z"; break;
            }
            return $"{year}年{month}月{day}日 {timeStr}";
        }

        /// <summary>
        /// Refreshes every label and list from gameState, sending the call to the UI thread when
        /// needed.
        /// </summary>
        private void UpdateUI()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(UpdateUI));
                return;
            }
            lblTime.Text = $"游戏时间: {FormatDate(gameState.CurrentTimePoints)}";
            lblPop.Text = $"人口: {gameState.Population}/{gameState.MaxPopulation}";
            lblMorale.Text = $"民心:{gameState.Morale} 军心:{gameState.MilitaryMorale} 威望:{gameState.Prestige} 权利:{gameState.Power}";
            lblPolicy.Text = $"政策: {gameState.Policy}";
            lblActions.Text = $"本轮可用行动: {gameState.MaxActionsPerRound - gameState.ActionsUsedThisRound}/{gameState.MaxActionsPerRound}";
            lblCoin.Text = $"铜币:{gameState.CoinCopperAmount} 铝币:{gameState.CoinAluminumAmount} 银币:{gameState.CoinSilverAmount} 通胀:{gameState.InflationRate}%";
            lblSeason.Text = $"季节: {gameState.CurrentSeason}";

            lbResources.Items.Clear();
            // Resources are sorted by type, and entries with zero or less are hidden.
            foreach (var r in gameState.ResourceList.OrderBy(r => r.Type))
                if (r.Amount > 0) lbResources.Items.Add($"{r.Type}: {r.Amount}");

            lbOperations.Items.Clear();
            foreach (var op in gameState.Operations)
            {
                // Remaining points are EndTime minus now, shown to one decimal place.
                double remaining = op.EndTime - gameState.CurrentTimePoints;
                string name = "";
                if (op.Type == "Collect") name = $"采 {op.Resource} 剩 {remaining:F1}点";
                else if (op.Type == "CollectWild") name = $"采野 {op.CropType} 剩 {remaining:F1}点";
                else if (op.Type == "Build") name = $"建 {op.Building} 剩 {remaining:F1}点";
                else if (op.Type == "Smelt") name = $"炼 {op.Resource} 剩 {remaining:F1}点";
                else if (op.Type == "Plant") name = $"种 {op.CropType} 剩 {remaining:F1}点";
                else if (op.Type == "Hunt") name = $"猎 {op.ActionName} 剩 {remaining:F1}点";
                else if (op.Type == "Morale") name = $"{op.ActionName} 剩 {remaining:F1}点";
                else if (op.Type == "CastCoin") name = $"铸币 剩 {remaining:F1}点";
                else if (op.Type == "PrepareWar") name = $"备战 剩 {remaining:F1}点";
                else if (op.Type == "Attack") name = $"进攻 剩 {remaining:F1}点";
                else name = $"{op.Type} 剩 {remaining:F1}点";
                lbOperations.Items.Add(name);
            }

            lbBuildings.Items.Clear();
            foreach (var g in gameState.Buildings.GroupBy(b => b))
                lbBuildings.Items.Add($"{g.Key} x{g.Count()}");

            lbNations.Items.Clear();
            // During setup the nations come from initNations, afterwards from
            // gameState.AllNations.
            if (initializationMode)
            {
                foreach (var n in initNations)
                {
                    string status = n.IsHuman ? "玩家" : (n.IsColony ? "殖民地" : "AI");
                    lbNations.Items.Add($"{n.Name} {status} 领土:{n.Territory.Count}");
                }
            }
            else
            {
                foreach (var n in gameState.AllNations)
                {
                    string status = n.IsHuman ? "玩家" : (n.IsColony ? "殖民地" : "AI");
                    lbNations.Items.Add($"{n.Name} {status} 领土:{n.Territory.Count}");
                }
            }
        }

        /// <summary>
        /// Writes the whole GameState as JSON to save.json in the working directory.
        /// </summary>
        private void SaveGame(object sender, EventArgs e)
        {
            lock (stateLock)
            {
                // The length limit is raised because territories are stored as point lists, and a
                // map of millions of pixels can exceed the serializer's default limit.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string json = ser.Serialize(gameState);
                File.WriteAllText("save.json", json);
                MessageBox.Show("游戏已保存");
            }
        }

        /// <summary>
        /// Replaces gameState with the contents of save.json and moves the real-time origin so the
        /// clock continues from the saved game time.
        /// </summary>
        private void LoadGame(object sender, EventArgs e)
        {
            if (!File.Exists("save.json")) { MessageBox.Show("无存档"); return; }
            lock (stateLock)
            {
                try
                {
                    string json = File.ReadAllText("save.json");
                    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    gameState = ser.Deserialize<GameState>(json);
                    // PlayerNation is found again by IsHuman in the loaded AllNations. First
                    // throws when no nation is human, and the catch below reports that.
                    gameState.PlayerNation = gameState.AllNations.First(n => n.IsHuman);
                    // The real clock is set back by the saved game time, so time goes on from the
                    // saved point.
                    gameState.RealStartTime = DateTime.UtcNow.AddDays(-gameState.CurrentTimePoints / TimePointsPerRealDay);
                    UpdateUI();
                    MessageBox.Show("游戏已加载");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"加载失败: {ex.Message}");
                }
            }
        }
        #endregion
    }
}
