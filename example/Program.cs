// Plays the host's part: does what BepInEx and the game do to load and drive the plugin, then
// prints the terminal's moon list. The settings file is BepInEx/config/VelneVex.TeltaRen.cfg.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using LethalLevelLoader;
using TeltaRen;
using Unity.Netcode;
using UnityEngine;
using WeatherRegistry;

Paths.ConfigPath = Path.Combine("BepInEx", "config");
Application.persistentDataPath = "saves";

// BepInEx adds the plugin to a GameObject, then the game makes its NetworkManager.
new GameObject("BepInEx_Manager").AddComponent<ZMTBase>();
new GameObject("NetworkManager").AddComponent<NetworkManager>().SetSingleton();

// A small world: the moons with their prices, risk levels and weathers, the terminal and the time of day.
var moons = new (string Name, int Price, string Risk, string Weather)[]
{
    ("71 Gordion", 0, "Safe", "None"),
    ("41 Experimentation", 0, "B", "Rainy"),
    ("220 Assurance", 0, "D", "None"),
    ("56 Vow", 0, "C", "Stormy"),
    ("61 March", 0, "B", "Foggy"),
    ("85 Rend", 550, "A", "None"),
    ("7 Dine", 600, "S", "Eclipsed"),
    ("8 Titan", 700, "S+", "None"),
    ("5 Oxyde", 1500, "S++", "None"),
};
GameObject world = new GameObject("Environment");
StartOfRound round = world.AddComponent<StartOfRound>();
round.levels = moons.Select((moon, id) =>
{
    SelectableLevel level = new SelectableLevel { name = moon.Name, PlanetName = moon.Name, levelID = id, riskLevel = moon.Risk };
    PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = level, RoutePrice = moon.Price });
    WeatherManager.CurrentWeathers[level] = new Weather(moon.Weather);
    return level;
}).ToArray();
round.currentLevel = round.levels[7];
world.AddComponent<TimeOfDay>();
world.AddComponent<RoundManager>().currentLevel = round.currentLevel;
world.AddComponent<HUDManager>();
world.AddComponent<GameNetworkManager>();
Terminal terminal = world.AddComponent<Terminal>();
terminal.groupCredits = 60;

// The game hosts the save, starts the round and the terminal, and the player opens the terminal.
GameNetworkManager.Instance.StartHost();
round.Start();
terminal.Start();
terminal.Update();
terminal.BeginUsingTerminal();

Console.WriteLine($"Moons from {PatchedContent.ExtendedLevels.First(x => x.SelectableLevel == round.currentLevel).NumberlessPlanetName} (gamemode {ZMTBase.Config.gamemode.Value}):");
foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
    Console.WriteLine($"  {level.NumberlessPlanetName,-16} ${level.RoutePrice,-6} {level.SelectableLevel.riskLevel,-5} {WeatherManager.GetCurrentWeather(level.SelectableLevel).Name}");
