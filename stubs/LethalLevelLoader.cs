// Stand-in for LethalLevelLoader: the list of moons the terminal routes to, with their route prices.
using System.Collections.Generic;

namespace LethalLevelLoader
{
    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }

    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel { get; set; }

        /// <summary>The planet name without its leading number: "41 Experimentation" is "Experimentation".</summary>
        public string NumberlessPlanetName => SelectableLevel.PlanetName.TrimStart("0123456789".ToCharArray()).Trim();

        /// <summary>The route's price in the terminal.</summary>
        public int RoutePrice { get; set; }
    }
}
