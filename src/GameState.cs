/*
 * Holds a game session's serializable state: nations, timed operations, resource and tool entries,
 * and the player's counters, timers and coins. Resources are stored in ResourceList, with a
 * dictionary view rebuilt on each read. Tools work the other way round: the dictionary is live and
 * ToolList is the copy that gets serialized. The constructor seeds starting values and then calls
 * UpdateMaxActions. That method sets the per-round action cap from Population and the three coin
 * amounts, and the cap changes only when it is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CivilizationGame
{
    /// <summary>
    /// Territory has no initializer, so it stays null unless the creator assigns it, as the
    /// GameState constructor does for the player nation.
    /// </summary>
    [Serializable]
    public class Nation
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public bool IsHuman { get; set; }
        public bool IsColony { get; set; }
        public List<Point> Territory { get; set; }
    }

    /// <summary>
    /// A single record shape serves every operation, so fields that a given operation does not use
    /// keep their defaults (null or 0).
    /// </summary>
    [Serializable]
    public class GameOperation
    {
        public string Type { get; set; }
        public ResourceType Resource { get; set; }
        public BuildingType Building { get; set; }
        public ToolType ToolUsed { get; set; }
        public string ActionName { get; set; }
        public int Amount { get; set; }
        public int WageAmount { get; set; }
        public ResourceType WageCurrency { get; set; }
        
        // Time tracking properties
        public double StartTime { get; set; }     // Time point when the operation started
        public double Duration { get; set; }      // Duration in time points
        /// <summary>
        /// EndTime is computed on each read rather than stored. For example, StartTime 10 and
        /// Duration 5 give 15.
        /// </summary>
        public double EndTime { get { return StartTime + Duration; } } // Time point when the operation ends
        
        /// <summary>
        /// Consumed and Produced have no initializers and stay null until assigned.
        /// </summary>
        public List<ResourceEntry> Consumed { get; set; }
        public List<ResourceEntry> Produced { get; set; }
        
        public int SegmentIndex { get; set; }
        public double LastSegmentTime { get; set; } = 0;
        public double RealStartTime { get; set; } = 0;
        
        public string EnemyNation { get; set; } = null;
        public double SurrenderProgress { get; set; } = 0;
        public string CropType { get; set; } = null;
        public int AnimalCount { get; set; } = 0;
        public int Troops { get; set; } = 0;
        public int PayPerTroop { get; set; } = 0;
    }

    [Serializable]
    public class ResourceEntry
    {
        public ResourceType Type { get; set; }
        public int Amount { get; set; }
    }

    [Serializable]
    public class ToolEntry
    {
        public ToolType Type { get; set; }
        public int Amount { get; set; }
    }

    [Serializable]
    public class GameState
    {
        // Resources as List for JavaScriptSerializer compatibility
        public List<ResourceEntry> ResourceList { get; set; }
        
        // Dictionary compatibility helper
        [System.Web.Script.Serialization.ScriptIgnore]
        public Dictionary<ResourceType, int> Resources 
        { 
            // A fresh dictionary is built on every read, so changes made to it never reach
            // ResourceList. To persist a change, assign the dictionary back through the setter. If
            // a type appears twice in the list, the later entry wins, and a null ResourceList
            // throws here.
            get {
                var dict = new Dictionary<ResourceType, int>();
                foreach(var entry in ResourceList) dict[entry.Type] = entry.Amount;
                return dict;
            }
            set {
                // Assigning replaces the whole list, so any types missing from the assigned
                // dictionary are dropped.
                ResourceList = new List<ResourceEntry>();
                foreach(var kv in value) ResourceList.Add(new ResourceEntry { Type = kv.Key, Amount = kv.Value });
            }
        }

        // Standard properties
        public int Population { get; set; }
        public int MaxPopulation { get; set; }
        public List<BuildingType> Buildings { get; set; }
        public List<GameOperation> Operations { get; set; }
        public double CurrentTimePoints { get; set; }
        public DateTime RealStartTime { get; set; }
        
        // Multi-Nation support
        public Nation PlayerNation { get; set; }
        public List<Nation> AllNations { get; set; }

        public int Morale { get; set; }
        public int MilitaryMorale { get; set; }
        public int Prestige { get; set; }
        public int Power { get; set; }
        public string Policy { get; set; }
        public int PolicyChangeCooldown { get; set; }
        [System.Web.Script.Serialization.ScriptIgnore]
        public Dictionary<ToolType, int> Tools { get; set; }

        // Tools as List for JavaScriptSerializer compatibility; Tools stays the live dictionary
        public List<ToolEntry> ToolList
        {
            // Each read returns a new list, so editing its entries does not affect Tools.
            get { return Tools.Select(kv => new ToolEntry { Type = kv.Key, Amount = kv.Value }).ToList(); }
            // ToDictionary throws on duplicate tool types, and the incoming list replaces the
            // existing dictionary entirely.
            set { Tools = value.ToDictionary(e => e.Type, e => e.Amount); }
        }

        public int ActionsUsedThisRound { get; set; }
        public double RoundResetTime { get; set; }
        public int MaxActionsPerRound { get; set; }
        public List<double> ActionStartTimes { get; set; }
        public List<double> WarStartTimes { get; set; }
        public double LastConstructionCheckTime { get; set; }
        public double LastMilitarismCheckTime { get; set; }
        
        public int CoinCopperAmount { get; set; }
        public int CoinAluminumAmount { get; set; }
        public int CoinSilverAmount { get; set; }
        public double InflationRate { get; set; }
        public bool HasCoinMold { get; set; }
        public double SurrenderProgress { get; set; }
        public string CurrentEnemy { get; set; }
        public Season CurrentSeason { get; set; }
        public double LastSeasonChange { get; set; }
        public int LastEventDay { get; set; }
        public bool WeakRuler { get; set; }
        public int WeakRulerStartTime { get; set; }
        public bool PowerfulMinisters { get; set; }
        public int Pigs { get; set; }
        public int Cows { get; set; }
        public int Dogs { get; set; }
        public int Cats { get; set; }
        /// <summary>
        /// Property initializers like this one run before the constructor body.
        /// </summary>
        public int MapHeight { get; set; } = 2250;
        /// <summary>
        /// This defaults to -1 rather than 0, which is below the constructor's starting time of 0.
        /// </summary>
        public double WarDeclarationTime { get; set; } = -1;
        public int TroopsSent { get; set; }
        public int PayPerTroopPromised { get; set; }

        public GameState()
        {
            var dict = new Dictionary<ResourceType, int>();
            // Every ResourceType gets a key first, so a lookup by any type finds an entry. Only
            // the lines after this overwrite those zeros with starting stock.
            foreach (ResourceType r in Enum.GetValues(typeof(ResourceType))) dict[r] = 0;
            dict[ResourceType.Wood] = 10;
            dict[ResourceType.Stone] = 10;
            dict[ResourceType.SeedWheatSpring] = 5;
            dict[ResourceType.SeedWheatWinter] = 5;
            dict[ResourceType.SeedLinen] = 5;
            dict[ResourceType.SeedCabbage] = 5;
            // Going through the setter is what creates ResourceList, the form that is actually
            // stored.
            Resources = dict; // Uses the setter
            
            Population = 100;
            MaxPopulation = 100;
            Buildings = new List<BuildingType>();
            Operations = new List<GameOperation>();
            CurrentTimePoints = 0; 
            RealStartTime = DateTime.UtcNow;
            Morale = 50;
            MilitaryMorale = 50;
            Prestige = 50;
            Power = 50;
            Policy = "无为而治";
            PolicyChangeCooldown = 0;
            Tools = new Dictionary<ToolType, int>();
            ActionsUsedThisRound = 0;
            RoundResetTime = 0;
            // Coin amounts are still 0 at this point, so the cap starts at 2 regardless of the
            // Population of 100.
            UpdateMaxActions();
            ActionStartTimes = new List<double>();
            WarStartTimes = new List<double>();
            LastConstructionCheckTime = 0;
            LastMilitarismCheckTime = 0;
            CoinCopperAmount = 0;
            CoinAluminumAmount = 0;
            CoinSilverAmount = 0;
            InflationRate = 0.0;
            HasCoinMold = false;
            SurrenderProgress = 0;
            CurrentEnemy = null;
            CurrentSeason = Season.Spring;
            LastSeasonChange = 0;
            LastEventDay = 0;
            WeakRuler = false;
            PowerfulMinisters = false;
            Pigs = 0;
            Cows = 0;
            Dogs = 0;
            Cats = 0;
            TroopsSent = 0;
            PayPerTroopPromised = 0;

            // Initialize Player Nation
            PlayerNation = new Nation { Name = "玩家", Color = System.Drawing.Color.Red, IsHuman = true, Territory = new List<System.Drawing.Point>() };
            // PlayerNation is the same object as the first element of AllNations, so changes made
            // through either reference are seen by both.
            AllNations = new List<Nation> { PlayerNation };
        }

        /// <summary>
        /// Recomputes MaxActionsPerRound from the current Population and coin amounts. It must be
        /// called again after either changes, or the stored cap goes stale.
        /// </summary>
        public void UpdateMaxActions()
        {
            // Each threshold reached adds one to a base of 8. For example, Population 650 passes
            // 300 and 500 and gives 10, while 1100 or more gives 13.
            int baseBonus = 8;
            if (Population >= 300) baseBonus += 1;
            if (Population >= 500) baseBonus += 1;
            if (Population >= 700) baseBonus += 1;
            if (Population >= 900) baseBonus += 1;
            if (Population >= 1100) baseBonus += 1;
            MaxActionsPerRound = Math.Min(16, baseBonus);

            // If no coins, limit to 2 actions per round
            if (CoinCopperAmount == 0 && CoinAluminumAmount == 0 && CoinSilverAmount == 0)
            {
                MaxActionsPerRound = 2;
            }
        }
    }
}
