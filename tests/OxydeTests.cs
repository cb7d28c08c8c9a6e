/*
 * Drives the Oxyde lock through its settings and reads the route price and HUD tip that result,
 * with 99999 as the price the tests expect while Oxyde is locked. The tests cover day-based costs,
 * the four lock modes, the roll kept with the save, the tablet override, a gamemode's own moon
 * list, relocking on firing, and the despawning of sellable items on Oxyde. Each test sets Config
 * first, then hosts, then steps days, quotas, the terminal or frames before checking.
 */
using Dawn;
using Dusk;
using Xunit;
using static TeltaRen.Tests.World;

namespace TeltaRen.Tests
{
    public class OxydeTests
    {
        [Fact]
        public void DayCostsAndOddOnlyLockWithOneTipAQuota()
        {
            World w = new World();
            Config.OxydeLockMode.Value = ConfigHandler.OxydeLockModes.OddOnly;
            Config.ThreeDayOxydeCost.Value = 800;
            Config.OneDayOxydeCost.Value = 200;
            w.Host();
            // Quota 1 is odd, so OddOnly opens Oxyde on the first day at the three-day cost of
            // 800, and a tip announces it.
            Assert.Equal(800, w.Moon("Oxy").RoutePrice);
            Assert.Equal(("Oxyde", "Oxyde is available this quota!"), w.Hud.LastTip);

            // The tip is cleared so the check below can show that later days raise no new one.
            w.Hud.LastTip = default;
            w.Round.PassTimeToNextDay();
            // The next day reads 1500 with no two-day cost set, and the day after uses the one-day
            // cost of 200.
            Assert.Equal(1500, w.Moon("Oxy").RoutePrice);
            w.Round.PassTimeToNextDay();
            Assert.Equal(200, w.Moon("Oxy").RoutePrice);
            Assert.Equal(default, w.Hud.LastTip);

            // A new quota makes it quota 2, which is even, so OddOnly locks Oxyde and the tip says
            // so.
            w.Time.SetNewProfitQuota();
            Assert.Equal(99999, w.Moon("Oxy").RoutePrice);
            Assert.Equal(("Oxyde", "Oxyde is not available this quota."), w.Hud.LastTip);
        }

        [Theory]
        [InlineData(ConfigHandler.OxydeLockModes.EvenOnly, 0, 0)] // quota 1 is odd, quota 2 even
        [InlineData(ConfigHandler.OxydeLockModes.Threshold, 2999, 3000)]
        [InlineData(ConfigHandler.OxydeLockModes.Rng, 75, 74)] // open while the roll is under the chance
        public void LockModeBoundaries(ConfigHandler.OxydeLockModes mode, int lockedAt, int openAt)
        {
            World w = new World();
            Config.OxydeLockMode.Value = mode;
            w.Host();
            // Quota and roll get the same number, so one line serves both the Threshold case and
            // the Rng case.
            w.Time.profitQuota = Data.currentQuotaRoll = lockedAt;
            w.Terminal.BeginUsingTerminal();
            Assert.Equal(99999, w.Moon("Oxy").RoutePrice);
            w.Time.profitQuota = Data.currentQuotaRoll = openAt;
            // For EvenOnly, one fulfilled quota moves on to quota 2. The other modes stay at 0.
            w.Time.timesFulfilledQuota = mode == ConfigHandler.OxydeLockModes.EvenOnly ? 1 : 0;
            w.Terminal.BeginUsingTerminal();
            Assert.Equal(1500, w.Moon("Oxy").RoutePrice);
        }

        [Fact]
        public void RngRollIsSavedAndKeptOnReload()
        {
            World w = new World();
            Config.OxydeLockMode.Value = ConfigHandler.OxydeLockModes.Rng;
            w.Host();
            // 101 can never be under the unlock chance, because the settings test shows that
            // chance clamped to 100. This roll therefore keeps Oxyde locked.
            int roll = Data.currentQuotaRoll = 101;
            Data.ZMTSaveData();

            // A World given the old save name keeps the settings and reads the saved roll back.
            World reloaded = new World(w.Game.currentSaveFileName);
            reloaded.Host();
            Assert.Equal(roll, Data.currentQuotaRoll);
            Assert.Equal(99999, reloaded.Moon("Oxy").RoutePrice);
        }

        [Fact]
        public void TabletOpensOxydeForTheQuotaWhateverTheLock()
        {
            World w = new World();
            Config.OxydeLockMode.Value = ConfigHandler.OxydeLockModes.Threshold;
            w.Host();
            Assert.Equal(99999, w.Moon("Oxy").RoutePrice);

            // The tablet overrides the Threshold lock at once. The flag reset and reload show that
            // the override was saved.
            w.Spawn<GrabbableObject>("Oxyde Tablet").ItemActivate(true);
            Assert.Equal(1500, w.Moon("Oxy").RoutePrice);
            Data.isOxydeOveride = false;
            Data.ZMTLoadData();
            Assert.True(Data.isOxydeOveride);

            // The override lasts for one quota, and the next quota relocks Oxyde.
            w.Time.SetNewProfitQuota();
            Assert.Equal(99999, w.Moon("Oxy").RoutePrice);
        }

        [Fact]
        public void GamemodeLockIsKept()
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.SMHQ;
            Config.SMHQMoons.Value = "Exp";
            // Every day cost is 5, so the 99999 price shows that SMHQ's list, which lacks Oxyde,
            // outweighs both the tablet and the costs.
            Config.ZeroDaysOxydeCost.Value = Config.OneDayOxydeCost.Value = Config.TwoDayOxydeCost.Value = Config.ThreeDayOxydeCost.Value = 5;
            w.Host();
            w.Spawn<GrabbableObject>("Oxyde Tablet").ItemActivate(true);
            Assert.Equal(99999, w.Moon("Oxy").RoutePrice);
        }

        [Fact]
        public void FiringRelocksOxydeAndKeepsItHidden()
        {
            World w = new World().Host();
            ProgressivePredicate predicate = new ProgressivePredicate(true, true);
            DawnMoons.Known[w.Level("Oxy")] = new DawnMoonInfo();
            DawnMoons.Known[w.Level("Oxy")].DawnPurchaseInfo.PurchasePredicate = predicate;
            Data.isOxydeOveride = true;
            w.Round.EndPlayersFiredSequenceClientRpc();
            Assert.False(predicate.ProgressiveStates.IsUnlocked);
            Assert.True(predicate.ProgressiveStates.IsHidden);
            Assert.False(Data.isOxydeOveride);
        }

        [Fact]
        public void SellingScrapsAreDespawnedLeavingOxyde()
        {
            World w = new World().Host();
            w.Round.currentLevel = w.Level("Oxy");
            // The lower-case cube is despawned along with the scraps when the ship leaves, but the
            // gold bar is not.
            GrabbableObject scraps = w.Spawn<GrabbableObject>("Shredded Scraps");
            GrabbableObject cube = w.Spawn<GrabbableObject>("compacted cube");
            GrabbableObject gold = w.Spawn<GrabbableObject>("Gold bar");
            w.Round.ShipHasLeft();
            Assert.False(scraps.NetworkObject.IsSpawned);
            Assert.False(cube.NetworkObject.IsSpawned);
            Assert.True(gold.NetworkObject.IsSpawned);

            // On another moon the same scraps survive.
            w.Round.currentLevel = w.Level("Exp");
            scraps = w.Spawn<GrabbableObject>("Shredded Scraps");
            w.Round.ShipHasLeft();
            Assert.True(scraps.NetworkObject.IsSpawned);
        }

        [Fact]
        public void ExtraLootIsDespawnedOnOxydeButANutcrackersGun()
        {
            World w = new World().Host();
            Config.PreventSellScrapsOnOxyde.Value = Config.AllowSellScrapsOnDeadline.Value = true;
            w.Round.currentLevel = w.Level("Oxy");
            // The trailing space in the item name does not stop the coin from being despawned.
            GrabbableObject coin = w.Spawn<GrabbableObject>("Coin ");
            ShotgunItem dropped = w.Spawn<ShotgunItem>("Double-barrel");
            ShotgunItem held = w.Spawn<ShotgunItem>("Shotgun");
            new UnityEngine.GameObject("Nutcracker").AddComponent<NutcrackerEnemyAI>().gun = held;
            // The coin is still there after two frames and gone after two more, so the despawn
            // comes after a delay.
            w.Frames(2);
            Assert.True(coin.NetworkObject.IsSpawned);
            w.Frames(2);
            Assert.False(coin.NetworkObject.IsSpawned);
            Assert.False(dropped.NetworkObject.IsSpawned);
            Assert.True(held.NetworkObject.IsSpawned);

            // With extra loot allowed on deadline, a coin spawned while no days remain is kept,
            // and so is one spawned on another moon.
            w.Time.daysUntilDeadline = 0;
            coin = w.Spawn<GrabbableObject>("Coin");
            w.Time.daysUntilDeadline = 1;
            w.Round.currentLevel = w.Level("Exp");
            GrabbableObject elsewhere = w.Spawn<GrabbableObject>("Coin");
            w.Frames(5);
            Assert.True(coin.NetworkObject.IsSpawned);
            Assert.True(elsewhere.NetworkObject.IsSpawned);
        }
    }
}
