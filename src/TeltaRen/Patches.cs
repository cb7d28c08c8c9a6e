/*
 * Uses Harmony patches to hook the game and keep the shared state on ZMTBase.Instance and
 * ZMTBase.ModDataInstance in step with it. Terminal start and use, arrival, day change, save and
 * quota change all rerun the moon price, risk and Oxyde cost calculations. Quota change and firing
 * clear the per-quota reroute flags and save them. On the host, Update and quota-time postfixes
 * call rerouteShip for the Company deadline and the challenge modes. On the server, spawn
 * postfixes despawn listed items on Oxyde or rescale item values and send each new value through
 * ZMTNetwork, while clients keep asking the host until its random moon selection arrives.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Dawn;
using Dusk;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;

namespace TeltaRen
{
    /// <summary>
    /// Container for the nested patch classes; Harmony finds each nested class by its HarmonyPatch
    /// attribute, and they share only the logger and the LockMoon helper declared here.
    /// </summary>
    class Patches
    {
        /// <summary>
        /// Static field initializer, so the value is read from ZMTBase.Logger once, when Patches is
        /// first used; a logger assigned to ZMTBase later is not picked up here.
        /// </summary>
        public static ManualLogSource Logger = ZMTBase.Logger;

        /// <summary>
        /// Built once by reflection as an open delegate to the non-public instance method, so later
        /// calls skip reflection; LockMoon checks it for null before every use.
        /// </summary>
        private static readonly SetFromServerDelegate SetFromServer =
            AccessTools.MethodDelegate<SetFromServerDelegate>(
                AccessTools.Method(typeof(ProgressivePredicate), "SetFromServer"));

        /// <summary>
        /// The instance comes first and then the method's own two arguments, which is the shape an
        /// open instance delegate needs to bind to SetFromServer.
        /// </summary>
        private delegate void SetFromServerDelegate(
            ProgressivePredicate instance,
            bool isUnlocked,
            bool isHidden
        );

        /// <summary>
        /// Relocks a moon by setting its progressive purchase predicate to locked; called when the
        /// crew is fired and RelockOxydeOnEject is on.
        /// </summary>
        private static void LockMoon(SelectableLevel level)
        {
            var purchasePredicate =
                level.GetDawnInfo()?.DawnPurchaseInfo.PurchasePredicate as ProgressivePredicate;

            // Ends here both when GetDawnInfo returns null (through the ?. operator) and when the
            // predicate is of another type (through as), so such levels are left unchanged.
            if (purchasePredicate == null)
                return;

            if (SetFromServer == null)
            {
                Logger.LogError("Could not find ProgressivePredicate.SetFromServer!");
            }
            else
            {
                // Passes false for unlocked and the predicate's current IsHidden value, so only
                // the lock state changes and a hidden moon stays hidden.
                SetFromServer(
                    purchasePredicate,
                    false,
                    purchasePredicate.ProgressiveStates.IsHidden
                );
            }
        }

        /// <summary>
        /// Postfix on ItemActivate of the GrabbableObject base type, so it runs for every activated
        /// item and filters by name itself.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
        public static class OxydeTabletActivatePatch
        {
            public static void Postfix(GrabbableObject __instance)
            {
                // The name compare is exact and case-sensitive, and nothing records earlier uses,
                // so each activation of an item named "Oxyde Tablet" sends the message again.
                if (ZMTBase.Config.OxydeTabletForceUnlocksOxyde.Value)
                {
                    if (__instance.itemProperties == null)
                        return;
                    if (__instance.itemProperties.itemName != "Oxyde Tablet")
                        return;

                    ZMTNetwork.SendOxydeTablet(true);
                }
            }
        }

        [HarmonyPatch(typeof(Terminal))]
        class TerminalPatch
        {
            /// <summary>
            /// Priority.Last makes this postfix run after the other postfixes on SetItemSales, so
            /// its overwrite of the sale table is what remains.
            /// </summary>
            [HarmonyPatch("SetItemSales")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            static void SetItemSalesPatch(Terminal __instance)
            {
                if (ZMTBase.Config.noFirstDayShopSales.Value == true)
                {
                    // Example: in the first quota (timesFulfilledQuota 0) with 3 days left, sales
                    // are cleared; with 2 days left the game's sales stay.
                    if (TimeOfDay.Instance.timesFulfilledQuota < 1 && TimeOfDay.Instance.daysUntilDeadline >= 3) //don't remove sales on last day of quota
                    {
                        for (int i = 0; i < __instance.itemSalesPercentages.Length; i++)
                        {
                            // Every entry is set to 100, which is the full, undiscounted
                            // percentage.
                            __instance.itemSalesPercentages[i] = 100;
                        }
                    }
                }
            }

            /// <summary>
            /// The two save calls come before the calculate calls, so the stored defaults are taken
            /// before this Start pass recalculates anything.
            /// </summary>
            [HarmonyPatch("Start")]
            [HarmonyPostfix]
            static void TerminalStartPatch(ref Terminal __instance)
            {
                Logger.LogDebug("Terminal patch detected");
                // Cleared on each terminal start, so the Oxyde alert can show again in a new
                // session.
                ZMTBase.Instance.displayedOxydeAlertForQuota = false;
                ZMTBase.Instance.SaveDefaultMoonPrices();
                ZMTBase.Instance.SaveDefaultMoonRiskLevels();
                ZMTBase.Instance.CalculateMoonPrices();
                ZMTBase.Instance.CalculateMoonRiskLevels();
                ZMTBase.Instance.SetOxydeCostFromConfigs();
            }

            /// <summary>
            /// Recalculates each time a player opens the terminal, so the prices, risk levels and
            /// Oxyde cost shown come from the current state and config.
            /// </summary>
            [HarmonyPatch("BeginUsingTerminal")]
            [HarmonyPostfix]
            static void TerminalBeginUsePatch(ref Terminal __instance)
            {
                Logger.LogDebug("Terminal begin use patch detected");
                ZMTBase.Instance.CalculateMoonPrices();
                ZMTBase.Instance.CalculateMoonRiskLevels();
                ZMTBase.Instance.SetOxydeCostFromConfigs();
            }

            /// <summary>
            /// Harmony fills ___groupCredits from the terminal's private groupCredits field, so the
            /// mod's copy is refreshed every frame.
            /// </summary>
            [HarmonyPatch("Update")]
            [HarmonyPostfix]
            static void gatherGroupCreditsValue(ref int ___groupCredits)
            {
                ZMTBase.Instance.groupCredits = ___groupCredits;
            }
        }

        /// <summary>
        /// Shows a tip with the interior name the first time the local player enters the building
        /// on each in-game day.
        /// </summary>
        [HarmonyPatch(typeof(EntranceTeleport))]
        internal class InteriorNamePatch
        {
            /// <summary>
            /// Public so the StartGame prefix can clear it; lastShownDay starts at -1 so the first
            /// entry of a session always resets the flag.
            /// </summary>
            public static bool shownToday = false;
            private static int lastShownDay = -1;

            [HarmonyPatch("TeleportPlayerClientRpc")]
            [HarmonyPostfix]
            private static void TeleportPlayerClientRPCPatch(
                EntranceTeleport __instance,
                int playerObj
            )
            {
                if (!ZMTBase.Config.interiorNamePopup.Value)
                    return;

                if (!__instance.isEntranceToBuilding)
                    return;

                if (StartOfRound.Instance == null)
                    return;

                // Example: lastShownDay 4 and daysSpent now 5, so shownToday is cleared and the
                // popup can show once on day 5.
                int currentDay = StartOfRound.Instance.gameStats.daysSpent;
                if (lastShownDay != currentDay)
                {
                    shownToday = false;
                    lastShownDay = currentDay;
                    Logger.LogDebug($"InteriorName: Reset popup for day {currentDay}");
                }

                if (shownToday)
                    return;

                if (GameNetworkManager.Instance == null)
                    return;

                if (GameNetworkManager.Instance.localPlayerController == null)
                    return;

                if (__instance.playersManager == null)
                    return;

                if (__instance.playersManager.allPlayerScripts == null)
                    return;

                // The RPC runs on every client, so after the index is checked against the array
                // bounds, only the client whose own player went through the entrance goes on.
                if (playerObj < 0 || playerObj >= __instance.playersManager.allPlayerScripts.Length)
                    return;

                if (
                    __instance.playersManager.allPlayerScripts[playerObj]
                    != GameNetworkManager.Instance.localPlayerController
                )
                    return;

                Logger.LogDebug("InteriorName: Local player entered through entrance");

                // Run on the mod's MonoBehaviour because this static patch cannot start coroutines
                // itself; the delay is inside ShowInteriorPopupDelayed.
                ZMTBase.Instance.StartCoroutine(ShowInteriorPopupDelayed(__instance));
            }

            /// <summary>
            /// Finds the interior name, applies a config override or the name cleanup, adds the
            /// optional spawn chance, shows the tip and marks the day as shown.
            /// </summary>
            private static void HandlePopup(EntranceTeleport __instance)
            {
                if (!__instance.isEntranceToBuilding)
                    return;

                // Checked again because more than one delayed coroutine can be waiting when the
                // player teleports twice within the delay.
                if (shownToday)
                    return;

                string interiorName = Utils.GetCurrentInteriorName();

                if (string.IsNullOrEmpty(interiorName))
                {
                    Logger.LogWarning(
                        "InteriorName: Could not determine the current interior name!"
                    );
                    return;
                }

                Logger.LogInfo("Interior default name is " + interiorName);
                // Parse config manually since format is Interior@Override;Interior2@Override2
                string[] entries = ZMTBase.Config.interiorsAndOverrides.Value.Split(
                    ';',
                    System.StringSplitOptions.RemoveEmptyEntries
                );
                // Example: setting "Facility@Old Factory;Mansion@Manor" with interior "mansion"
                // gives "Manor"; the compare ignores case and the first match wins.
                bool configOverrideTriggered = false;
                foreach (string entry in entries)
                {
                    string[] parts = entry.Split(
                        '@',
                        System.StringSplitOptions.RemoveEmptyEntries
                    );
                    // Entries that do not split into exactly two parts are skipped; with
                    // RemoveEmptyEntries, "Mansion@" gives one part and "A@B@C" gives three.
                    if (
                        parts.Length == 2
                        && parts[0].Trim().Equals(interiorName, System.StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        interiorName = parts[1].Trim();
                        configOverrideTriggered = true;
                        Logger.LogInfo("Interior name found in config");
                        break;
                    }
                }

                // The cleanup runs only when no override matched, so a name set in the config is
                // shown exactly as written.
                if (ZMTBase.Config.fixInteriorNames.Value && !configOverrideTriggered)
                {
                    interiorName = Utils.CleanInteriorName(interiorName);
                    Logger.LogInfo("Interior name is now " + interiorName);
                }

                string percentageInfo = "";
                if (ZMTBase.Config.addPercentageInfo.Value)
                {
                    var dungeonInfo = Utils.GetCurrentDungeonInfo();
                    float chance = Utils.GetInteriorChance(dungeonInfo);

                    // A negative chance is left out; the "0.##" format shows at most two decimals,
                    // e.g. 33.3333 becomes "33.33" and 50 becomes "50".
                    if (chance >= 0)
                    {
                        percentageInfo = $"(Interior Chance: {chance:0.##}%)";
                    }
                }

                // When percentageInfo is empty, the text ends with a trailing space.
                HUDManager.Instance.DisplayTip(
                    ZMTBase.Config.interiorTitlePopup.Value,
                    ZMTBase.Config.interiorNamePrefix.Value + " " + interiorName + " " + percentageInfo,
                    false,
                    false,
                    "LC_Tip1"
                );

                // Set only after DisplayTip returns; if anything above throws, the flag stays
                // false and a later entry that day tries again.
                shownToday = true;
            }

            /// <summary>
            /// Waits 0.2 seconds of scaled game time, then checks the flag again; any exception
            /// from HandlePopup is logged and not passed on.
            /// </summary>
            private static IEnumerator ShowInteriorPopupDelayed(EntranceTeleport entrance)
            {
                yield return new WaitForSeconds(0.2f);

                if (shownToday)
                    yield break;

                try
                {
                    HandlePopup(entrance);
                }
                catch (System.Exception ex)
                {
                    Logger.LogError($"InteriorName: Error displaying popup: {ex}");
                }
            }
        }

        [HarmonyPatch(typeof(StartOfRound))]
        internal class StartOfRoundPatch
        {
            /// <summary>
            /// Held in memory only, so after a restart the DayIronman fallback treats the current
            /// day as not yet routed.
            /// </summary>
            private static int lastAutoRoutedDay = -1;
            /// <summary>
            /// hasRequestedRandomMoons is true once the host's selection has been received;
            /// isRequestingRandomMoons stops Update from starting a second polling coroutine while
            /// one is running.
            /// </summary>
            private static bool hasRequestedRandomMoons = false;
            private static bool isRequestingRandomMoons = false;

            /// <summary>
            /// Setting the flag ends the loop in RequestRandomMoonsCoroutine and keeps Update from
            /// starting a new one.
            /// </summary>
            internal static void RandomMoonsSyncReceived()
            {
                hasRequestedRandomMoons = true;
            }

            /// <summary>
            /// Clearing the flag makes the next client Update start polling the host again.
            /// </summary>
            internal static void ResetRandomMoonsSync()
            {
                hasRequestedRandomMoons = false;
            }

            [HarmonyPatch("StartGame")]
            [HarmonyPrefix]
            static void Prefix()
            {
                // Cleared at game start so the first entry of a new round can show the popup even
                // when daysSpent has not changed.
                InteriorNamePatch.shownToday = false;
            }

            //Fires after the crew has been fired
            [HarmonyPatch("EndPlayersFiredSequenceClientRpc")]
            [HarmonyPostfix]
            static void ResetHasRerouted()
            {
                // Clears the same per-quota flags as a new quota, and saves them, so a reload
                // after firing does not bring back the old routing or Oxyde override.
                ZMTBase.Instance.hasRoutedForThisQuota = false;
                ZMTBase.Instance.displayedOxydeAlertForQuota = false;

                ZMTBase.ModDataInstance.hasReroutedCompany = false;
                ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
                ZMTBase.ModDataInstance.seedSetForQuota = false;
                ZMTBase.ModDataInstance.isOxydeOveride = false;

                ZMTBase.ModDataInstance.ZMTSaveData();

                if (ZMTBase.Config.RelockOxydeOnEject.Value == true)
                {
                    // Found by the level's numberless name; if no level is named "Oxyde", nothing
                    // is relocked.
                    ExtendedLevel oxyde = PatchedContent.ExtendedLevels.Find(x =>
                        x.NumberlessPlanetName == "Oxyde"
                    );
                    if (oxyde != null)
                    {
                        LockMoon(oxyde.SelectableLevel);
                        Logger.LogInfo("Oxyde is now re-locked!");
                    }
                }

                if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons)
                {
                    // The host clears and rolls a new selection, which clients then pick up by
                    // polling.
                    if (NetworkManager.Singleton.IsHost)
                    {
                        ZMTBase.Instance.ResetRandomMoons();
                        ZMTBase.Instance.RollRandomMoons();
                    }
                    else
                    {
                        // Client reset: authoritative selection will arrive via RPC
                        ResetRandomMoonsSync();
                    }
                }
            }

            //Fires on PassTimeToNextDay; more reliable than quota check since that wouldn't see next day if quota not met
            [HarmonyPatch("PassTimeToNextDay")]
            [HarmonyPostfix]
            static void PassTimeToNextDay()
            {
                Logger.LogDebug("PassTimeToNextDay patch detected");
                // Runs on every peer; the routing below only runs on the host.
                ZMTBase.Instance.CalculateMoonPrices();
                ZMTBase.Instance.CalculateMoonRiskLevels();
                ZMTBase.Instance.SetOxydeCostFromConfigs();

                // Routes again each new day in DayIronman, but only on the host, only while a
                // level switch is allowed and only while the quota is unmet.
                if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.DayIronman
                    && ZMTBase.Config.IronmanAutoRoute.Value == true
                    && GameNetworkManager.Instance != null
                    && GameNetworkManager.Instance.isHostingGame
                    && StartOfRound.Instance != null
                    && StartOfRound.Instance.CanChangeLevels()
                    && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota)
                {
                    // Clears the flag that the quota-mode routing checks, so the previous day's
                    // route does not block this one; false asks for a moon route, while the
                    // deadline branch passes true.
                    ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
                    ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, false);
                }
            }

            [HarmonyPatch("ArriveAtLevel")]
            [HarmonyPostfix]
            static void ArriveAtLevelPatch()
            {
                Logger.LogDebug("ArriveAtLevel patch detected");
                ZMTBase.Instance.CalculateMoonPrices();
                ZMTBase.Instance.CalculateMoonRiskLevels();
                ZMTBase.Instance.SetOxydeCostFromConfigs();
            }

            //Check if it's year end; have to do it here, unpredictable where in the Update order GameNetworkManager might try to call reroute
            [HarmonyPatch("Update")]
            [HarmonyPostfix]
            static void AutoShipToCompanyBuilding(StartOfRound __instance)
            {
                // The ! test uses Unity's object truth test, which also treats destroyed
                // objects as missing.
                if (!StartOfRound.Instance)
                    return;

                if (!StartOfRound.Instance.currentLevel)
                    return;

                if (GameNetworkManager.Instance == null)
                    return;

                if (!GameNetworkManager.Instance.isHostingGame)
                    return;

                if (TimeOfDay.Instance == null) // false 99% of the time unless we have to join a new lobby after someone gets kicked
                    return;

                if (!StartOfRound.Instance.CanChangeLevels()) // canPlanetBeSwitched doesn't work and is also false 99% of the time
                    return;

                // Computed without the once-per-quota flags, so on deadline day with the quota
                // unmet the DayIronman branch below is skipped even after the Company reroute has
                // already run.
                bool AutoCompanyFired = (
                    ZMTBase.Config.AutoCompanyBuilding.Value
                    && TimeOfDay.Instance.daysUntilDeadline == 0
                    && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota
                );

                // firing on mods load zeroes quotafulfilled;
                // have to do quotafulfilled check
                if (
                    ZMTBase.Config.AutoCompanyBuilding.Value
                    && !ZMTBase.Instance.hasRoutedForThisQuota
                    && !ZMTBase.ModDataInstance.hasReroutedCompany
                    && TimeOfDay.Instance.daysUntilDeadline == 0
                    && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota
                )
                {
                    Logger.LogDebug("Trying to reroute ship");
                    // Called again on later frames until one of the two flags is set or a
                    // condition stops holding.
                    ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, true);
                }

                // DayIronman: auto-route once per day as a final fallback
                if (!AutoCompanyFired
                    && ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.DayIronman
                    && ZMTBase.Config.IronmanAutoRoute.Value == true
                    && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota)
                {
                    // Example: daysSpent 5 and timesFulfilledQuota 1 give 5; the value changes as
                    // days pass, and the log shows it plus one.
                    int currentDay = StartOfRound.Instance.gameStats.daysSpent + 1 - TimeOfDay.Instance.timesFulfilledQuota;
                    if (lastAutoRoutedDay != currentDay)
                    {
                        Logger.LogDebug($"DayIronman attempting automatic routing for day {currentDay + 1}");
                        ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
                        ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, false);
                        // Recorded right after the call, so this branch calls rerouteShip at most
                        // once for each value of currentDay.
                        lastAutoRoutedDay = currentDay;
                    }
                }
            }

            //Client poll fallback for Random Moons
            [HarmonyPatch("Update")]
            [HarmonyPostfix]
            static void RequestRandomMoonsIfNeeded()
            {
                if (ZMTBase.Config.gamemode.Value != ConfigHandler.Gamemode.RandomMoons)
                    return;

                if (!NetworkManager.Singleton.IsConnectedClient)
                    return;

                if (NetworkManager.Singleton.IsHost)
                    return;

                if (ZMTBase.Instance == null)
                    return;

                if (hasRequestedRandomMoons)
                    return;

                if (isRequestingRandomMoons)
                    return;

                // At most one polling coroutine exists at a time, because the coroutine sets
                // isRequestingRandomMoons when it starts.
                ZMTBase.Instance.StartCoroutine(RequestRandomMoonsCoroutine());
            }

            /// <summary>
            /// Sends a request every 3 seconds of real time, unaffected by timeScale, until the
            /// selection arrives, the client disconnects or becomes host; the flag is cleared at
            /// the end so Update can start polling again if the selection is still missing.
            /// </summary>
            private static IEnumerator RequestRandomMoonsCoroutine()
            {
                isRequestingRandomMoons = true;

                while (!hasRequestedRandomMoons)
                {
                    if (!NetworkManager.Singleton.IsConnectedClient || NetworkManager.Singleton.IsHost)
                    {
                        break;
                    }

                    ZMTNetwork.RequestRandomMoons();
                    yield return new WaitForSecondsRealtime(3f);
                }

                isRequestingRandomMoons = false;
            }

            [HarmonyPatch("ShipHasLeft")]
            [HarmonyPostfix]
            static void ShipHasLeftPatch()
            {
                // Runs on ship departure on every peer, only when DestroyOxydeSellScrapsInOrbit is
                // on.
                if (ZMTBase.Config.DestroyOxydeSellScrapsInOrbit.Value)
                {
                    ZMTBase.Instance.CheckForScrapsToDestroy();
                }
            }

            [HarmonyPatch("Start")]
            [HarmonyPostfix]
            static void StartOfRoundStartPatch()
            {
                ZMTNetwork.Register();

                if (ZMTBase.Config.gamemode.Value != ConfigHandler.Gamemode.RandomMoons)
                    return;

                // IsListening is false before networking starts, and then no request is sent.
                if (!NetworkManager.Singleton.IsListening)
                    return;

                // Host patches do their work server-side; skip RPC round-trips
                if (NetworkManager.Singleton.IsHost)
                    return;

                // Request random moons so the terminal doesn't stay on the unmodified base level set
                Logger.LogDebug(
                    "Random Moons client joined, requesting selection"
                );
                // A single request at start; the Update polling covers a reply that never arrives.
                ZMTNetwork.RequestRandomMoons();
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager))]
        internal class GameNetworkManagerPatch
        {
            //Run after lobby has been created
            [HarmonyPatch("StartHost")]
            [HarmonyPostfix]
            static void StartsHostPatch()
            {
                // The save's values are read first, so seedSetForQuota below is the save's own.
                ZMTBase.ModDataInstance.ZMTLoadData();

                // After a lobby opens, the routing flags are cleared so the automatic routes can
                // run in the loaded save.
                ZMTBase.Instance.hasRoutedForThisQuota = false;
                ZMTBase.ModDataInstance.hasReroutedCompany = false;
                ZMTBase.ModDataInstance.hasReroutedMoonPair = false;

                // A new seed is rolled only when the save records none for this quota, so
                // reloading keeps the quota's seed.
                if (!ZMTBase.ModDataInstance.seedSetForQuota)
                {
                    ZMTBase.Instance?.RollNewSeed();
                }

                ZMTBase.Instance.displayedOxydeAlertForQuota = false;

                // Load saved random moons on host
                if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons)
                {
                    // The host restores its saved selection here instead of rolling a new one.
                    ZMTBase.Instance.LoadRandomMoonsFromSave();
                }
            }

            [HarmonyPatch("SaveGame")]
            [HarmonyPostfix]
            static void SaveGameValuesPatch()
            {
                // Recalculates after each save and after saved values are reset, so both end with
                // up-to-date prices, risk levels and Oxyde cost.
                ZMTBase.Instance.CalculateMoonPrices();
                ZMTBase.Instance.CalculateMoonRiskLevels();
                ZMTBase.Instance.SetOxydeCostFromConfigs();
            }

            [HarmonyPatch("ResetSavedGameValues")]
            [HarmonyPostfix]
            static void ResetSavedGameValuesPatch()
            {
                ZMTBase.Instance.CalculateMoonPrices();
                ZMTBase.Instance.CalculateMoonRiskLevels();
                ZMTBase.Instance.SetOxydeCostFromConfigs();
            }
        }

        [HarmonyPatch(typeof(TimeOfDay))]
        internal class TimeOfDayPatch
        {
            [HarmonyPatch("SetNewProfitQuota")]
            [HarmonyPrefix]
            static void SetNewProfitQuotaPatchPre()
            {
                ZMTBase.Instance.hasRoutedForThisQuota = false;
                ZMTBase.Instance.displayedOxydeAlertForQuota = false;

                ZMTBase.ModDataInstance.seedSetForQuota = false;
                ZMTBase.ModDataInstance.isOxydeOveride = false;
                ZMTBase.ModDataInstance.hasReroutedCompany = false;
                ZMTBase.ModDataInstance.hasReroutedMoonPair = false;

                ZMTBase.ModDataInstance.ZMTSaveData();

                ZMTBase.Instance.RollNewSeed();

                // In RandomMoons, prices are recalculated in the postfix, after the new moons are
                // rolled.
                if (ZMTBase.Config.gamemode.Value != ConfigHandler.Gamemode.RandomMoons)
                {
                    ZMTBase.Instance.CalculateMoonPrices();
                }
                ZMTBase.Instance.CalculateMoonRiskLevels();
            }

            [HarmonyPatch("SetNewProfitQuota")]
            [HarmonyPostfix]
            static void SetNewProfitQuotaPatchPost()
            {
                // Runs after the new quota is set; in RandomMoons the host rolls new moons and
                // clients mark their selection as out of date.
                ZMTBase.Instance.SetOxydeCostFromConfigs();

                if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons)
                {
                    if (NetworkManager.Singleton.IsHost)
                    {
                        Logger.LogDebug("Random Moons new quota detected");
                        ZMTBase.Instance.RollRandomMoons();
                    }
                    else
                    {
                        // Client: reset sync so the selection is requested again
                        StartOfRoundPatch.ResetRandomMoonsSync();
                    }

                    // On the host this runs after the roll; on a client it runs before the new
                    // selection arrives.
                    ZMTBase.Instance.CalculateMoonPrices();
                }
            }

            [HarmonyPatch("SetBuyingRateForDay")]
            [HarmonyPostfix]
            static void SetBuyingRateForDayPatch()
            {
                // Runs each time the game sets the day's buying rate, so ModifyBuyingRate always
                // acts on the rate just set.
                ZMTBase.Instance.ModifyBuyingRate();
            }

            //running on UpdateProfitQuotaCurrentTime to catch mid round lobby creation
            [HarmonyPatch("UpdateProfitQuotaCurrentTime")]
            [HarmonyPostfix]
            static void UpdateProfitQuotaCurrentTimePatch()
            {
                if (!StartOfRound.Instance)
                    return;

                if (!StartOfRound.Instance.currentLevel)
                    return;

                if (GameNetworkManager.Instance == null)
                    return;

                if (!GameNetworkManager.Instance.isHostingGame)
                    return;

                if (TimeOfDay.Instance == null)
                    return;

                // These modes route once per quota, unlike DayIronman, which routes once per day.
                bool isQuotaIronmanOrRandomMoons = (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.QuotaIronman
                    || ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.SMHQ
                    || ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons);

                bool AutoCompanyFired = (
                    ZMTBase.Config.AutoCompanyBuilding.Value
                    && TimeOfDay.Instance.daysUntilDeadline == 0
                    && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota
                );

                // Only hasReroutedMoonPair stops repeats here; in these modes it is cleared only
                // on a new quota, on firing and on host start.
                if (ZMTBase.Config.IronmanAutoRoute.Value & isQuotaIronmanOrRandomMoons
                    && !AutoCompanyFired
                    && StartOfRound.Instance.CanChangeLevels()
                    && !ZMTBase.ModDataInstance.hasReroutedMoonPair
                    && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota
                )
                {
                    Logger.LogDebug("Attempting automatic moon routing");
                    ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, false);
                }
            }
        }

        /// <summary>
        /// Scales the apparatus value on the server when a LungProp starts, if apparatusScale is
        /// on, unless it is already stored in the ship.
        /// </summary>
        [HarmonyPatch(typeof(LungProp))]
        internal static class LungPropPatch
        {
            [HarmonyPatch("Start")]
            [HarmonyPostfix]
            private static void StartPatch(LungProp __instance)
            {
                if (!ZMTBase.Config.apparatusScale.Value)
                    return;

                if (!NetworkManager.Singleton.IsServer)
                    return;

                ZMTBase.Instance.StartCoroutine(ScaleApparatus(__instance));
            }

            /// <summary>
            /// Example: scrapValueMultiplier 0.8 and weather multiplier 1 give moonMultiplier 2;
            /// with scaler 0.5 the factor is about 1.414, so 80 becomes 113.
            /// </summary>
            static IEnumerator ScaleApparatus(LungProp apparatus)
            {
                // Wait for apparatus to leave ship so scalePrice has been set first
                while (StartOfRound.Instance.inShipPhase)
                {
                    yield return null;
                }

                if (apparatus == null)
                    yield break;

                // An apparatus already stored in the ship was scaled when it was collected.
                if (apparatus.isInShipRoom || apparatus.isInElevator)
                    yield break;

                if (apparatus.NetworkObject == null || !apparatus.NetworkObject.IsSpawned)
                    yield break;

                if (RoundManager.Instance?.currentLevel == null)
                    yield break;

                float weatherMultiplier = WeatherRegistry.WeatherManager
                    .GetCurrentWeather(RoundManager.Instance.currentLevel)
                    .ScrapValueMultiplier;

                // With scrapValueMultiplier 0.4 and weather multiplier 1, moonMultiplier is 1 and
                // the value stays the same for any scaler.
                float moonMultiplier =
                    RoundManager.Instance.scrapValueMultiplier / (0.4f * weatherMultiplier);

                float scaledMultiplier = Mathf.Pow(moonMultiplier, ZMTBase.Config.apparatusValueScaler.Value);

                int oldValue = apparatus.scrapValue;
                int newValue = Mathf.RoundToInt(oldValue * scaledMultiplier);

                // Set on the server first and then sent with ZMTNetwork.SendScrapValue.
                apparatus.SetScrapValue(newValue);
                ZMTNetwork.SendScrapValue(apparatus);

                Logger.LogInfo($"Scaled apparatus value: {oldValue} -> {newValue}");
            }
        }

        /// <summary>
        /// Runs after every network object spawn on the server: it despawns blocked items on Oxyde
        /// or starts value scaling for listed items.
        /// </summary>
        [HarmonyPatch(typeof(NetworkObject))]
        internal class PreventSellScrapsOnOxydePatch
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(NetworkObject), "Spawn")]
            private static void OxydeDeletePatch(NetworkObject __instance)
            {
                if (!NetworkManager.Singleton.IsServer)
                    return;

                if (StartOfRound.Instance?.currentLevel == null)
                    return;

                GrabbableObject grabbable = __instance.GetComponent<GrabbableObject>();
                if (grabbable == null || grabbable.itemProperties == null)
                    return;

                // The name is trimmed once here and used trimmed in both the blocked set and the
                // scaling lists.
                string itemName = grabbable.itemProperties.itemName.Trim();
                if (string.IsNullOrEmpty(itemName))
                    return;

                // Don't allow specific items if selling is blocked on Oxyde
                if (ZMTBase.Config.PreventSellScrapsOnOxyde.Value)
                {
                    // With AllowSellScrapsOnDeadline on, nothing is blocked on deadline day; the
                    // scaling below is also skipped for that spawn.
                    if (ZMTBase.Config.AllowSellScrapsOnDeadline.Value && TimeOfDay.Instance.daysUntilDeadline == 0)
                        return;

                    // The ExtendedLevel is found by the current SelectableLevel, then its name is
                    // checked, so a missing match blocks nothing.
                    ExtendedLevel oxyde = PatchedContent.ExtendedLevels.Find(x =>
                        x.SelectableLevel == StartOfRound.Instance.currentLevel
                    );
                    if (oxyde != null && oxyde.NumberlessPlanetName == "Oxyde")
                    {
                        // Shotguns are caught by type whatever their name; other items only by the
                        // case-insensitive BlockedItems set.
                        if (grabbable is ShotgunItem || BlockedItems.Contains(itemName))
                        {
                            ZMTBase.Instance.StartCoroutine(DespawnBlockedItem(__instance, grabbable));
                            return;
                        }
                    }
                }

                // Scale apparatus and special scaling items
                if (ZMTBase.Config.apparatusScale.Value)
                {
                    // Both lists are ';'-separated and compared trimmed and without case; a name
                    // on both lists counts as apparatus and gets full scaling.
                    string[] apparatusItemsString = ZMTBase.Config.apparatusItems.Value.Split(';', System.StringSplitOptions.RemoveEmptyEntries);
                    string[] specialItemsString = ZMTBase.Config.specialScalingItems.Value.Split(';', System.StringSplitOptions.RemoveEmptyEntries);

                    bool isApparatus = apparatusItemsString.Any(x => x.Trim().Equals(itemName, System.StringComparison.OrdinalIgnoreCase));
                    bool isSpecial = specialItemsString.Any(x => x.Trim().Equals(itemName, System.StringComparison.OrdinalIgnoreCase));

                    if (!isApparatus && !isSpecial)
                        return;

                    ZMTBase.Instance.StartCoroutine(ScaleSpecialScrapValue(grabbable, isApparatus));
                }
            }

            /// <summary>
            /// Waits until the ship phase ends, then skips items already in the ship room or
            /// elevator, so stored scrap is not rescaled; zero or negative multipliers end the
            /// coroutine.
            /// </summary>
            static IEnumerator ScaleSpecialScrapValue(GrabbableObject grabbable, bool fullScaling)
            {
                while (StartOfRound.Instance.inShipPhase)
                {
                    yield return null;
                }

                if (grabbable == null || grabbable.itemProperties == null)
                    yield break;

                if (grabbable.isInShipRoom || grabbable.isInElevator)
                    yield break;

                if (RoundManager.Instance?.currentLevel == null)
                    yield break;

                if (!NetworkManager.Singleton.IsServer)
                    yield break;

                float weatherMultiplier = WeatherRegistry.WeatherManager
                    .GetCurrentWeather(RoundManager.Instance.currentLevel)
                    .ScrapValueMultiplier;

                if (weatherMultiplier <= 0)
                    yield break;

                float moonMultiplier =
                    RoundManager.Instance.scrapValueMultiplier / (0.4f * weatherMultiplier);

                if (moonMultiplier <= 0)
                    yield break;

                float scaledMultiplier = Mathf.Pow(moonMultiplier, ZMTBase.Config.apparatusValueScaler.Value);

                // if we only want to negate the spawn multiplier
                if (fullScaling == false)
                {
                    // Example: moonMultiplier 2 and scaler 0.5 give 1.414 / 2, about 0.707, so 100
                    // becomes 71; with scaler 1 the factor is 1 and the value is unchanged.
                    scaledMultiplier /= moonMultiplier;
                }

                int oldValue = grabbable.scrapValue;
                int newValue = Mathf.RoundToInt(oldValue * scaledMultiplier);

                // An unchanged value ends here, so no network message is sent.
                if (oldValue == newValue)
                    yield break;

                grabbable.SetScrapValue(newValue);
                ZMTNetwork.SendScrapValue(grabbable);

                Logger.LogInfo($"Scaled {grabbable.itemProperties.itemName} value: {oldValue} -> {newValue}");
            }

            /// <summary>
            /// Compared without case against the trimmed item name; shotguns are also matched by
            /// type.
            /// </summary>
            private static readonly HashSet<string> BlockedItems = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Shotgun",
                "Kitchen knife",
                "Coin",
                "Wayfarer's Wallet",
                "Crisp Dollar Bill",
                "Coilless Coilhead",
                "Bracken Remains",
                "Cadaver Flower",
                "Cartridge",
                "Cartridge [Glitched]",
                "Cartridge [Racing into the Night]",
                "CartridgeRDA",
                "Cartridge [ReDreaming Angel]",
                "CartridgeRITN",
                "Clay Surgeon Scissors",
                "Coil-Head Core",
                "Common Enemy Remains",
                "Dead Baboon Hawk",
                "Dead Backwater Gunkfish",
                "Dead Bunker Spider",
                "Dead Hoarder Bug",
                "Dead Hygrodere",
                "Dead Maneater",
                "Dead Manticoil",
                "Dead Nutcracker",
                "Dead Snare Flea",
                "Dead Spore Lizard",
                "Dead Thumper",
                "Dead Tulip Snake",
                "Eyeless Dog Teeth",
                "Feiopar Head",
                "Forest Keeper Sapling",
                "Jester Box",
                "Kidnapper Fox Tail",
                "Old Bird Core",
                "Rare Enemy Remains",
                "Strange Device",
                "UltraRare Enemy Remains",
                "Vials of Ectoplasm",
            };

            static IEnumerator DespawnBlockedItem(NetworkObject networkObject, GrabbableObject grabbable)
            {
                // give it a bit to default spawn into the ground properly
                yield return new WaitForSeconds(0.25f);

                // The object may already be despawned during the wait, and only the server can
                // despawn it.
                if (!networkObject.IsSpawned || !NetworkManager.Singleton.IsServer)
                    yield break;

                if (grabbable == null)
                    yield break;

                // Skip if the shotgun is wielded by a living Nutcracker
                ShotgunItem shotgun = grabbable as ShotgunItem;
                if (shotgun != null)
                {
                    // The scene is searched only for shotguns, so that a gun held by a living
                    // Nutcracker stays with it.
                    NutcrackerEnemyAI[] nutcrackers = UnityEngine.Object.FindObjectsOfType<NutcrackerEnemyAI>();
                    foreach (var nutcracker in nutcrackers)
                    {
                        if (nutcracker != null && !nutcracker.isEnemyDead && nutcracker.gun == shotgun)
                        {
                            Logger.LogDebug("Keeping Nutcracker shotgun");
                            yield break;
                        }
                    }
                }

                Logger.LogInfo("Removing " + grabbable.itemProperties.itemName + " on Oxyde");
                // Despawned on the server, so the object is gone on every client.
                networkObject.Despawn();
            }
        }

        /// <summary>
        /// On each ragdoll Start with bodies0Value on, sets the body's scrap value to 0 and sends
        /// it with the same SendScrapValue used for scaled scrap.
        /// </summary>
        [HarmonyPatch(typeof(RagdollGrabbableObject))]
        internal static class PlayerBodyValuePatch
        {
            [HarmonyPatch(typeof(RagdollGrabbableObject), "Start")]
            [HarmonyPostfix]
            static void StartPostPatch(RagdollGrabbableObject __instance)
            {
                if (!ZMTBase.Config.bodies0Value.Value)
                    return;

                __instance.SetScrapValue(0);
                ZMTNetwork.SendScrapValue(__instance);
            }
        }
    }
}
