using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using Dawn;
using Dusk;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using File = System.IO.File;

namespace TeltaRen;

internal class Patches {
    public static ManualLogSource Logger = ZMTBase.Logger;
    private delegate void SetFromServerDelegate(ProgressivePredicate instance, bool isUnlocked, bool isHidden);

    private static readonly SetFromServerDelegate SetFromServer =
        AccessTools.MethodDelegate<SetFromServerDelegate>(
            AccessTools.Method(typeof(ProgressivePredicate), "SetFromServer")
        );

    private static void LockMoon(SelectableLevel level) {
        var dawnInfo = level.GetDawnInfo();
        var pr = dawnInfo?.DawnPurchaseInfo.PurchasePredicate as ProgressivePredicate;
        if (pr == null) {
            return;
        }

        if (SetFromServer == null) {
            Patches.Logger.LogError("Could not find ProgressivePredicate.SetFromServer!");
            return;
        }

        SetFromServer(pr, isUnlocked: false, isHidden: pr.ProgressiveStates.IsHidden);
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
    public static class OxydeTabletActivatePatch {
        public static void Postfix(GrabbableObject __instance) {
            if (!ZMTBase.Config.OxydeTabletForceUnlocksOxyde.Value) return;

            var props = __instance.itemProperties;
            if (props == null) return;

            if (props.itemName != "Oxyde Tablet") return;

            ZMTNetwork.SendOxydeTablet(true);
        }
    }

    [HarmonyPatch(typeof(Terminal))]
    internal class TerminalPatch {
        [HarmonyPatch("SetItemSales")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void SetItemSalesPatch(Terminal __instance) {
            if (ZMTBase.Config.noFirstDayShopSales.Value) {
                if (TimeOfDay.Instance.timesFulfilledQuota < 1 && TimeOfDay.Instance.daysUntilDeadline >= 3) {
                    for (int i = 0; i < __instance.itemSalesPercentages.Length; i++) {
                        __instance.itemSalesPercentages[i] = 100;
                    }
                }
            }
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void TerminalStartPatch(ref Terminal __instance) {
            Logger.LogDebug("Terminal patch detected");
            ZMTBase.Instance.displayedOxydeAlertForQuota = false;
            ZMTBase.Instance.SaveDefaultMoonPrices();
            ZMTBase.Instance.SaveDefaultMoonRiskLevels();
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.CalculateMoonRiskLevels();
            ZMTBase.Instance.SetOxydeCostFromConfigs();
        }

        [HarmonyPatch("BeginUsingTerminal")]
        [HarmonyPostfix]
        private static void TerminalBeginUsePatch(ref Terminal __instance) {
            Logger.LogDebug("Terminal begin use patch detected");
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.CalculateMoonRiskLevels();
            ZMTBase.Instance.SetOxydeCostFromConfigs();
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void gatherGroupCreditsValue(ref int ___groupCredits) {
            ZMTBase.Instance.groupCredits = ___groupCredits;
        }
    }

    [HarmonyPatch(typeof(EntranceTeleport))]
    internal class InteriorNamePatch {
        public static bool shownToday = false;
        private static int lastShownDay = -1;

        [HarmonyPatch(nameof(EntranceTeleport.TeleportPlayerClientRpc))]
        [HarmonyPostfix]
        static void TeleportPlayerClientRPCPatch(EntranceTeleport __instance, int playerObj) {
            if (!ZMTBase.Config.interiorNamePopup.Value) return;

            if (!__instance.isEntranceToBuilding) return;

            if (StartOfRound.Instance == null) return;
            int currentDay = StartOfRound.Instance.gameStats.daysSpent;

            if (lastShownDay != currentDay) {
                shownToday = false;
                lastShownDay = currentDay;
                Logger.LogDebug($"InteriorName: Reset popup for day {currentDay}");
            }

            if (shownToday) return;

            if (GameNetworkManager.Instance == null) return;
            if (GameNetworkManager.Instance.localPlayerController == null)
                return;

            if (__instance.playersManager == null) return;
            if (__instance.playersManager.allPlayerScripts == null) return;
            if (playerObj < 0 || playerObj >= __instance.playersManager.allPlayerScripts.Length) return;
            if (__instance.playersManager.allPlayerScripts[playerObj] !=
                GameNetworkManager.Instance.localPlayerController) {
                return;
            }

            Logger.LogDebug("InteriorName: Local player entered through entrance");
            ZMTBase.Instance.StartCoroutine(ShowInteriorPopupDelayed(__instance));
        }

        static void HandlePopup(EntranceTeleport __instance) {
            if (!__instance.isEntranceToBuilding) return;
            if (shownToday) return;

            string formattedName = Utils.GetCurrentInteriorName();


            if (string.IsNullOrEmpty(formattedName)) {
                Logger.LogWarning("InteriorName: Could not determine the current interior name!");
                return;
            }

            Logger.LogInfo("Interior default name is " + formattedName);

            var overrides = ZMTBase.Config.interiorsAndOverrides.Value.Split(
                new char[] { ';' },
                StringSplitOptions.RemoveEmptyEntries
            );

            bool foundOverride = false;
            foreach (var entry in overrides) {
                var pair = entry.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length == 2 &&
                    pair[0].Trim().Equals(formattedName, StringComparison.OrdinalIgnoreCase)) {
                    formattedName = pair[1].Trim();
                    foundOverride = true;
                    Logger.LogWarning("Interior name found in config");
                    break;
                }
            }

            if (ZMTBase.Config.fixInteriorNames.Value && !foundOverride) {
                formattedName = Utils.CleanInteriorName(formattedName);
                Logger.LogInfo("Interior name is now " + formattedName);
            }

            string percentageText = "";
            if (ZMTBase.Config.addPercentageInfo.Value) {
                var dungeonInfo = Utils.GetCurrentDungeonInfo();
                float chance = Utils.GetInteriorChance(dungeonInfo);

                if (chance >= 0.0f) {
                    percentageText = $"(Interior Chance: {chance:0.##}%)";
                }
            }

            Logger.LogInfo("InteriorName: Displaying popup for " + formattedName);

            HUDManager.Instance.DisplayTip(
                ZMTBase.Config.interiorTitlePopup.Value,
                ZMTBase.Config.interiorNamePrefix.Value + " " + formattedName + " " + percentageText
            );

            shownToday = true;
        }

        static IEnumerator ShowInteriorPopupDelayed(EntranceTeleport entrance) {
            yield return new WaitForSeconds(0.2f);

            if (shownToday) yield break;

            try {
                HandlePopup(entrance);
            }
            catch (Exception ex) {
                Logger.LogError($"InteriorName: Error displaying popup: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal class StartOfRoundPatch {
        private static int lastAutoRoutedDay = -1;
        private static bool hasRequestedRandomMoons = false;
        private static bool isRequestingRandomMoons = false;
        internal static void RandomMoonsSyncReceived() => hasRequestedRandomMoons = true;
        internal static void ResetRandomMoonsSync() => hasRequestedRandomMoons = false;

        [HarmonyPatch("StartGame")]
        [HarmonyPrefix]
        static void Prefix() {
            InteriorNamePatch.shownToday = false;
        }

        [HarmonyPatch("EndPlayersFiredSequenceClientRpc")]
        [HarmonyPostfix]
        static void ResetHasRerouted() {
            ZMTBase.Instance.hasRoutedForThisQuota = false;
            ZMTBase.Instance.displayedOxydeAlertForQuota = false;
            ZMTBase.ModDataInstance.hasReroutedCompany = false;
            ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
            ZMTBase.ModDataInstance.seedSetForQuota = false;
            ZMTBase.ModDataInstance.isOxydeOveride = false;
            ZMTBase.ModDataInstance.ZMTSaveData();

            if (ZMTBase.Config.RelockOxydeOnEject.Value) {
                var level = PatchedContent.ExtendedLevels.Find(x => x.NumberlessPlanetName == "Oxyde");
                if (level == null) return;
                LockMoon(level.SelectableLevel);
                Logger.LogInfo("Oxyde is now re-locked!");
            }
        }

        [HarmonyPatch("PassTimeToNextDay")]
        [HarmonyPostfix]
        static void PassTimeToNextDay() {
            Logger.LogDebug("PassTimeToNextDay patch detected");
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.CalculateMoonRiskLevels();
            ZMTBase.Instance.SetOxydeCostFromConfigs();

            if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.DayIronman
                && ZMTBase.Config.IronmanAutoRoute.Value
                && GameNetworkManager.Instance != null
                && GameNetworkManager.Instance.isHostingGame
                && StartOfRound.Instance != null
                && StartOfRound.Instance.CanChangeLevels()
                && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota) {
                ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
                ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, false);
            }
        }

        [HarmonyPatch("ArriveAtLevel")]
        [HarmonyPostfix]
        static void ArriveAtLevelPatch() {
            Logger.LogDebug("ArriveAtLevel patch detected");
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.CalculateMoonRiskLevels();
            ZMTBase.Instance.SetOxydeCostFromConfigs();
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        static void AutoShipToCompanyBuilding(StartOfRound __instance) {
            if (StartOfRound.Instance == null) return;
            if (StartOfRound.Instance.currentLevel == null) return;
            if (GameNetworkManager.Instance == null) return;
            if (!GameNetworkManager.Instance.isHostingGame) return;
            if (TimeOfDay.Instance == null) return;
            if (!StartOfRound.Instance.CanChangeLevels()) return;

            bool isEmergency = ZMTBase.Config.AutoCompanyBuilding.Value && TimeOfDay.Instance.daysUntilDeadline == 0 &&
                               TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota;
            if (ZMTBase.Config.AutoCompanyBuilding.Value && !ZMTBase.Instance.hasRoutedForThisQuota &&
                !ZMTBase.ModDataInstance.hasReroutedCompany && TimeOfDay.Instance.daysUntilDeadline == 0 &&
                TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota) {
                Logger.LogDebug("Trying to reroute ship");
                ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, true);
            }

            if (!isEmergency &&
                ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.DayIronman
                && ZMTBase.Config.IronmanAutoRoute.Value
                && TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota) {
                int currentDay = StartOfRound.Instance.gameStats.daysSpent + 1 -
                                 TimeOfDay.Instance.timesFulfilledQuota;
                if (lastAutoRoutedDay != currentDay) {
                    Logger.LogDebug(
                        $"DayIronman attempting automatic routing for day {currentDay + 1}"
                    );
                    ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
                    ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, false);
                    lastAutoRoutedDay = currentDay;
                }
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        static void RequestRandomMoonsIfNeeded() {
            if (ZMTBase.Config.gamemode.Value != ConfigHandler.Gamemode.RandomMoons) return;
            if (!NetworkManager.Singleton.IsConnectedClient) return;
            if (NetworkManager.Singleton.IsHost) return;
            if (ZMTBase.Instance == null) return;
            if (hasRequestedRandomMoons) return;
            if (isRequestingRandomMoons) return;

            ZMTBase.Instance.StartCoroutine(RequestRandomMoonsCoroutine());
        }

        private static IEnumerator RequestRandomMoonsCoroutine() {
            isRequestingRandomMoons = true;

            while (!hasRequestedRandomMoons) {
                if (!NetworkManager.Singleton.IsConnectedClient || NetworkManager.Singleton.IsHost) {
                    break;
                }

                ZMTNetwork.RequestRandomMoons();
                yield return new WaitForSecondsRealtime(3f);
            }

            isRequestingRandomMoons = false;
        }

        [HarmonyPatch("ShipHasLeft")]
        [HarmonyPostfix]
        static void ShipHasLeftPatch() {
            if (ZMTBase.Config.DestroyOxydeSellScrapsInOrbit.Value) {
                ZMTBase.Instance.CheckForScrapsToDestroy();
            }
        }

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void StartOfRoundStartPatch() {
            if (ZMTBase.Config.gamemode.Value != ConfigHandler.Gamemode.RandomMoons) return;
            if (!NetworkManager.Singleton.IsListening) return;

            if (NetworkManager.Singleton.IsHost) return;

            Logger.LogDebug("Random Moons client joined, requesting selection");
            ZMTNetwork.RequestRandomMoons();
        }
    }


    [HarmonyPatch(typeof(GameNetworkManager))]
    internal class GameNetworkManagerPatch {
        [HarmonyPatch("StartHost")]
        [HarmonyPostfix]
        static void StartsHostPatch() {
            ZMTBase.Instance.hasRoutedForThisQuota = false;
            ZMTBase.ModDataInstance.hasReroutedCompany = false;
            ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
            if (!ZMTBase.ModDataInstance.seedSetForQuota) {
                ZMTBase.Instance?.RollNewSeed();
            }

            ZMTBase.Instance.displayedOxydeAlertForQuota = false;

            if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons) {
                ZMTBase.Instance.LoadRandomMoonsFromSave();
            }
        }

        [HarmonyPatch("SaveGame")]
        [HarmonyPostfix]
        static void SaveGameValuesPatch() {
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.CalculateMoonRiskLevels();
            ZMTBase.Instance.SetOxydeCostFromConfigs();
        }

        [HarmonyPatch(nameof(GameNetworkManager.ResetSavedGameValues))]
        [HarmonyPostfix]
        static void ResetSavedGameValuesPatch() {
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.CalculateMoonRiskLevels();
            ZMTBase.Instance.SetOxydeCostFromConfigs();
        }
    }


    [HarmonyPatch(typeof(TimeOfDay))]
    internal class TimeOfDayPatch {
        [HarmonyPatch("SetNewProfitQuota")]
        [HarmonyPrefix]
        static void SetNewProfitQuotaPatchPre() {
            ZMTBase.Instance.hasRoutedForThisQuota = false;
            ZMTBase.Instance.displayedOxydeAlertForQuota = false;
            ZMTBase.ModDataInstance.seedSetForQuota = false;
            ZMTBase.ModDataInstance.isOxydeOveride = false;
            ZMTBase.ModDataInstance.hasReroutedCompany = false;
            ZMTBase.ModDataInstance.hasReroutedMoonPair = false;
            ZMTBase.ModDataInstance.ZMTSaveData();
            ZMTBase.Instance.RollNewSeed();
            if (ZMTBase.Config.gamemode.Value != ConfigHandler.Gamemode.RandomMoons) {
                ZMTBase.Instance.CalculateMoonPrices();
            }

            ZMTBase.Instance.CalculateMoonRiskLevels();
        }

        [HarmonyPatch(nameof(TimeOfDay.SetNewProfitQuota))]
        [HarmonyPostfix]
        static void SetNewProfitQuotaPatchPost() {
            ZMTBase.Instance.SetOxydeCostFromConfigs();
            if (ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons) {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost) {
                    Logger.LogDebug("Random Moons new quota detected");
                    ZMTBase.Instance.RollRandomMoons();
                }
                else {
                    StartOfRoundPatch.ResetRandomMoonsSync();
                }

                ZMTBase.Instance.CalculateMoonPrices();
            }
        }

        [HarmonyPatch(nameof(TimeOfDay.SetBuyingRateForDay))]
        [HarmonyPostfix]
        static void SetBuyingRateForDayPatch() {
            ZMTBase.Instance.ModifyBuyingRate();
        }

        [HarmonyPatch(nameof(TimeOfDay.UpdateProfitQuotaCurrentTime))]
        [HarmonyPostfix]
        static void UpdateProfitQuotaCurrentTimePatch() {
            if (StartOfRound.Instance == null) return;
            if (StartOfRound.Instance.currentLevel == null) return;
            if (GameNetworkManager.Instance == null) return;
            if (!GameNetworkManager.Instance.isHostingGame) return;
            if (TimeOfDay.Instance == null) return;
            bool isIronmanOrSMHQGamemode =
                ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.QuotaIronman ||
                ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.SMHQ ||
                ZMTBase.Config.gamemode.Value == ConfigHandler.Gamemode.RandomMoons;
            bool isEmergency = ZMTBase.Config.AutoCompanyBuilding.Value && TimeOfDay.Instance.daysUntilDeadline == 0 &&
                               TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota;

            if (ZMTBase.Config.IronmanAutoRoute.Value &&
                isIronmanOrSMHQGamemode &&
                !isEmergency &&
                StartOfRound.Instance.CanChangeLevels() &&
                !ZMTBase.ModDataInstance.hasReroutedMoonPair &&
                TimeOfDay.Instance.quotaFulfilled < TimeOfDay.Instance.profitQuota) {
                Logger.LogDebug("Attempting automatic moon routing");
                ZMTBase.Instance.rerouteShip(GameNetworkManager.Instance, false);
            }
        }
    }


    [HarmonyPatch(typeof(NetworkObject))]
    internal class PreventSellScrapsOnOxydePatch {
        private static readonly HashSet<string> BlockedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Shotgun",
            "Kitchen knife",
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
            "Vials of Ectoplasm"
        };

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NetworkObject), nameof(NetworkObject.Spawn))]
        private static void NetworkObjectSpawnPost(NetworkObject __instance) {
            if (!ZMTBase.Config.PreventSellScrapsOnOxyde.Value) return;
            if (!NetworkManager.Singleton.IsServer) return;
            if (StartOfRound.Instance?.currentLevel == null) return;
            var extendedLevel = PatchedContent.ExtendedLevels.Find(x =>
                x.SelectableLevel == StartOfRound.Instance.currentLevel);

            if (extendedLevel == null || extendedLevel.NumberlessPlanetName != "Oxyde") return;

            var grabbable = __instance.GetComponent<GrabbableObject>();
            if (grabbable == null || grabbable.itemProperties == null) return;

            string itemName = grabbable.itemProperties.itemName?.Trim();
            if (string.IsNullOrEmpty(itemName)) return;

            bool isShotgun = grabbable is ShotgunItem;
            if (!isShotgun && !BlockedItems.Contains(itemName)) return;
            ZMTBase.Instance.StartCoroutine(DespawnBlockedItem(__instance, grabbable));
        }

        private static IEnumerator DespawnBlockedItem(NetworkObject networkObject, GrabbableObject grabbable) {
            yield return new WaitForSeconds(0.25f);

            if (!networkObject.IsSpawned || !NetworkManager.Singleton.IsServer) yield break;
            if (grabbable == null) yield break;
            if (grabbable is ShotgunItem shotgun) {
                var enemies = UnityEngine.Object.FindObjectsOfType<NutcrackerEnemyAI>();
                foreach (var nutcracker in enemies) {
                    if (nutcracker != null && !nutcracker.isEnemyDead && nutcracker.gun == shotgun) {
                        Logger.LogDebug("Preserving Nutcracker shotgun");
                        yield break;
                    }
                }
            }

            Logger.LogWarning($"Removing {grabbable.itemProperties.itemName} on Oxyde");
            networkObject.Despawn(true);
        }
    }


    internal class PlayerBodyValuePatch {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RagdollGrabbableObject), nameof(RagdollGrabbableObject.Start))]
        private static void StartPostPatch(RagdollGrabbableObject __instance) {
            if (ZMTBase.Config.bodies0Value.Value) {
                __instance.SetScrapValue(0);
            }
        }
    }
}
