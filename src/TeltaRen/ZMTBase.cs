/*
 * The plugin class that BepInEx loads: it binds the settings, applies the Harmony patches and
 * holds the shared state and rules that the patches call. Route prices come from each moon's
 * recorded default, changed by the gamemode; risk levels from the default raised by the weather;
 * Oxyde's price from the day costs and the lock mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;

namespace TeltaRen
{
    [BepInPlugin("VelneVex.TeltaRen", "TeltaRen", "1.0.0")]
    public class ZMTBase : BaseUnityPlugin
    {
        public static ZMTBase Instance;
        public new static ManualLogSource Logger;
        public new static ConfigHandler Config;
        public static ModData ModDataInstance;

        public bool hasRoutedForThisQuota;
        public bool displayedOxydeAlertForQuota;
        public int groupCredits;

        /// <summary>
        /// The route price that makes a moon impossible to route to.
        /// </summary>
        private const int LockedPrice = 99999;

        private static readonly string[] RiskLadder = { "D", "C", "B", "A", "S", "S+", "S++", "S+++" };

        private readonly Dictionary<ExtendedLevel, int> defaultMoonPrices = new Dictionary<ExtendedLevel, int>();
        private readonly Dictionary<ExtendedLevel, string> defaultMoonRiskLevels = new Dictionary<ExtendedLevel, string>();

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            Config = new ConfigHandler(base.Config);
            ModDataInstance = new ModData();
            new Harmony("VelneVex.TeltaRen").PatchAll();
            Logger.LogInfo("TeltaRen loaded");
        }

        /// <summary>
        /// Records each level's price the first time it is seen; a recorded level keeps its record,
        /// so the prices set here are not taken as defaults when the terminal starts again.
        /// </summary>
        public void SaveDefaultMoonPrices()
        {
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels.Where(x => !defaultMoonPrices.ContainsKey(x)))
                defaultMoonPrices[level] = level.RoutePrice;
        }

        public void SaveDefaultMoonRiskLevels()
        {
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels.Where(x => !defaultMoonRiskLevels.ContainsKey(x)))
                defaultMoonRiskLevels[level] = level.SelectableLevel.riskLevel;
        }

        public void CalculateMoonPrices()
        {
            List<ExtendedLevel> levels = PatchedContent.ExtendedLevels.Where(defaultMoonPrices.ContainsKey).ToList();
            foreach (ExtendedLevel level in levels)
                level.RoutePrice = defaultMoonPrices[level];

            switch (Config.gamemode.Value)
            {
                case ConfigHandler.Gamemode.Normal:
                    ExtendedLevel current = levels.Find(x => x.SelectableLevel == StartOfRound.Instance?.currentLevel);
                    if (!Config.ApplyDiscountChanges.Value || current == null)
                        break;
                    foreach (ExtendedLevel level in levels.Where(x => x != current))
                        level.RoutePrice = DiscountedPrice(defaultMoonPrices[current], defaultMoonPrices[level]);
                    break;
                case ConfigHandler.Gamemode.QuotaIronman:
                case ConfigHandler.Gamemode.DayIronman:
                    List<(int Price, List<ExtendedLevel> Moons)> groups = GetIronmanGroups();
                    if (groups.Count == 0)
                        break;
                    var currentGroup = groups[GetIronmanGroupIndex(groups.Count)];
                    foreach (ExtendedLevel level in levels)
                    {
                        var group = currentGroup.Moons.Contains(level) || Config.IronmanRestrictRouting.Value
                            ? currentGroup
                            : groups.Find(x => x.Moons.Contains(level));
                        SetRoutePrice(level, group.Moons != null && group.Moons.Contains(level) ? group.Price : LockedPrice);
                    }
                    break;
                case ConfigHandler.Gamemode.SMHQ:
                    LockAllBut(levels, FindMoons(Config.SMHQMoons.Value));
                    break;
                case ConfigHandler.Gamemode.RandomMoons:
                    LockAllBut(levels, FindMoons(ModDataInstance.selectedRandomMoons));
                    break;
            }
        }

        /// <summary>
        /// The price of routing from a moon whose default is currentPrice to one whose default is
        /// price: free far enough down, the downgrade cost (at most the moon's own price) a little
        /// down, the difference a little up, the full price far up.
        /// </summary>
        private static int DiscountedPrice(int currentPrice, int price)
        {
            if (price > currentPrice)
                return price - currentPrice <= Config.UpgradeThreshold.Value ? price - currentPrice : price;
            if (currentPrice - price >= 3500
                || (currentPrice - price >= Config.FreeThreshold.Value && price < Config.FreeThresholdCap.Value))
                return 0;
            return Math.Min(Config.DowngradeCost.Value, price);
        }

        private static void LockAllBut(List<ExtendedLevel> levels, List<ExtendedLevel> openMoons)
        {
            if (openMoons.Count == 0)
                return;
            foreach (ExtendedLevel level in levels)
                SetRoutePrice(level, openMoons.Contains(level) ? 0 : LockedPrice);
        }

        /// <summary>
        /// The Company is never locked.
        /// </summary>
        private static void SetRoutePrice(ExtendedLevel level, int price)
        {
            if (price != LockedPrice || !IsCompany(level))
                level.RoutePrice = price;
        }

        private static bool IsCompany(ExtendedLevel level)
        {
            return level.NumberlessPlanetName == "Gordion";
        }

        /// <summary>
        /// Splits a ';' list, then each entry on '@'; entries are trimmed and empty ones dropped.
        /// </summary>
        private static List<string[]> SplitList(string value)
        {
            return value.Split(';')
                .Select(entry => entry.Split('@').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray())
                .Where(parts => parts.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Each name matches the first moon whose numberless name starts with it, ignoring case;
        /// a name that matches nothing is skipped with a warning.
        /// </summary>
        private static List<ExtendedLevel> FindMoons(IEnumerable<string> names)
        {
            List<ExtendedLevel> moons = new List<ExtendedLevel>();
            foreach (string name in names)
            {
                ExtendedLevel moon = PatchedContent.ExtendedLevels.Find(x =>
                    x.NumberlessPlanetName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                if (moon == null)
                    Logger.LogWarning($"No moon matches \"{name}\", skipped");
                else
                    moons.Add(moon);
            }
            return moons;
        }

        private static List<ExtendedLevel> FindMoons(string list)
        {
            return FindMoons(SplitList(list).SelectMany(x => x));
        }

        /// <summary>
        /// The groups of the Ironman list, "Price@Moon@Moon;"; an entry whose price is no whole
        /// number is skipped with a warning.
        /// </summary>
        private static List<(int Price, List<ExtendedLevel> Moons)> GetIronmanGroups()
        {
            List<(int, List<ExtendedLevel>)> groups = new List<(int, List<ExtendedLevel>)>();
            foreach (string[] parts in SplitList(Config.IronmanMoons.Value))
            {
                if (int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int price))
                    groups.Add((price, FindMoons(parts.Skip(1))));
                else
                    Logger.LogWarning($"Ironman entry \"{string.Join("@", parts)}\" has no price, skipped");
            }
            return groups;
        }

        /// <summary>
        /// The quota number (QuotaIronman) or day (DayIronman); past the end it loops or stays on
        /// the last group.
        /// </summary>
        private static int GetIronmanGroupIndex(int count)
        {
            int index = Config.gamemode.Value == ConfigHandler.Gamemode.QuotaIronman
                ? TimeOfDay.Instance.timesFulfilledQuota
                : StartOfRound.Instance.gameStats.daysSpent;
            return Config.shouldIronmanLoop.Value ? index % count : Math.Min(index, count - 1);
        }

        public void CalculateMoonRiskLevels()
        {
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels.Where(defaultMoonRiskLevels.ContainsKey))
            {
                string riskLevel = defaultMoonRiskLevels[level];
                int step = Array.IndexOf(RiskLadder, riskLevel);
                if (Config.ApplyRiskLevelChanges.Value && step >= 0)
                {
                    float raised = step + GetWeatherRiskIncrease(level.SelectableLevel);
                    riskLevel = RiskLadder[Math.Max(0, Math.Min(RiskLadder.Length - 1, (int)Math.Floor(raised + 0.5f)))];
                }
                level.SelectableLevel.riskLevel = riskLevel;
            }
        }

        /// <summary>
        /// The amount listed for the level's weather ("Weather@Amount;"), else the default amount.
        /// </summary>
        private static float GetWeatherRiskIncrease(SelectableLevel level)
        {
            string weather = WeatherRegistry.WeatherManager.GetCurrentWeather(level).Name;
            foreach (string[] parts in SplitList(Config.WeathersAndRiskLevels.Value))
            {
                if (parts.Length == 2
                    && parts[0].Equals(weather, StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                    return amount;
            }
            return Config.DefaultWeatherRiskLevelIncrease.Value;
        }

        /// <summary>
        /// Sets Oxyde's price from the day costs, then locks it by the lock mode unless a tablet
        /// opened it this quota; a moon the gamemode locked stays locked.
        /// </summary>
        public void SetOxydeCostFromConfigs()
        {
            ExtendedLevel oxyde = PatchedContent.ExtendedLevels.Find(x => x.NumberlessPlanetName == "Oxyde");
            if (oxyde == null || oxyde.RoutePrice == LockedPrice)
                return;

            TimeOfDay timeOfDay = TimeOfDay.Instance;
            int cost = timeOfDay.daysUntilDeadline <= 0 ? Config.ZeroDaysOxydeCost.Value
                : timeOfDay.daysUntilDeadline == 1 ? Config.OneDayOxydeCost.Value
                : timeOfDay.daysUntilDeadline == 2 ? Config.TwoDayOxydeCost.Value
                : Config.ThreeDayOxydeCost.Value;
            if (cost != -1)
                oxyde.RoutePrice = cost;

            ConfigHandler.OxydeLockModes mode = Config.OxydeLockMode.Value;
            if (mode == ConfigHandler.OxydeLockModes.None)
                return;

            int quotaNumber = timeOfDay.timesFulfilledQuota + 1;
            bool locked = !ModDataInstance.isOxydeOveride
                && ((mode == ConfigHandler.OxydeLockModes.OddOnly && quotaNumber % 2 == 0)
                    || (mode == ConfigHandler.OxydeLockModes.EvenOnly && quotaNumber % 2 == 1)
                    || (mode == ConfigHandler.OxydeLockModes.Threshold && timeOfDay.profitQuota < Config.OxydeUnlockThreshold.Value)
                    || (mode == ConfigHandler.OxydeLockModes.Rng && ModDataInstance.currentQuotaRoll >= Config.OxydeUnlockChance.Value));
            if (locked)
                oxyde.RoutePrice = LockedPrice;

            if (!displayedOxydeAlertForQuota && HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("Oxyde", locked ? "Oxyde is not available this quota." : "Oxyde is available this quota!");
                displayedOxydeAlertForQuota = true;
            }
        }

        public void RollNewSeed()
        {
            ModDataInstance.currentQuotaRoll = UnityEngine.Random.Range(0, 100);
            ModDataInstance.seedSetForQuota = true;
            ModDataInstance.ZMTSaveData();
        }

        public void ModifyBuyingRate()
        {
            if (!Config.ApplyBuyingChanges.Value)
                return;
            TimeOfDay.Instance.companyBuyingRate = TimeOfDay.Instance.daysUntilDeadline == 0
                ? Config.ZeroDaysSellRate.Value
                : Config.NormalSellRate.Value;
        }

        /// <summary>
        /// Routes the hosting ship to the Company, or to the gamemode's moon, unless it is there
        /// already, then marks the route as done for this quota (or day) and saves it.
        /// </summary>
        public void rerouteShip(GameNetworkManager gameNetworkManager, bool toCompany)
        {
            if (!gameNetworkManager.isHostingGame)
                return;

            ExtendedLevel target = toCompany ? PatchedContent.ExtendedLevels.Find(IsCompany) : GetGamemodeMoon();
            if (target != null && target.SelectableLevel != StartOfRound.Instance.currentLevel)
            {
                Logger.LogInfo($"Routing the ship to {target.NumberlessPlanetName}");
                StartOfRound.Instance.ChangeLevelServerRpc(target.SelectableLevel.levelID, groupCredits);
            }

            if (toCompany)
            {
                hasRoutedForThisQuota = true;
                ModDataInstance.hasReroutedCompany = true;
            }
            else
            {
                ModDataInstance.hasReroutedMoonPair = true;
            }
            ModDataInstance.ZMTSaveData();
        }

        private static ExtendedLevel GetGamemodeMoon()
        {
            switch (Config.gamemode.Value)
            {
                case ConfigHandler.Gamemode.QuotaIronman:
                case ConfigHandler.Gamemode.DayIronman:
                    List<(int Price, List<ExtendedLevel> Moons)> groups = GetIronmanGroups();
                    if (!Config.IronmanRestrictRouting.Value || groups.Count == 0)
                        return null;
                    return groups[GetIronmanGroupIndex(groups.Count)].Moons.FirstOrDefault();
                case ConfigHandler.Gamemode.SMHQ:
                    return FindMoons(Config.SMHQMoons.Value).FirstOrDefault();
                case ConfigHandler.Gamemode.RandomMoons:
                    return FindMoons(ModDataInstance.selectedRandomMoons).FirstOrDefault();
                default:
                    return null;
            }
        }

        public void ResetRandomMoons()
        {
            ModDataInstance.selectedRandomMoons = "";
            ModDataInstance.lastRandomMoonsQuota = -1;
            ModDataInstance.ZMTSaveData();
        }

        /// <summary>
        /// Picks Random Moon Amount distinct moons from the Random Moon List (all of them when it
        /// has fewer) for this quota and saves the pick.
        /// </summary>
        public void RollRandomMoons()
        {
            List<ExtendedLevel> pool = FindMoons(Config.RandomMoons.Value).Distinct().ToList();
            List<string> picked = new List<string>();
            while (picked.Count < Config.randomMoonAmount.Value && pool.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, pool.Count);
                picked.Add(pool[index].NumberlessPlanetName);
                pool.RemoveAt(index);
            }

            ModDataInstance.selectedRandomMoons = string.Join(";", picked);
            ModDataInstance.lastRandomMoonsQuota = TimeOfDay.Instance.timesFulfilledQuota;
            ModDataInstance.ZMTSaveData();
            Logger.LogInfo("Random moons for this quota: " + ModDataInstance.selectedRandomMoons);
        }

        /// <summary>
        /// Keeps the saved pick when it was made for this quota, else rolls a new one.
        /// </summary>
        public void LoadRandomMoonsFromSave()
        {
            if (string.IsNullOrEmpty(ModDataInstance.selectedRandomMoons)
                || ModDataInstance.lastRandomMoonsQuota != TimeOfDay.Instance.timesFulfilledQuota)
            {
                RollRandomMoons();
            }
            CalculateMoonPrices();
        }

        /// <summary>
        /// On the server, leaving Oxyde despawns every selling scrap so none reaches orbit.
        /// </summary>
        public void CheckForScrapsToDestroy()
        {
            if (!NetworkManager.Singleton.IsServer)
                return;

            ExtendedLevel current = PatchedContent.ExtendedLevels.Find(x => x.SelectableLevel == StartOfRound.Instance.currentLevel);
            if (current == null || current.NumberlessPlanetName != "Oxyde")
                return;

            foreach (NetworkObject networkObject in NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values.ToList())
            {
                string itemName = networkObject.GetComponent<GrabbableObject>()?.itemProperties?.itemName ?? "";
                if (itemName.Equals("Shredded Scraps", StringComparison.OrdinalIgnoreCase)
                    || itemName.Equals("Compacted Cube", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogInfo("Removing " + itemName + " leaving Oxyde");
                    networkObject.Despawn();
                }
            }
        }
    }
}
