// Stand-in for the configuration service: each section is read from <section>.json, an object of
// keys and values, in the folder that the setting CONFIG_FOLDER names (default: the program's folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public string Section { get; set; } = string.Empty;
        public Dictionary<string, string> KeyValues { get; set; } = new Dictionary<string, string>();
    }

    public static class ConfigurationManagerService
    {
        /// <returns>The section's keys and values, or null when there is no such section.</returns>
        public static Dictionary<string, string>? GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections.FirstOrDefault(s => s.Section == name)?.KeyValues;
        }

        public static T GetValue<T>(Dictionary<string, string> section, string key, T defaultValue)
        {
            return section.TryGetValue(key, out var value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }

        /// <summary>Reads the named sections whose files exist.</summary>
        internal static List<SectionKeyValues> ReadSections(IEnumerable<string> names)
        {
            var folder = Environment.GetEnvironmentVariable("CONFIG_FOLDER") ?? AppContext.BaseDirectory;
            return names
                .Select(name => (name, path: Path.Combine(folder, name + ".json")))
                .Where(section => File.Exists(section.path))
                .Select(section => new SectionKeyValues
                {
                    Section = section.name,
                    KeyValues = JObject.Parse(File.ReadAllText(section.path)).Properties()
                        .ToDictionary(p => p.Name, p => p.Value.ToString()),
                })
                .ToList();
        }
    }
}
