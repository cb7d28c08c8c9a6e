// The world every test builds anew: the plugin as BepInEx loads it (once a run), the game's objects and a set of moons.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using WeatherRegistry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaRen.Tests
{
    public class World
    {
        /// <summary>
        /// A new temp folder for each run holds the config file, the saves and the mod data.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "TeltaRen.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly NetworkManager Net;
        /// <summary>
        /// Both properties read the plugin's current instances, so replacing ModDataInstance takes
        /// effect at once.
        /// </summary>
        public static ConfigHandler Config => ZMTBase.Config;
        public static ModData Data => ZMTBase.ModDataInstance;

        /// <summary>
        /// A moon's index here becomes its levelID, and its price is the base RoutePrice that the
        /// tests expect when no discount or lock applies.
        /// </summary>
        private static readonly (string Name, int Price, string Risk)[] Moons =
        {
            ("71 Gordion", 0, "Safe"), ("41 Experimentation", 100, "B"), ("220 Assurance", 30, "D"), ("56 Vow", 400, "C"),
            ("85 Rend", 900, "A"), ("7 Dine", 1000, "S"), ("5 Oxyde", 1500, "S++"), ("68 Artifice", 4500, "S+"),
        };

        public readonly StartOfRound Round;
        public readonly TimeOfDay Time;
        public readonly RoundManager Rounds;
        public readonly HUDManager Hud;
        public readonly GameNetworkManager Game;
        public readonly Terminal Terminal;

        /// <summary>
        /// Runs once. The paths are pointed at Folder before the plugin is added, which is where
        /// the tests then find its config file, and the NetworkManager is made the singleton.
        /// </summary>
        static World()
        {
            Paths.ConfigPath = Application.persistentDataPath = Folder;
            new GameObject("BepInEx_Manager").AddComponent<ZMTBase>();
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Net.SetSingleton();
        }

        /// <summary>A new world with the default settings, or a reload of the save that keeps them.</summary>
        public World(string save = null)
        {
            // Config entries belong to the single plugin instance. A new world resets each entry
            // to its default, and a reload keeps what the previous world set.
            foreach (var entry in ((BaseUnityPlugin)ZMTBase.Instance).Config.Values)
                entry.BoxedValue = save == null ? entry.DefaultValue : entry.BoxedValue;
            ZMTBase.ModDataInstance = new ModData();
            PatchedContent.ExtendedLevels.Clear();
            // Clearing the outbox keeps Sent from finding a message left by an earlier test.
            Net.CustomMessagingManager.Outbox.Clear();
            GameObject world = new GameObject("Environment");
            Round = world.AddComponent<StartOfRound>();
            Round.levels = Moons.Select((moon, id) => new SelectableLevel { name = moon.Name, PlanetName = moon.Name, levelID = id, riskLevel = moon.Risk }).ToArray();
            PatchedContent.ExtendedLevels.AddRange(Round.levels.Select((level, id) => new ExtendedLevel { SelectableLevel = level, RoutePrice = Moons[id].Price }));
            // Every test begins orbiting Rend, so discounts are measured from 900.
            Round.currentLevel = Level("Rend");
            Time = world.AddComponent<TimeOfDay>();
            Rounds = world.AddComponent<RoundManager>();
            Rounds.currentLevel = Round.currentLevel;
            Hud = world.AddComponent<HUDManager>();
            Game = world.AddComponent<GameNetworkManager>();
            // A reload reuses the old name so that the data saved under it is read back.
            Game.currentSaveFileName = save ?? Guid.NewGuid().ToString("N");
            Terminal = world.AddComponent<Terminal>();
            Terminal.groupCredits = 60;
        }

        /// <summary>Hosts the save with the given clients, then starts the round and the terminal, as the game does.</summary>
        public World Host(params ulong[] clients)
        {
            Game.StartHost();
            Net.StartHost(clients);
            Round.Start();
            Terminal.Start();
            Terminal.Update();
            return this;
        }

        /// <summary>
        /// Matches by prefix, so "Oxy" finds Oxyde. With no match, Find returns null and Level then
        /// throws.
        /// </summary>
        public ExtendedLevel Moon(string name) => PatchedContent.ExtendedLevels.Find(x => x.NumberlessPlanetName.StartsWith(name));

        public SelectableLevel Level(string name) => Moon(name).SelectableLevel;

        /// <summary>The route prices of the named moons, e.g. "0 99999".</summary>
        public string Prices(string names) => string.Join(" ", names.Split(' ').Select(x => Moon(x).RoutePrice));

        public string Risks(string names) => string.Join(" ", names.Split(' ').Select(x => Level(x).riskLevel));

        /// <summary>Frames pass: the game's Update methods run and coroutines step.</summary>
        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Round.Update();
                Terminal.Update();
                MonoBehaviour.StepFrame();
            }
        }

        public T Spawn<T>(string itemName, int value = 0) where T : GrabbableObject, new()
        {
            GameObject gameObject = new GameObject(itemName);
            // The item gets its name and value before networkObject.Spawn, so anything reacting to
            // the spawn sees them.
            NetworkObject networkObject = gameObject.AddComponent<NetworkObject>();
            T item = gameObject.AddComponent<T>();
            item.itemProperties = new Item { itemName = itemName };
            item.scrapValue = value;
            networkObject.Spawn();
            return item;
        }

        /// <summary>The last message sent to another peer under the name.</summary>
        public static (string Name, ulong ClientId, byte[] Bytes) Sent(string name) => Net.CustomMessagingManager.Outbox.LastOrDefault(x => x.Name == "VelneVex.TeltaRen." + name);

        /// <summary>This peer receives the message as if the other peer sent it.</summary>
        public static void Receive((string Name, ulong ClientId, byte[] Bytes) message, ulong sender) => Net.CustomMessagingManager.Receive(message.Name, sender, message.Bytes);

        /// <summary>
        /// Captures all Console output during the action, and the finally block restores the old
        /// writer even if the action throws.
        /// </summary>
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
