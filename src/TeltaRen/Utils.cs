/*
 * Helpers for the interior name popup: the current interior's name, a readable form of it and
 * its chance to appear on the current moon.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace TeltaRen
{
    public static class Utils
    {
        /// <summary>
        /// The name of the current dungeon flow; null when anything on the way is missing.
        /// </summary>
        public static string GetCurrentInteriorName()
        {
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null || roundManager.dungeonFlowTypes == null)
                return null;
            int type = roundManager.currentDungeonType;
            if (type < 0 || type >= roundManager.dungeonFlowTypes.Length)
                return null;
            return roundManager.dungeonFlowTypes[type]?.dungeonFlow?.name;
        }

        /// <summary>
        /// Drops the words "Flow" and "Dungeon", turns '_' and '-' into spaces and splits PascalCase
        /// and letter/digit runs: "ResearchStationFlow" is "Research Station", "Level1Flow" is
        /// "Level 1". A name that would come out empty is returned as it was.
        /// </summary>
        public static string CleanInteriorName(string name)
        {
            string cleaned = Regex.Replace(name, "(Flow|Dungeon)(?![a-z])", " ");
            cleaned = Regex.Replace(cleaned, "[_-]", " ");
            cleaned = Regex.Replace(cleaned, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])|(?<=[A-Za-z])(?=[0-9])|(?<=[0-9])(?=[A-Za-z])", " ");
            cleaned = Regex.Replace(cleaned, " +", " ").Trim();
            return cleaned.Length == 0 ? name : cleaned;
        }

        /// <summary>
        /// The current level's interior entry for the current dungeon type; null when none.
        /// </summary>
        public static IntWithRarity GetCurrentDungeonInfo()
        {
            SelectableLevel level = RoundManager.Instance?.currentLevel;
            if (level == null || level.dungeonFlowTypes == null)
                return null;
            return level.dungeonFlowTypes.FirstOrDefault(x => x.id == RoundManager.Instance.currentDungeonType);
        }

        /// <summary>
        /// The entry's share of the level's interior rarities in percent; -1 when there is none.
        /// </summary>
        public static float GetInteriorChance(IntWithRarity info)
        {
            if (info == null)
                return -1;
            int total = RoundManager.Instance.currentLevel.dungeonFlowTypes.Sum(x => x.rarity);
            return total == 0 ? -1 : info.rarity * 100f / total;
        }
    }
}
