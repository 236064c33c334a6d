/*
 * Reads and writes one application config file as a flat map of keys to string values. The format
 * comes from ConfigType, or from the file extension when it is auto. Keys mean different things
 * per format: "section.key" for ini, JSONPath for json, XPath for xml, and plain names for kvp and
 * jsonkvp. Writes merge into any existing file, so entries that are not given are kept. The
 * template format ignores the values and renders the Template file through ApplicationSettings
 * token expansion.
 */
using GenericModuleConfig;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Formatting = Newtonsoft.Json.Formatting;

namespace GenericModule
{
    public class MetaConfigFile
    {
        public string ConfigFile { get; set; }
        public string ConfigType { get; set; } = MetaConfigType.auto;
        public string Template { get; set; }

        /// <summary>
        /// Auto-detection knows ".ini", ".json" and ".xml", case-insensitively; any other
        /// extension, or none, means kvp. jsonkvp and template are used only when set explicitly.
        /// </summary>
        private string Format
        {
            get
            {
                if (ConfigType != MetaConfigType.auto)
                    return ConfigType;

                switch (Path.GetExtension(ConfigFile).ToLowerInvariant())
                {
                    case ".ini":
                        return MetaConfigType.ini;
                    case ".json":
                        return MetaConfigType.json;
                    case ".xml":
                        return MetaConfigType.xml;
                    default:
                        return MetaConfigType.kvp;
                }
            }
        }

        /// <summary>
        /// Returns only keys that were asked for and found. A key missing from the file is left out
        /// rather than mapped to null.
        /// </summary>
        public Dictionary<string, string> Read(string path, IEnumerable<string> keys)
        {
            var wanted = keys.ToList();
            var found = new Dictionary<string, string>();

            switch (Format)
            {
                case MetaConfigType.kvp:
                case MetaConfigType.ini:
                    found = ReadLines(File.ReadAllLines(path), Format == MetaConfigType.ini);
                    break;

                // Expects the whole file to be one flat JSON object whose values deserialize as
                // strings.
                case MetaConfigType.jsonkvp:
                    found = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                    break;

                case MetaConfigType.json:
                    var root = JToken.Parse(File.ReadAllText(path));
                    foreach (var key in wanted)
                    {
                        // String tokens come back unquoted; other tokens come back as compact
                        // JSON, so 5 gives "5", true gives "true" and an array gives "[1,2]".
                        var token = root.SelectToken(key);
                        if (token != null)
                            found[key] = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
                    }
                    break;

                case MetaConfigType.xml:
                    var document = new XmlDocument();
                    document.Load(path);
                    foreach (var key in wanted)
                    {
                        // Only the first node the XPath matches is read, as its InnerText.
                        var node = document.SelectSingleNode(key);
                        if (node != null)
                            found[key] = node.InnerText;
                    }
                    break;
            }

            // The final filter matters for kvp, ini and jsonkvp, which read every entry in the
            // file. For template, or any format not listed, the result is empty.
            return found.Where(kvp => wanted.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        public void Write(string path, IDictionary<string, string> values, ApplicationSettings app, SupportedOS os)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // The target directory is created first, so a config file can be written into a folder
            // that does not exist yet.
            Directory.CreateDirectory(directory);

            switch (Format)
            {
                case MetaConfigType.kvp:
                case MetaConfigType.ini:
                    // A missing file is treated as empty, so every value is appended as a new
                    // line.
                    var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                    File.WriteAllLines(path, WriteLines(lines, values, Format == MetaConfigType.ini));
                    break;

                case MetaConfigType.jsonkvp:
                    // Existing keys not in values are kept; given keys overwrite or are added.
                    var existing = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
                    values.ForEach(kvp => existing[kvp.Key] = kvp.Value);
                    File.WriteAllText(path, JsonConvert.SerializeObject(existing, Formatting.Indented));
                    break;

                case MetaConfigType.json:
                    var root = File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : new JObject();
                    foreach (var kvp in values)
                    {
                        // A key that resolves to a token is replaced, keeping the token's JSON
                        // type. A missing key is added only when the root is an object and the key
                        // has no '.', '[' or '$'. So a missing "$.server.port" is not written at
                        // all.
                        var token = root.SelectToken(kvp.Key);
                        if (token != null)
                            token.Replace(Typed(token.Type, kvp.Value));
                        else if (root is JObject obj && !kvp.Key.Any(c => c == '.' || c == '[' || c == '$'))
                            obj[kvp.Key] = kvp.Value;
                    }
                    File.WriteAllText(path, root.ToString(Formatting.Indented));
                    break;

                case MetaConfigType.xml:
                    // An XML file is only updated, never created; XPaths that match nothing are
                    // skipped, and a null value becomes empty text.
                    if (!File.Exists(path))
                        break;

                    var document = new XmlDocument();
                    document.Load(path);
                    foreach (var kvp in values)
                    {
                        var node = document.SelectSingleNode(kvp.Key);
                        if (node != null)
                            node.InnerText = kvp.Value ?? "";
                    }
                    document.Save(path);
                    break;

                case MetaConfigType.template:
                    // The Template path is read relative to the current directory; the expanded
                    // text replaces the whole target file.
                    File.WriteAllText(path, app.GetTemplatedValue(File.ReadAllText(Template), os));
                    break;
            }
        }

        /// <summary>
        /// Keeps the existing JSON type when the string parses. An integer 27015 updated with
        /// "28000" stays an integer, but "abc" turns the token into a string. Parsing uses the
        /// invariant culture, and bool parsing accepts "True" or "false" in any case.
        /// </summary>
        private static JToken Typed(JTokenType type, string value)
        {
            if (type == JTokenType.Integer && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                return integer;

            if (type == JTokenType.Float && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return number;

            if (type == JTokenType.Boolean && bool.TryParse(value, out var flag))
                return flag;

            return value;
        }

        /// <summary>
        /// Only ini keys have sections: the text before the last dot. "Server.Net.Port" gives
        /// "Server.Net". A key with no dot, or with its only dot at index 0, gives null.
        /// </summary>
        private static string SectionOf(string key, bool ini)
            => ini && key.LastIndexOf('.') > 0 ? key.Substring(0, key.LastIndexOf('.')) : null;

        private static bool IsSection(string line) => line.StartsWith("[") && line.EndsWith("]");

        /// <summary>
        /// Lines are split at the first '=', so "a=b=c" gives key "a" and value "b=c". Lines with
        /// no '=', or a leading '=', are skipped. A later duplicate overwrites an earlier one, and
        /// keys before any section header stay unqualified.
        /// </summary>
        private static Dictionary<string, string> ReadLines(IEnumerable<string> lines, bool ini)
        {
            var found = new Dictionary<string, string>();
            string section = null;

            foreach (var line in lines.Select(l => l.Trim()))
            {
                var separator = line.IndexOf('=');
                if (ini && IsSection(line))
                    section = line.Substring(1, line.Length - 2);
                else if (separator > 0)
                    found[Qualify(section, line.Substring(0, separator).Trim())] = line.Substring(separator + 1).Trim();
            }

            return found;
        }

        /// <summary>
        /// Existing lines are kept verbatim unless their qualified key is in values. Matching lines
        /// are rewritten as "name=value", which drops the original spacing. The check uses values
        /// rather than pending, so repeated lines for the same key are all updated.
        /// </summary>
        private static List<string> WriteLines(IEnumerable<string> lines, IDictionary<string, string> values, bool ini)
        {
            var pending = new Dictionary<string, string>(values);
            var output = new List<string>();
            string section = null;

            // Appends every still-pending key of the given section, without its section prefix,
            // and removes it from pending so it is written once.
            void AddPending(string inSection)
            {
                foreach (var key in pending.Keys.Where(k => SectionOf(k, ini) == inSection).ToList())
                {
                    output.Add($"{(inSection == null ? key : key.Substring(inSection.Length + 1))}={pending[key]}");
                    pending.Remove(key);
                }
            }

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                var separator = trimmed.IndexOf('=');
                var name = separator > 0 ? trimmed.Substring(0, separator).Trim() : null;

                if (ini && IsSection(trimmed))
                {
                    // New keys for the section that is ending are flushed before the next header,
                    // so they land inside their own section. Unsectioned keys are flushed before
                    // the first header.
                    AddPending(section);
                    section = trimmed.Substring(1, trimmed.Length - 2);
                    output.Add(line);
                }
                else if (name != null && values.TryGetValue(Qualify(section, name), out var value))
                {
                    output.Add($"{name}={value}");
                    pending.Remove(Qualify(section, name));
                }
                else
                {
                    output.Add(line);
                }
            }

            // After the last line the current section is flushed, then a header is added for each
            // section that was missing. If {"Net.Port":"1"} is written to a file without [Net],
            // the lines "[Net]" and "Port=1" are appended. For kvp every key has a null section,
            // so this loop adds nothing.
            AddPending(section);
            foreach (var newSection in pending.Keys.Select(k => SectionOf(k, ini)).Distinct().ToList())
            {
                output.Add($"[{newSection}]");
                AddPending(newSection);
            }

            return output;
        }

        /// <summary>
        /// Joins a section and key with a dot, giving the same form that SectionOf splits again.
        /// </summary>
        private static string Qualify(string section, string key) => section == null ? key : $"{section}.{key}";
    }
}
