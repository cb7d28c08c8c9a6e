// Stand-in for WeatherRegistry: the weather of each level and its scrap value multiplier.
using System.Collections.Generic;

namespace WeatherRegistry
{
    public class Weather
    {
        public Weather(string name, float scrapValueMultiplier = 1f)
        {
            Name = name;
            ScrapValueMultiplier = scrapValueMultiplier;
        }

        public string Name { get; }
        public float ScrapValueMultiplier { get; }
    }

    public static class WeatherManager
    {
        /// <summary>Host side: the weather the host gave each level.</summary>
        public static Dictionary<SelectableLevel, Weather> CurrentWeathers { get; } = new Dictionary<SelectableLevel, Weather>();

        public static Weather GetCurrentWeather(SelectableLevel level)
        {
            return CurrentWeathers.TryGetValue(level, out Weather weather) ? weather : new Weather("None");
        }
    }
}
