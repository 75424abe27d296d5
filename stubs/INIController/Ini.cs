// Stand-in for the INIController library, which NuGet does not serve here: the one member the
// mod and the voting window call, handing on to the served ini-parser-netstandard.
using System.IO;
using IniParser;

namespace INIController
{
    public static class Ini
    {
        /// <summary>Reads a key of a section; a missing file, section or key gives the default.</summary>
        public static string ReadValueFromFile(string section, string key, string defaultValue, string path)
        {
            if (!File.Exists(path))
                return defaultValue;

            var data = new FileIniDataParser().ReadFile(path);
            if (!data.Sections.ContainsSection(section) || !data[section].ContainsKey(key))
                return defaultValue;
            return data[section][key];
        }
    }
}
