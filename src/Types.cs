/*
 * Declares int-backed enums for resources, buildings, seasons and tools, each numbered from zero
 * in declaration order, so inserting a member renumbers every later one. Names such as StoneAxe
 * recur across enums, but their numbers do not line up.
 */
namespace CivilizationGame
{
    /// <summary>
    /// The group comments only order the members, and no value marks where a group ends.
    /// </summary>
    public enum ResourceType
    {
        // Raw resources
        Wood, Stone, Clay, Coal, Sand, Lime,
        IronOre, CopperOre, AluminumOre, SilverOre, TungstenOre,
        Magnetite, Cryolite, Monazite, Saltpeter, Sulfur, Silicon,
        ZincOre, LeadOre, Chromite, MercuryOre, NickelOre, ManganeseOre,
        Pyrolusite, Diamond, Chalcanthite, Copperas,

        // Refined materials
        Iron, Copper, Aluminum, Silver, Lead, Chromium,
        Nickel, Mercury, Tungsten, Manganese, Zinc, SulfuricAcid, NitricAcid,
        Hydrogen, Bromine, Methane, Bromomethane, Toluene, TNT,

        // Crafted items
        Linen, Wheat, Cabbage, Flour, Dough, Bread, LinenCloth, Glass, Gunpowder, ExplosivePack,
        SteamEngine, Motor, WireSwitch, WindWheel, Tower, WindGenerator,
        WoodenBucket, IronBucket, WindSock, Hub, WindCup, ThermometerScreen,
        Condenser, Thermometer, Millstone, FlourProduct, ManganeseDioxide, ZincManganeseBattery,
        Drill, Accumulator, StainlessSteel, Electrolyzer,
        SmallWaterTank, WaterTank, LargeWaterTank, Hygrometer, RainGauge,
        TungstenFilament, Bulb, FermentedDough, BreadProduct,
        WoodenBoat, AdvancedWoodenBoat, Ironclad, WeatherShip, SolarPanel,
        StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw,

        /// <summary>
        /// Coins and seeds have no group comment of their own, so by order they fall in the crafted
        /// range.
        /// </summary>
        CoinCopper, CoinAluminum, CoinSilver, CoinMold,

        SeedLinen, SeedWheatSpring, SeedWheatWinter, SeedCabbage,

        // Animal produce
        Pork, Beef, Milk, Leather,

        // Population
        Population
    }

    /// <summary>
    /// StoneAxe is 0 here but far later in ResourceType, so casting between the two enums yields a
    /// different member.
    /// </summary>
    public enum BuildingType
    {
        StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw, Drill,
        WoodenBoat, AdvancedWoodenBoat, Ironclad, WeatherShip,
        Kiln, BlastFurnace, Smelter,
        Loom,
        WoodenHouse, StoneWoodHouse,
        SteamEngine, Motor, WireSwitch, WindWheel, Tower, WindGenerator,
        Gunpowder,
        WoodenBucket, IronBucket, LinenCloth, WindSock, Hub,
        WindCup, ThermometerScreen, Condenser, Glass, Thermometer,
        Millstone, FlourProduct, ExplosivePack,
        SolarPanel, ManganeseDioxide, ZincManganeseBattery,
        Accumulator, StainlessSteel, Electrolyzer,
        SmallWaterTank, WaterTank, LargeWaterTank,
        Hygrometer, RainGauge,
        TungstenFilament, Bulb,
        FermentedDough, Bread,
        Lumbermill1, Quarry1, Lumbermill2, Quarry2, ChemicalPlant1,
        WeatherStationWind, WeatherStationTempHum,
        CoinMold,
        Ranch
    }

    /// <summary>
    /// Spring is 0 and Winter is 3, following the yearly order.
    /// </summary>
    public enum Season { Spring, Summer, Autumn, Winter }

    /// <summary>
    /// None is 0, the default for an unset ToolType, and the six tools follow as 1 to 6.
    /// </summary>
    public enum ToolType
    {
        None,
        StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw, Drill
    }
}
