/*
 * Plays a host and a client in one process by switching the NetworkManager singleton between roles
 * with StartHost and StartClient, and carries custom messages across by hand. Sent takes the last
 * outgoing message of a name from the outbox, and Receive feeds it back in under a chosen sender
 * id. Each test acts on one side, captures what that side sent, switches roles, replays the
 * message and checks that both sides agree.
 */
using Xunit;
using static TeltaRen.Tests.World;

namespace TeltaRen.Tests
{
    /// <summary>The host and a client (id 1) played in turn by this one process.</summary>
    public class NetworkTests
    {
        [Fact]
        public void ClientTabletReachesTheHostWhichTellsEveryClient()
        {
            World w = new World();
            // Threshold mode keeps Oxyde locked at the default quota, so a 1500 price seen later
            // has to come from the tablet.
            Config.OxydeLockMode.Value = ConfigHandler.OxydeLockModes.Threshold;
            w.Host(1);
            Net.StartClient(1);
            // On the client the tablet does not set the override flag itself; its effect has to
            // come back through the host.
            w.Spawn<GrabbableObject>("Oxyde Tablet").ItemActivate(true);
            Assert.False(Data.isOxydeOveride);

            Net.StartHost(1);
            // Sender 1 marks the message as the client's. The host opens Oxyde and keeps the
            // override in its save data, which the reset and reload below confirm.
            Receive(Sent("OxydeTabletToServer"), 1);
            Assert.Equal(1500, w.Moon("Oxy").RoutePrice);
            Data.isOxydeOveride = false;
            Data.ZMTLoadData();
            Assert.True(Data.isOxydeOveride);

            Net.StartClient(1);
            Data.isOxydeOveride = false;
            // Clearing the flag and opening the terminal let the client's own pricing run before
            // the host's message is received from sender 0.
            w.Terminal.BeginUsingTerminal();
            Receive(Sent("OxydeTablet"), 0);
            Assert.Equal(1500, w.Moon("Oxy").RoutePrice);
        }

        [Fact]
        public void ClientPollsForTheHostsRandomMoonsUntilTheyArrive()
        {
            World w = new World();
            Config.gamemode.Value = ConfigHandler.Gamemode.RandomMoons;
            Config.RandomMoons.Value = "Exp;Vow;Dine";
            Config.randomMoonAmount.Value = 1;
            w.Host(1);
            // Kept so that the host's roll can be restored later, because the client steps
            // overwrite the shared ModData.
            string hostSelection = Data.selectedRandomMoons;

            Net.StartClient(1);
            Data.selectedRandomMoons = "";
            Patches.StartOfRoundPatch.ResetRandomMoonsSync();
            w.Round.Start();
            w.Frames(40);
            var request = Sent("RandomMoonsRequest");
            // The requests go to client id 0, the host. More than two after 40 frames shows that
            // the client keeps asking while it has no answer.
            Assert.Equal(0ul, request.ClientId);
            int requests = Net.CustomMessagingManager.Outbox.Count;
            Assert.True(requests > 2);

            Net.StartHost(1);
            Receive(request, 1);
            // With its selection emptied, the host sends no reply, so Sent returns the default
            // tuple, whose Name is null.
            Assert.Null(Sent("RandomMoons").Name);
            Data.selectedRandomMoons = hostSelection;
            Receive(request, 1);
            var answer = Sent("RandomMoons");
            Assert.Equal(1ul, answer.ClientId);

            Net.StartClient(1);
            Data.selectedRandomMoons = "";
            Receive(answer, 0);
            Assert.Equal(hostSelection, Data.selectedRandomMoons);
            // One moon was rolled, so that moon is free and Rend, which is outside the list, reads
            // 99999.
            Assert.Equal("0 99999", w.Prices(hostSelection + " Rend"));
            // The outbox now holds the requests plus the host's answer, so requests + 1 after 40
            // more frames means that the client stopped asking once it had the moons.
            w.Frames(40);
            Assert.Equal(requests + 1, Net.CustomMessagingManager.Outbox.Count);
        }

        [Fact]
        public void ApparatusAndListedItemsAreScaledOnceLandedAndSent()
        {
            World w = new World();
            Config.apparatusScale.Value = true;
            Config.apparatusItems.Value = "Big Battery";
            // The entry has spaces, lower case and a trailing ';', yet it still matches the
            // "Golden Egg" items.
            Config.specialScalingItems.Value = " golden egg ;";
            w.Host(1);
            w.Rounds.scrapValueMultiplier = 0.8f;
            LungProp apparatus = w.Spawn<LungProp>("Apparatus", 80);
            apparatus.Start();
            LungProp storedApparatus = w.Spawn<LungProp>("Apparatus", 80);
            storedApparatus.isInShipRoom = true;
            storedApparatus.Start();
            GrabbableObject battery = w.Spawn<GrabbableObject>("Big Battery", 80);
            GrabbableObject egg = w.Spawn<GrabbableObject>("Golden Egg", 100);
            GrabbableObject stored = w.Spawn<GrabbableObject>("Golden Egg", 100);
            stored.isInShipRoom = true;
            // Three frames before StartGame leave the value at 80, so scaling waits for the game
            // to start.
            w.Frames(3);
            Assert.Equal(80, apparatus.scrapValue);

            w.Round.StartGame();
            w.Frames();
            // With a 0.8 multiplier, the loose apparatus and the listed battery go from 80 to 113,
            // and the loose egg goes from 100 to 71. Items already in the ship room keep their
            // values.
            Assert.Equal("113 80 113 71 100", $"{apparatus.scrapValue} {storedApparatus.scrapValue} {battery.scrapValue} {egg.scrapValue} {stored.scrapValue}");
            var sent = Sent("ScrapValue");
            Assert.Equal(1ul, sent.ClientId);

            Net.StartClient(1);
            // The value is set back to 100 so that only the host's ScrapValue message can bring it
            // to 71.
            egg.SetScrapValue(100);
            Receive(sent, 0);
            Assert.Equal(71, egg.scrapValue);
        }

        [Fact]
        public void UnchangedValueSendsNothing()
        {
            World w = new World();
            Config.apparatusScale.Value = true;
            Config.apparatusValueScaler.Value = 1f;
            Config.specialScalingItems.Value = "Golden Egg";
            w.Host(1);
            w.Rounds.scrapValueMultiplier = 0.8f;
            w.Round.StartGame();
            GrabbableObject egg = w.Spawn<GrabbableObject>("Golden Egg", 100);
            w.Frames();
            Assert.Equal(100, egg.scrapValue);
            // The egg keeps 100, and an unchanged value produces no ScrapValue message.
            Assert.Null(Sent("ScrapValue").Name);
        }

        [Fact]
        public void BodiesAreWorthNothingOnHostAndClients()
        {
            World w = new World();
            Config.bodies0Value.Value = true;
            w.Host(1);
            RagdollGrabbableObject body = w.Spawn<RagdollGrabbableObject>("Body", 5);
            body.Start();
            Assert.Equal(0, body.scrapValue);

            Net.StartClient(1);
            // The value is reset to 5 so that the host's message is what zeroes it on the client.
            body.SetScrapValue(5);
            Receive(Sent("ScrapValue"), 0);
            Assert.Equal(0, body.scrapValue);
        }
    }
}
