/*
 * Declares the mod's settings as one CSync synced config. The constructor binds every entry into
 * the given BepInEx ConfigFile under named sections, with defaults and descriptions, and then
 * registers the instance with CSync's ConfigManager. Fields marked SyncedEntryField and bound with
 * BindSyncedEntry are the values CSync shares between host and clients. The ConfigEntry<string>
 * fields are bound with plain Bind, so each peer reads them from its own file. Most feature groups
 * pair a toggle with the numbers it gates and a delimited string list, and two entries hold enum
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;
using UnityEngine;

//https://github.com/teamxiaolan/DawnLib/wiki/2.1-Instructions-on-how-to-use-Config-Syncing-%28CSync%29

namespace TeltaRen
{
    //The Source-Generator will invoke a constructor which takes a ConfigFile as its
    //only parameter automatically on static initialization
    //SyncedConfig2 requries the type itself as the generic type argument, this enables constructor generation at compile time.
    public class ConfigHandler : SyncedConfig2<ConfigHandler>
    {
        /// <summary>
        /// These are the choices for the OxydeLockMode entry, which defaults to None. Threshold
        /// works together with OxydeUnlockThreshold, and Rng works together with OxydeUnlockChance.
        /// </summary>
        public enum OxydeLockModes
        {
            None,
            OddOnly,
            EvenOnly,
            Threshold,
            Rng
        }
        
        /// <summary>
        /// These are the choices for the gamemode entry, which defaults to Normal. The Ironman
        /// values go with IronmanMoons and the Ironman Settings section, SMHQ goes with SMHQMoons,
        /// and RandomMoons goes with randomMoonAmount and the RandomMoons list.
        /// </summary>
        public enum Gamemode
        {
            Normal,
            QuotaIronman,
            DayIronman,
            SMHQ,
            RandomMoons
        }
        
        //be mindful of sensible values and exception handling.
        
        
        
        [SyncedEntryField] public SyncedEntry<bool> ApplyBuyingChanges;
        
        /// <summary>
        /// This entry is bound with an AcceptableValueRange of 0 to 10, so BepInEx clamps anything
        /// outside that range. A value of 1 stands for 100% of the normal rate.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> NormalSellRate;
        
        /// <summary>
        /// This takes the same 0 to 10 clamp as NormalSellRate and applies on the final day only,
        /// when zero days are left.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> ZeroDaysSellRate;
        
        [SyncedEntryField] public SyncedEntry<bool> AutoCompanyBuilding;
        
        /// <summary>
        /// This defaults to false, so store sales on the first day of the first quota are left
        /// alone unless the option is enabled.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<bool> noFirstDayShopSales;
        
        [SyncedEntryField] public SyncedEntry<bool> bodies0Value;
        
        [SyncedEntryField] public SyncedEntry<Gamemode> gamemode;
        
        [SyncedEntryField] public SyncedEntry<bool> interiorNamePopup;
        
        /// <summary>
        /// The default is "Interior:", and the description says a space follows the prefix.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<string> interiorNamePrefix;
        
        [SyncedEntryField] public SyncedEntry<string> interiorTitlePopup;
        
        [SyncedEntryField] public SyncedEntry<bool> fixInteriorNames;
        
        /// <summary>
        /// This field has no SyncedEntryField attribute and is bound with Bind, so it stays out of
        /// the synced set. Each machine uses the InteriorName@OverrideName pairs, separated by ';',
        /// from its own file.
        /// </summary>
        public ConfigEntry<string> interiorsAndOverrides;
        
        [SyncedEntryField] public SyncedEntry<bool> addPercentageInfo;
        
        [SyncedEntryField] public SyncedEntry<bool> ApplyDiscountChanges;
        
        /// <summary>
        /// FreeThreshold, FreeThresholdCap, DowngradeCost and UpgradeThreshold are ints bound
        /// without an AcceptableValueRange, so they take any integer from the file.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> FreeThreshold;
        
        [SyncedEntryField] public SyncedEntry<int> FreeThresholdCap;
        
        [SyncedEntryField] public SyncedEntry<int> DowngradeCost;
        
        [SyncedEntryField] public SyncedEntry<int> UpgradeThreshold;

        /// <summary>
        /// This is a local, unsynced list of price-led groups, such as
        /// 0@Exp@Vow;300@Assurance@Solace.
        /// </summary>
        public ConfigEntry<string> IronmanMoons;
        
        /// <summary>
        /// This is a local, unsynced list of moon names. It is used only when gamemode is SMHQ.
        /// </summary>
        public ConfigEntry<string> SMHQMoons;
        
        [SyncedEntryField] public SyncedEntry<bool> IronmanRestrictRouting;
        
        [SyncedEntryField] public SyncedEntry<bool> IronmanAutoRoute;
        
        /// <summary>
        /// When this is false, the Ironman progression stays on the last group of moons once it
        /// reaches the end of IronmanMoons, instead of going back to the first.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<bool> shouldIronmanLoop;
        
        /// <summary>
        /// This count has no range, so nothing in the binding stops it from being larger than the
        /// RandomMoons list.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> randomMoonAmount;

        /// <summary>
        /// This is a local, unsynced list of ';'-separated moon names that the random selection
        /// draws from.
        /// </summary>
        public ConfigEntry<string> RandomMoons;
        
        [SyncedEntryField] public SyncedEntry<bool> ApplyRiskLevelChanges;
        
        /// <summary>
        /// This value is used for any weather that WeathersAndRiskLevels does not name. It defaults
        /// to 0.5.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> DefaultWeatherRiskLevelIncrease;
        
        public ConfigEntry<string> WeathersAndRiskLevels;
        
        [SyncedEntryField] public SyncedEntry<bool> RelockOxydeOnEject;
        
        [SyncedEntryField] public SyncedEntry<bool> OxydeTabletForceUnlocksOxyde;
        
        [SyncedEntryField] public SyncedEntry<OxydeLockModes> OxydeLockMode;
        
        /// <summary>
        /// This setting is only used when OxydeLockMode is Threshold. With the default of 3000, a
        /// quota below 3000 keeps Oxyde locked.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> OxydeUnlockThreshold;

        /// <summary>
        /// This is a percentage, clamped to 0 to 100 at binding, and is read only in Rng mode. At
        /// 75, about three quotas in four unlock Oxyde.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> OxydeUnlockChance;
        
        /// <summary>
        /// The four day-count costs default to -1, which their descriptions define as leaving the
        /// price unchanged. ThreeDayOxydeCost also covers any day count above three.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> ZeroDaysOxydeCost;
        
        [SyncedEntryField] public SyncedEntry<int> OneDayOxydeCost;
        
        [SyncedEntryField] public SyncedEntry<int> TwoDayOxydeCost;
        
        [SyncedEntryField] public SyncedEntry<int> ThreeDayOxydeCost;
        
        [SyncedEntryField] public SyncedEntry<bool> DestroyOxydeSellScrapsInOrbit;
        
        [SyncedEntryField] public SyncedEntry<bool> PreventSellScrapsOnOxyde;
        
        /// <summary>
        /// This only changes the behaviour of PreventSellScrapsOnOxyde, on the day with zero days
        /// left.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<bool> AllowSellScrapsOnDeadline;
        
        [SyncedEntryField] public SyncedEntry<bool> apparatusScale;
        
        /// <summary>
        /// This is an exponent on the moon's multiplier. For a x2 moon, 0.5 gives 2^0.5 ≈ 1.41, 1
        /// gives the full x2, and 0 gives 2^0 = 1, so the value stays unchanged.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> apparatusValueScaler;
        
        /// <summary>
        /// This local list names items scaled exactly like the Apparatus. The format is
        /// Item1;Item2;.
        /// </summary>
        public ConfigEntry<string> apparatusItems;
        
        /// <summary>
        /// This local list names items whose scaled value is divided by the moon's multiplier once
        /// more, so only the scaler's share is left.
        /// </summary>
        public ConfigEntry<string> specialScalingItems;
        
        /// <summary>
        /// The name passed to the base class is the same string that NetworkPrefabPatch hashes for
        /// its prefab id. The body binds all entries and then registers the instance.
        /// </summary>
        public ConfigHandler(ConfigFile cfg)
            : base("VelneVex.TeltaRen")
        {
            // The General section is bound here and again at the Gamemode entry further down.
            // Section names, not the order of the calls, decide where each entry belongs.
            AutoCompanyBuilding = cfg.BindSyncedEntry("General", "Auto Company Building", true, "If true, when there are 0 days left to the Deadline, automatically route the ship back to the Company.");
            noFirstDayShopSales = cfg.BindSyncedEntry("General", "No First Day Shop Sales", false, "If true, no store items will have sales on them during the first day on the first quota. This prevents reloading to generate an advantageous Day 1 sale on something essential like Shovels.");
            bodies0Value = cfg.BindSyncedEntry("General", "Bodies 0 Value", false, "If true, player bodies will be worth 0 credits instead of 5. Prevents infinite selling exploits.");
            
            // The five popup entries share one section. Interior names are cleaned by
            // fixInteriorNames unless interiorsAndOverrides gives an override for them.
            interiorNamePopup = cfg.BindSyncedEntry("Interior Name Popup", "Toggle Interior Name Popup", true, "If true, a popup will be shown with the name of the interior when you first enter each day.");
            addPercentageInfo = cfg.BindSyncedEntry("Interior Name Popup", "Add Percentage Info", true, "If true, the interior name popup will also display the chance of that interior appearing at the end.");
            interiorNamePrefix = cfg.BindSyncedEntry("Interior Name Popup", "Interior Name Prefix", "Interior:", "A prefix to add to the interior names. A space is added after by default.");
            interiorTitlePopup = cfg.BindSyncedEntry("Interior Name Popup", "Popup Title", "Current Interior", "The text at the top of the popup, acting as a Title/Header.");
            fixInteriorNames = cfg.BindSyncedEntry("Interior Name Popup", "Fix Interior Names", true, "If true, interior names will be cleaned up to remove words like 'Flow' and 'Dungeon', seperate PascalCase etc. Overriden by the name overrides config. Disable this if you want to get the original interior names, which can then be used inside the override config to change to whatever you want.");
            // The empty default means no interior starts with an override.
            interiorsAndOverrides = cfg.Bind("Interior Name Popup", "Interiors and Overrides", "", "A list of interiors paired with their override names, in the format InteriorName@OverrideName; e.g. Level1Flow@Facility;ResearchStationFlow@ACF Facility;");

            ApplyBuyingChanges = cfg.BindSyncedEntry("Buying Rate Changes", "Toggle Buying Rate Changes", true, "If true, the below 2 configs will be applied to the Company Buying Rate (How many credits you get for selling things)");
            // The two sell-rate bindings take a ConfigDescription instead of a plain string so
            // that they can carry a value range.
            NormalSellRate = cfg.BindSyncedEntry("Buying Rate Changes", "Normal Selling Rate", 1f, new ConfigDescription("The selling rate at the company on all days except the final day, where 1f = 100%, 0.5f = 50% etc.", new AcceptableValueRange<float>(0f, 10f)));
            ZeroDaysSellRate = cfg.BindSyncedEntry("Buying Rate Changes", "Zero Days Selling Rate", 1f, new ConfigDescription("The selling rate at the company on the final day, where 1f = 100%, 0.5f = 50% etc.", new AcceptableValueRange<float>(0f, 10f)));
            
            ApplyDiscountChanges = cfg.BindSyncedEntry("Discount Settings", "Toggle Moon Discounts", true, "If true, the below configs will be applied to moons");
            // With the default of 300, routing to an 800-cost moon makes moons costing 500 or less
            // free, as long as they cost less than FreeThresholdCap.
            FreeThreshold = cfg.BindSyncedEntry("Discount Settings", "Free Threshold", 300, "When at Moon A, if Moon B is this amount cheaper (or even cheaper!) it becomes free to route to. E.g. with the default value of 300, if Moon A costs 800 and you route to it, then any moons that cost 500 or less are free to route to.");
            FreeThresholdCap = cfg.BindSyncedEntry("Discount Settings", "Free Threshold Cap", 1000, "A Cap for the above config, where if a moon costs this amount or more, then other moons cannot route down to it for free. Note moons that are $3500 cheaper than the current moon or more are set to free anyways, bypassing this config");
            // DowngradeCost covers cheaper moons that miss the free threshold, and moons of equal
            // price. With the default, those cost 50.
            DowngradeCost = cfg.BindSyncedEntry("Discount Settings", "Downgrade Cost", 50, "When at Moon A, if Moon B is cheaper but isn't cheap enough to become free with the above config (or costs the same amount as Moon A), then it will be this route price instead.");
            // With the default of 500, going from a 400-cost moon to an 800-cost moon costs 400,
            // since the gap is under 500. A 1200-cost moon still costs its full 1200.
            UpgradeThreshold = cfg.BindSyncedEntry("Discount Settings", "Upgrade Threshold", 500, "When at Moon A, if Moon B is more expensive, then if it's within the range of this config then you can route 'up' to it, only paying the difference in cost to route. E.g. (with default config at 500) if Moon A costs 400, Moon B costs 800, and Moon C costs 1200, then you can route from Moon A to B for 400 (Since its less than 500 in difference), but Moon C will cost the full 1200.");
            
            // The gamemode is bound with an enum default, so the setting accepts only the names in
            // Gamemode.
            gamemode = cfg.BindSyncedEntry("General", "Gamemode", Gamemode.Normal, "Which Gamemode to be on. Normal = No changes, QuotaIronman = You are restricted to 1 pair of moons from the Ironman config per quota, DayIronman = Same as QuotaIronman, except you advance through each pair each day rather than upon beating a Quota, SMHQ = 'Single Moon High Quota' means you are restricted to just the moon(s) named in the SMHQ config, and it is free to route to, RandomMoons = A random amount of moons are chosen each quota, which will always be free to route to, with everything else restricted.");
            IronmanRestrictRouting = cfg.BindSyncedEntry("Ironman Settings", "Restrict Routing", false, "When true, you can only route to the current pair of moons, based on the current Quota No. rather than route to any pairing you like.");
            // The description says this only works when IronmanRestrictRouting is also enabled.
            IronmanAutoRoute = cfg.BindSyncedEntry("Ironman Settings", "Auto Routing", false, "When true, if Restrict Routing is enabled too, the ship will automatically route to the next pair of moons upon Quota completion. It will also route to the Company on Deadline day.");
            shouldIronmanLoop = cfg.BindSyncedEntry("Ironman Settings", "Loop Ironman Moons", false, "When true, if you reach the end of the Ironman Moon List, it will loop back to the start of the list. If false, then when you reach the end of the list, you will remain there.");
            IronmanMoons = cfg.Bind("Ironman Settings", "Ironman Moon List", "", "List of groups of moons, starting with a price for that group of moons, in the format of: Price@Moon1@Moon2..etc. ; e.g. 0@Exp@Vow;300@Assurance@Solace; Only works if Ironman is the Gamemode.");

            SMHQMoons = cfg.Bind("SMHQ Settings", "SMHQ Moon List", "", "List of moons that are available in SMHQ mode, in the format of: Moon1@Moon2..etc. ; e.g. Exp@Vow;Assurance@Solace; All other moons will be impossible to route to. Only works if SMHQ is the Gamemode.");

            randomMoonAmount = cfg.BindSyncedEntry("Random Moons Settings", "Random Moon Amount", 3, "How many moons should be randomly chosen to be available each Quota. Only works if RandomMoons is the Gamemode.");
            RandomMoons = cfg.Bind("Random Moons Settings", "Random Moon List", "", "List of moons that can be randomly chosen to be available in Random Moons mode, in the format of: Moon1;Moon2; ..etc. ; e.g. Exp;Vow;Assurance;Solace; Only works if RandomMoons is the Gamemode.");
            
            // Risk-level changes default to off, unlike most other toggles here, so the two risk
            // entries below have no effect until this is enabled.
            ApplyRiskLevelChanges = cfg.BindSyncedEntry("Dynamic Risk Level Settings", "Toggle Risk Level Changes", false, "If true, a moon's risk level will change depending on the current weather and below settings.");
            DefaultWeatherRiskLevelIncrease = cfg.BindSyncedEntry("Dynamic Risk Level Settings", "Default Weather Risk Level Increase", 0.5f, "The default difficulty increase for a weather where unspecified below.");
            WeathersAndRiskLevels = cfg.Bind("Dynamic Risk Level Settings", "Weathers and Risk Levels", "", "A list of weathers paired with how much they should increase the difficulty rating, in the format WeatherName@DifficultyIncreaseAmount; e.g. None@0;Rainy@0.2; Be careful to not include any whitespace unless it's a part of the weather name!");
            
            // RelockOxydeOnEject and OxydeTabletForceUnlocksOxyde both default to true. The tablet
            // option overrides whatever OxydeLockMode decides, for the current quota.
            RelockOxydeOnEject = cfg.BindSyncedEntry("Oxyde Settings", "Relock Oxyde on Eject", true, "If true, then when an ejection occurs, Oxyde will be Locked again for the save file. This is a bug fix for CodeRebirth.");
            OxydeTabletForceUnlocksOxyde = cfg.BindSyncedEntry("Oxyde Settings", "Oxyde Tablet Force Unlocks Oxyde", true, "If true, then when an Oxyde Tablet is used, Oxyde will be guaranteed to be unlocked for this Quota, regardless of the Lock Mode, making the Tablet still useful after Oxyde is initially discovered.");
            DestroyOxydeSellScrapsInOrbit = cfg.BindSyncedEntry("Oxyde Settings", "Destroy Selling Scraps when leaving", true, "If true, then when the ship is leaving Oxyde, any Shredded Scraps / Compacted Cubes will be destroyed to prevent bringing them into orbit, which prevents cheesing the sell process by amassing these scraps early.");
            // This defaults to false because its description warns it may conflict with other ways
            // of spawning those items on Oxyde.
            PreventSellScrapsOnOxyde = cfg.BindSyncedEntry("Oxyde Settings", "Prevent Extra Loot on Oxyde", false, "If true, this patches it so Vanilla Nutcrackers/Butlers weapons, SellBodiesFixed Bodies and MoreCounterplay Coilhead Heads do not drop on Oxyde, to prevent infinite farming exploits. Warning: May be incompatible with other spawning methods on Oxyde, such as storage mods retrieving those items or debug mods trying to spawn them in.");
            AllowSellScrapsOnDeadline = cfg.BindSyncedEntry("Oxyde Settings", "Allow Extra Loot on Deadline", false, "If true, Prevent Extra Loot on Oxyde does nothing on Deadline day (0 days left), so those items can drop and be sold on the last day.");
            // According to its description, a locked Oxyde is modelled as a route cost of 99999
            // rather than being hidden.
            OxydeLockMode = cfg.BindSyncedEntry("Oxyde Settings", "Oxyde Lock Mode", OxydeLockModes.None, "Different ways to control when Oxyde is 'Locked' by setting the Route cost to 99999. 'None' = No changes, 'OddOnly' / 'EvenOnly' = Oxyde will only be available on Odd/Even numbered Quotas respectively, 'Threshold' = The quota must reach a certain threshold for Oxyde to become available, 'Rng' = Oxyde has a random chance to be available each Quota.");
            OxydeUnlockThreshold = cfg.BindSyncedEntry("Oxyde Settings", "Oxyde Unlock Threshold", 3000, "How high the Quota should be before Oxyde becomes available, if 'Oxyde Lock Mode' is set to 'Threshold'");
            // AcceptableValueRange<int>(0, 100) clamps the chance, so 100 always unlocks and 0
            // never unlocks.
            OxydeUnlockChance = cfg.BindSyncedEntry("Oxyde Settings", "Oxyde Unlock Chance", 75, new ConfigDescription("How likely Oxyde will be available for that Quota, if 'Oxyde Lock Mode' is set to 'Rng'. 100 = 100 % chance.", new AcceptableValueRange<int>(0, 100)));
            ZeroDaysOxydeCost = cfg.BindSyncedEntry("Oxyde Settings", "0 Days Oxyde Cost", -1, "How much Oxyde should cost when there are 0 days left for the Quota. Leave as -1 to not change it.");
            OneDayOxydeCost = cfg.BindSyncedEntry("Oxyde Settings", "1 Days Oxyde Cost", -1, "How much Oxyde should cost when there are 1 days left for the Quota. Leave as -1 to not change it.");
            TwoDayOxydeCost = cfg.BindSyncedEntry("Oxyde Settings", "2 Days Oxyde Cost", -1, "How much Oxyde should cost when there are 2 days left for the Quota. Leave as -1 to not change it.");
            // A value of -1 at any single day count leaves that day's price alone, while the other
            // day counts can still be overridden.
            ThreeDayOxydeCost = cfg.BindSyncedEntry("Oxyde Settings", "3 Days Oxyde Cost", -1, "How much Oxyde should cost when there are 3 days (or more!) left for the Quota. Leave as -1 to not change it.");
            
            // Scaling defaults to off. Its description limits it to the server after landing,
            // leaves items already in the ship at their old value, and sends the new value to
            // clients.
            apparatusScale = cfg.BindSyncedEntry("Scrap Value Scaling", "Toggle Apparatus Scaling", false, "If true, the Apparatus value (and the items in the lists below) are scaled on the server by the moon's scrap value multiplier once the ship has landed, and the new value is sent to every client. Items already in the ship are not rescaled.");
            apparatusValueScaler = cfg.BindSyncedEntry("Scrap Value Scaling", "Apparatus Value Scaler", 0.5f, "The power the moon's scrap multiplier (scrap value multiplier / 0.4, divided by the weather's multiplier) is raised to. E.g. with 0.5 a moon with a x2 multiplier scales the Apparatus by about x1.41; 0 leaves it unchanged.");
            apparatusItems = cfg.Bind("Scrap Value Scaling", "Apparatus Items", "", "A list of other items scaled exactly like the Apparatus, in the format Item1;Item2; e.g. Apparatus Core;Big Battery;");
            specialScalingItems = cfg.Bind("Scrap Value Scaling", "Special Scaling Items", "", "A list of items whose value the moon's multiplier already scales: their scaled value is divided by the moon's multiplier once more, so only the scaler's share remains. Format Item1;Item2; e.g. Golden Egg;Old Relic;");
            
            // Registration comes after every binding, so by the time CSync is given this instance,
            // all of its synced fields have been assigned.
            ConfigManager.Register(this);
        }
    }
}
