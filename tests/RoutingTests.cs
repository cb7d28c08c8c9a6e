/*
 * Checks route prices under the discounts and gamemodes, where the ship is rerouted, and that the
 * mod's data follows the save file. Each test starts from World's Rend orbit and 60 credits, sets
 * Config, hosts and reads prices through Prices, which joins each named moon's RoutePrice with
 * spaces. Route changes are driven through the terminal, days, quotas, firing or frames.
 */
using System.IO;
using Xunit;
using static TeltaRen.Tests.World;

namespace TeltaRen.Tests
{
    public class RoutingTests
    {
        [Fact]
        public void DiscountsFromTheCurrentMoon()
        {
            World w = new World().Host();
            // Opening the terminal prices every moon relative to the current one, and Rend itself
            // keeps its 900.
            w.Terminal.BeginUsingTerminal();
            // From Rend (900): Experimentation and Vow free, Dine +100, Artifice full, Company free.
            Assert.Equal("0 0 100 4500 0 900", w.Prices("Exp Vow Dine Art Gor Rend"));
        }

        /// <summary>
        /// Worked drops: Artifice 4500 to Oxyde 1500 is 3000 down, Artifice to Dine 1000 is 3500
        /// down, Experimentation 100 to Assurance 30 is 70 down, and Experimentation to Rend 900 is
        /// 800 up.
        /// </summary>
        [Theory]
        [InlineData("Art", "Oxy", 50)] // far enough down, but at or over the free cap: downgrade cost
        [InlineData("Art", "Dine", 0)] // $3500 or more down: free whatever the cap
        [InlineData("Exp", "Ass", 30)] // downgrade cost never above the moon's own price
        [InlineData("Exp", "Rend", 900)] // up by more than the upgrade threshold: full price
        public void DiscountRules(string from, string to, int price)
        {
            World w = new World().Host();
            w.Round.currentLevel = w.Level(from);
            w.Terminal.BeginUsingTerminal();
            Assert.Equal(price, w.Moon(to).RoutePrice);

            // With discounts off, a second terminal visit gives back each moon's base price from
            // World's table, whatever moon the ship is on.
            Config.ApplyDiscountChanges.Value = false;
            w.Terminal.BeginUsingTerminal();
            Assert.Equal("100 30 900 1000 1500 4500", w.Prices("Exp Ass Rend Dine Oxy Art"));
        }

        [Fact]
        public void QuotaIronmanPricesRestrictsAndRoutesEachQuota()
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.QuotaIronman;
            // Each group is a price followed by its moons, joined by '@'. The trailing ';' adds no
            // group.
            Config.IronmanMoons.Value = "0@Exp@Vow;300@Dine@Art;";
            Config.IronmanRestrictRouting.Value = Config.IronmanAutoRoute.Value = true;
            w.Host();
            // Quota 1 opens only the first group at its price of 0. Dine and Rend are locked, and
            // the Company stays at 0.
            Assert.Equal("0 0 99999 99999 0", w.Prices("Exp Vow Dine Rend Gor"));

            w.Time.SetNewProfitQuota();
            // Time passing in the new quota routes the ship to Dine, the first moon of the second
            // group, and locks the first group.
            w.Time.UpdateProfitQuotaCurrentTime();
            Assert.Same(w.Level("Dine"), w.Round.currentLevel);
            Assert.Equal("99999 300 300", w.Prices("Exp Dine Art"));
            Assert.True(Data.hasReroutedMoonPair);
        }

        [Fact]
        public void IronmanWithoutRestrictionPricesEveryGroup()
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.QuotaIronman;
            Config.IronmanMoons.Value = "0@Exp@Vow;300@Dine@Art; cheap@Rend";
            // " cheap" is not a number, so that entry is logged and Rend stays locked, while the
            // valid groups keep their prices.
            string log = Log(() => w.Host());
            Assert.Contains("cheap@Rend", log);
            Assert.Equal("0 0 300 300 99999", w.Prices("Exp Vow Dine Art Rend"));
        }

        [Theory]
        [InlineData(true, "0 99999")]
        [InlineData(false, "99999 300")]
        public void DayIronmanLoopsOrStaysOnTheLastGroup(bool loop, string prices)
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.DayIronman;
            Config.IronmanMoons.Value = "0@Exp;300@Dine";
            Config.IronmanRestrictRouting.Value = Config.IronmanAutoRoute.Value = true;
            Config.shouldIronmanLoop.Value = loop;
            w.Host();
            // Two days run through both groups. With looping the first group opens again; without
            // it, the last group stays open and the ship stays on Dine.
            w.Round.PassTimeToNextDay();
            w.Round.PassTimeToNextDay();
            Assert.Equal(prices, w.Prices("Exp Dine"));
            Assert.Same(w.Level(loop ? "Exp" : "Dine"), w.Round.currentLevel);
        }

        [Fact]
        public void SmhqOpensTheListedMoonsAndRoutesToTheFirst()
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.SMHQ;
            Config.SMHQMoons.Value = "vow@Exp@Nowhere";
            Config.IronmanAutoRoute.Value = true;
            // "vow" still matches Vow, and the unknown name is logged in quotes.
            string log = Log(() => w.Host());
            Assert.Contains("\"Nowhere\"", log);
            Assert.Equal("0 0 99999 99999 0", w.Prices("Vow Exp Rend Oxy Gor"));

            w.Time.UpdateProfitQuotaCurrentTime();
            // Auto-route goes to Vow, the first listed moon.
            Assert.Same(w.Level("Vow"), w.Round.currentLevel);
        }

        [Fact]
        public void RandomMoonsRolledPerQuotaAndKeptWithTheSave()
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.RandomMoons;
            Config.RandomMoons.Value = "Exp;Vow;Dine;Art";
            Config.randomMoonAmount.Value = 2;
            w.Host();
            string selection = Data.selectedRandomMoons;
            // Two of the four listed moons are kept, joined by ';', and the roll is recorded as
            // quota 0.
            Assert.Equal(2, selection.Split(';').Length);
            Assert.Equal(0, Data.lastRandomMoonsQuota);
            Assert.Equal("0 99999", w.Prices(selection.Split(';')[1] + " Rend"));

            World reloaded = new World(w.Game.currentSaveFileName);
            reloaded.Host();
            Assert.Equal(selection, Data.selectedRandomMoons);

            reloaded.Time.SetNewProfitQuota();
            Assert.Equal(1, Data.lastRandomMoonsQuota);
            // Asking for 9 of 4 moons yields all 4 after the reroll on firing.
            Config.randomMoonAmount.Value = 9;
            reloaded.Round.EndPlayersFiredSequenceClientRpc();
            Assert.Equal(4, Data.selectedRandomMoons.Split(';').Length);
        }

        [Fact]
        public void RoutesToTheCompanyOnDeadlineDayOncePerQuota()
        {
            World w = new World().Host();
            w.Time.daysUntilDeadline = 0;
            w.Frames();
            Assert.Same(w.Level("Gor"), w.Round.currentLevel);
            // Credits stay at 60, so the route to the Company cost nothing.
            Assert.Equal(60, w.Terminal.groupCredits);

            w.Round.ChangeLevelServerRpc(w.Level("Exp").levelID, 60);
            w.Frames();
            // Routing away by hand within the same quota is not undone.
            Assert.Same(w.Level("Exp"), w.Round.currentLevel);

            w.Time.SetNewProfitQuota();
            w.Time.daysUntilDeadline = 0;
            // In a new quota, the reroute is skipped while the quota is met and happens once it is
            // not.
            w.Time.quotaFulfilled = w.Time.profitQuota;
            w.Frames();
            Assert.Same(w.Level("Exp"), w.Round.currentLevel);
            w.Time.quotaFulfilled = 0;
            w.Frames();
            Assert.Same(w.Level("Gor"), w.Round.currentLevel);
        }

        [Fact]
        public void ModDataIsSavedAndLoadedWithTheSaveFile()
        {
            World w = new World().Host();
            w.Time.daysUntilDeadline = 0;
            w.Frames();
            Assert.Contains("hasReroutedCompany=True", File.ReadAllText(Path.Combine(Folder, w.Game.currentSaveFileName + ".moddata")));

            // A fresh ModData makes the load depend on the file alone.
            ZMTBase.ModDataInstance = new ModData();
            Data.ZMTLoadData();
            Assert.True(Data.hasReroutedCompany);
            Assert.True(Data.seedSetForQuota);
        }
    }
}
