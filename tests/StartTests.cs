/*
 * Checks the plugin's start-up: the settings file it writes, how values read from a file are
 * clamped or fall back, the credit sync, and the hash on the network prefab it registers.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Unity.Netcode;
using Xunit;

namespace TeltaRen.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWritesEverySettingAndPatchesTheGame()
        {
            World w = new World().Host();
            string file = File.ReadAllText(Path.Combine(World.Folder, "VelneVex.TeltaRen.cfg"));
            // The regex counts setting lines, those not starting with '#' that contain " = ", and
            // expects one for each ConfigHandler field.
            Assert.Equal(typeof(ConfigHandler).GetFields().Length, Regex.Matches(file, "\n[^#\n]+ = ").Count);
            Assert.Contains("Allow Extra Loot on Deadline = False", file);

            w.Terminal.groupCredits = 75;
            // A terminal update copies the credits to the plugin instance.
            w.Terminal.Update();
            Assert.Equal(75, ZMTBase.Instance.groupCredits);
        }

        [Fact]
        public void SettingsFileValuesAreReadAndClamped()
        {
            string path = Path.Combine(World.Folder, "read.cfg");
            File.WriteAllText(path, "[General]\nGamemode = SMHQ\n[Oxyde Settings]\nOxyde Unlock Chance = 150\n0 Days Oxyde Cost = many\n");
            ConfigHandler config = new ConfigHandler(new ConfigFile(path, true));
            Assert.Equal(ConfigHandler.Gamemode.SMHQ, config.gamemode.Value);
            // 150 is clamped to 100, and "many", which does not parse, gives -1. The clamped value
            // is written back to the file.
            Assert.Equal(100, config.OxydeUnlockChance.Value);
            Assert.Equal(-1, config.ZeroDaysOxydeCost.Value);
            Assert.Contains("Oxyde Unlock Chance = 100", File.ReadAllText(path));
        }

        [Fact]
        public void NetworkPrefabIsRegisteredWithTheModsHash()
        {
            var prefab = World.Net.PrefabHandler.Prefabs.Single(x => x.name == "VelneVex.TeltaRen Prefab");
            // GlobalObjectIdHash is not public, so reflection reads it.
            object hash = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(prefab.GetComponent<NetworkObject>());
            Assert.Equal(NetworkPrefabPatch.NetworkHash("VelneVex.TeltaRen"), hash);
            Assert.NotEqual(0u, hash);
        }
    }
}
