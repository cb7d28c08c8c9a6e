/*
 * Xunit tests that run the plugin's behaviour through the stubbed game: the interior tip shown
 * when the local player enters the building, interior name overrides, cleanup and chance, risk
 * levels raised by weather, the Company buying rate and first-day shop sales. Each test builds a
 * World, sets Config values, calls the game methods and then reads the result from HUDManager,
 * TimeOfDay, Terminal or the levels' risk text.
 */
using DunGen.Graph;
using GameNetcodeStuff;
using UnityEngine;
using WeatherRegistry;
using Xunit;
using static TeltaRen.Tests.World;

namespace TeltaRen.Tests
{
    public class InteriorRiskAndShopTests
    {
        /// <summary>
        /// Makes the day's interior index 1, ResearchStationFlow, with the given rarities for
        /// indexes 0 and 1, so at least two rarities are needed. Player 0 is the local player, and
        /// the ship lands. With rarities 300 and 100 the interior holds 100 of 400, which is the
        /// 25% the tests expect.
        /// </summary>
        private static EntranceTeleport Interior(World w, params int[] rarities)
        {
            w.Rounds.dungeonFlowTypes = new[]
            {
                new IndoorMapType { dungeonFlow = new DungeonFlow { name = "Level1Flow" } },
                new IndoorMapType { dungeonFlow = new DungeonFlow { name = "ResearchStationFlow" } },
            };
            w.Rounds.currentDungeonType = 1;
            w.Rounds.currentLevel.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = rarities[0] }, new IntWithRarity { id = 1, rarity = rarities[1] } };
            GameObject players = new GameObject("Players");
            w.Round.allPlayerScripts = new[] { players.AddComponent<PlayerControllerB>(), players.AddComponent<PlayerControllerB>() };
            w.Game.localPlayerController = w.Round.allPlayerScripts[0];
            EntranceTeleport entrance = players.AddComponent<EntranceTeleport>();
            entrance.playersManager = w.Round;
            entrance.isEntranceToBuilding = true;
            w.Round.StartGame();
            return entrance;
        }

        [Fact]
        public void InteriorNameShownOnceADayWhenTheLocalPlayerEnters()
        {
            World w = new World().Host();
            EntranceTeleport entrance = Interior(w, 300, 100);
            entrance.TeleportPlayerClientRpc(1);
            entrance.TeleportPlayerClientRpc(0);
            // The tip is still absent after one frame but present after three frames in all, so it
            // shows only after a delay.
            w.Frames();
            Assert.Equal(default, w.Hud.LastTip);
            w.Frames(2);
            Assert.Equal(("Current Interior", "Interior: Research Station (Interior Chance: 25%)"), w.Hud.LastTip);

            // Entering again on the same day, then leaving on the next day, must show nothing,
            // because the tip comes once a day and only on entering.
            w.Hud.LastTip = default;
            entrance.TeleportPlayerClientRpc(0);
            entrance.isEntranceToBuilding = false;
            w.Round.PassTimeToNextDay();
            entrance.TeleportPlayerClientRpc(0);
            w.Frames(3);
            Assert.Equal(default, w.Hud.LastTip);
        }

        /// <summary>
        /// In case one the lowercase key still matches, giving ACF. In case two the empty override
        /// keeps the cleaned name, and zero rarities drop the chance, leaving a trailing space. In
        /// case three there are no overrides and cleanup is off, so the raw name shows, with 1 of 2
        /// giving 50%.
        /// </summary>
        [Theory]
        [InlineData("researchstationflow@ACF;ResearchStationFlow@", true, 300, 100, "Interior: ACF (Interior Chance: 25%)")]
        [InlineData("ResearchStationFlow@;Level1Flow@Facility", true, 0, 0, "Interior: Research Station ")]
        [InlineData("", false, 1, 1, "Interior: ResearchStationFlow (Interior Chance: 50%)")]
        public void InteriorOverridesCleanupAndChance(string overrides, bool fix, int rarity0, int rarity1, string body)
        {
            World w = new World().Host();
            Config.interiorsAndOverrides.Value = overrides;
            Config.fixInteriorNames.Value = fix;
            Interior(w, rarity0, rarity1).TeleportPlayerClientRpc(0);
            w.Frames(3);
            Assert.Equal(body, w.Hud.LastTip.Body);
        }

        /// <summary>
        /// The cases expect camel case to be split, a trailing Flow or -Dungeon to be dropped, and
        /// underscores to become spaces. A capital run such as SDM stays one word, Flow inside a
        /// word is kept, and a bare DungeonFlow is left unchanged.
        /// </summary>
        [Theory]
        [InlineData("ResearchStationFlow", "Research Station")]
        [InlineData("Level1Flow", "Level 1")]
        [InlineData("Haunted_mansion-Dungeon", "Haunted mansion")]
        [InlineData("SDMLevelFlowering", "SDM Level Flowering")]
        [InlineData("DungeonFlow", "DungeonFlow")]
        public void CleanInteriorNameRules(string name, string cleaned)
        {
            Assert.Equal(cleaned, Utils.CleanInteriorName(name));
        }

        [Fact]
        public void RiskLevelsRaisedByWeather()
        {
            World w = new World();
            Config.ApplyRiskLevelChanges.Value = true;
            Config.WeathersAndRiskLevels.Value = "rainy@1;Stormy@lots;Eclipsed@2.5";
            WeatherManager.CurrentWeathers[w.Level("Exp")] = new Weather("Rainy");
            WeatherManager.CurrentWeathers[w.Level("Vow")] = new Weather("Stormy");
            WeatherManager.CurrentWeathers[w.Level("Art")] = new Weather("Eclipsed");
            WeatherManager.CurrentWeathers[w.Level("Gor")] = new Weather("Eclipsed");
            w.Host();
            // B+1 = A; C+0.5 (the default, "lots" is no number) rounds up to B; S++ +0.5 = S+++; S+ +2.5 capped; Safe kept.
            Assert.Equal("A B S+++ S+++ Safe", w.Risks("Exp Vow Oxy Art Gor"));

            // With the setting off, opening the terminal brings back each level's own risk text.
            Config.ApplyRiskLevelChanges.Value = false;
            w.Terminal.BeginUsingTerminal();
            Assert.Equal("B C S++ S+ Safe", w.Risks("Exp Vow Oxy Art Gor"));
        }

        [Fact]
        public void CompanyBuyingRateFromTheSettings()
        {
            World w = new World().Host();
            Config.NormalSellRate.Value = 0.8f;
            Config.ZeroDaysSellRate.Value = 1.5f;
            // The stub alone gives 1/(3+1) = 0.25 at three days until the deadline; the setting
            // turns this into 0.8.
            w.Time.SetBuyingRateForDay();
            Assert.Equal(0.8f, w.Time.companyBuyingRate);
            w.Time.daysUntilDeadline = 0;
            w.Time.SetBuyingRateForDay();
            Assert.Equal(1.5f, w.Time.companyBuyingRate);

            // With the changes off, the stub's own formula stands: 1/(0+1) = 1 at zero days.
            Config.ApplyBuyingChanges.Value = false;
            w.Time.SetBuyingRateForDay();
            Assert.Equal(1f, w.Time.companyBuyingRate);
        }

        [Fact]
        public void NoShopSalesOnTheFirstDay()
        {
            World w = new World().Host();
            Config.noFirstDayShopSales.Value = true;
            // At the default of three days until the deadline, every sale stays at 100, meaning no
            // discount. At two days, the stub's Range(50, 100) always gives a value below 100.
            w.Terminal.SetItemSales();
            Assert.All(w.Terminal.itemSalesPercentages, x => Assert.Equal(100, x));
            w.Time.daysUntilDeadline = 2;
            w.Terminal.SetItemSales();
            Assert.All(w.Terminal.itemSalesPercentages, x => Assert.True(x < 100));
        }
    }
}
