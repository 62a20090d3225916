using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Insulation.Utils
{
    public static class ExtMethod
    {
        public static int ToInt(string value, int defaultValue)
        {
            return int.TryParse(value, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Unreadable text gives 0.
        /// </summary>
        public static double ToDouble(string value)
        {
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result);
            return result;
        }

        /// <summary>
        /// The text of a settings file in the temp folder, or "" when there is none.
        /// </summary>
        public static string GetTextInTempPath(string fileName)
        {
            var path = Path.Combine(Path.GetTempPath(), fileName);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void SetTextToTempPath(string fileName, string text, bool append = false)
        {
            var path = Path.Combine(Path.GetTempPath(), fileName);
            if (append)
            {
                File.AppendAllText(path, text);
            }
            else
            {
                File.WriteAllText(path, text);
            }
        }

        /// <summary>
        /// The first language of the country's market area, or "" when no market area names the country.
        /// </summary>
        public static string GetLanguage(string country)
        {
            var marketArea = Config.MarketArea.FirstOrDefault(m => string.Equals(m.Country, country, StringComparison.OrdinalIgnoreCase));
            return marketArea?.Languages?.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// The shared parameter files name the instance parameters as the product data does.
        /// </summary>
        public static string GetInstanceParameterName(this string name)
        {
            return name;
        }
    }
}
