/*
 * Builds the module from files in the current directory. It loads GenericModule.json, then the
 * optional spec and meta-config manifests that settings.Meta names, and fills in defaults for
 * settings missing from AppSettings. Only after that does it create the steamcmd helper,
 * GenericApp and WebMethods. SaveChanges writes the settings back and regenerates each meta config
 * file from the backing values. ImportMetaconfigs reads a config file into the backing values and
 * then saves.
 */
using GenericModuleConfig;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GenericModule
{
    public class ModuleMain
    {
        private const string SettingsFile = "GenericModule.json";
        /// <summary>
        /// Enums are read and written by name, so JSON holds "SteamCMD" rather than a number.
        /// </summary>
        private static readonly JsonConverter[] Converters = { new StringEnumConverter() };

        public readonly GenericModuleSettings settings;
        public readonly ILogger log;
        public readonly TaskManager taskManager;
        public readonly PlatformInfo platform;
        public readonly Steamcmdhelper steam;

        public List<DynamicSettingSpec> DynamicSettingSpecs { get; }
        public List<MetaConfigFile> MetaConfigFiles { get; }
        /// <summary>
        /// This is the same dictionary as settings.App.AppSettings, so anything written through
        /// Backing is included in the next SaveChanges.
        /// </summary>
        public Dictionary<string, string> Backing => settings.App.AppSettings;
        public GenericApp App { get; }
        public WebMethodsBase WebMethods { get; }

        public ModuleMain(ILogger log, TaskManager taskManager, PlatformInfo platform)
        {
            this.log = log;
            this.taskManager = taskManager;
            this.platform = platform;

            // Settings must load first because the manifest file names come from settings.Meta.
            settings = JsonConvert.DeserializeObject<GenericModuleSettings>(File.ReadAllText(SettingsFile), Converters);
            DynamicSettingSpecs = LoadManifest<DynamicSettingSpec>(settings.Meta.ConfigManifest);
            MetaConfigFiles = LoadManifest<MetaConfigFile>(settings.Meta.MetaConfigManifest);

            // Only absent keys get defaults; an existing value, even an empty one, is kept. If two
            // specs share a FieldName, the first one's default wins, because the key exists by the
            // time the second is checked.
            foreach (var spec in DynamicSettingSpecs.Where(s => !Backing.ContainsKey(s.FieldName)))
            {
                Backing[spec.FieldName] = spec.DefaultValue;
            }

            steam = new Steamcmdhelper(log, taskManager);
            App = new GenericApp(this);
            WebMethods = new WebMethods(this);
            // Progress reported by the steamcmd helper is forwarded to the app.
            steam.UpdateProgressChanged += App.ProgressChange;
        }

        /// <summary>
        /// A null or blank manifest name yields an empty list; otherwise the file is read relative
        /// to the current directory.
        /// </summary>
        private static List<T> LoadManifest<T>(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return new List<T>();

            return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(fileName), Converters);
        }

        /// <summary>
        /// The signature fits EventHandler, so this can be used directly as an event handler. The
        /// settings file is written before the meta configs.
        /// </summary>
        public void SaveChanges(object sender, EventArgs e)
        {
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented, Converters));
            WriteMetaconfigs();
        }

        public void WriteMetaconfigs()
        {
            foreach (var metaConfig in MetaConfigFiles)
            {
                // Collects this file's specs as ParamFieldName to backing value; two specs with
                // the same ParamFieldName for one file make ToDictionary throw.
                var values = DynamicSettingSpecs.Where(s => s.ConfigFile == metaConfig.ConfigFile)
                                                .ToDictionary(s => s.ParamFieldName, s => Backing.ValueOrDefault(s.FieldName, ""));

                // Files with no matching specs are skipped, except templates, which render
                // regardless; targets are resolved under App.BaseDirectory.
                if (values.Any() || metaConfig.ConfigType == MetaConfigType.template)
                    metaConfig.Write(Path.Combine(App.BaseDirectory, metaConfig.ConfigFile), values, settings.App, platform.OS);
            }
        }

        public IDictionary<string, string> ImportMetaconfigs(string filename)
        {
            var imported = new Dictionary<string, string>();
            // Matching uses the file name only, so "/tmp/server.ini" matches a meta config for
            // "cfg/server.ini"; the first match wins.
            var metaConfig = MetaConfigFiles.Find(m => Path.GetFileName(m.ConfigFile) == Path.GetFileName(filename));

            // A missing file or no matching meta config logs an error and returns an empty result,
            // with nothing saved.
            if (metaConfig == null || !File.Exists(filename))
            {
                log.Error($"Cannot import {filename}: the file or a matching config file is missing.");
                return imported;
            }

            var specs = DynamicSettingSpecs.Where(s => s.ConfigFile == metaConfig.ConfigFile).ToList();
            var found = metaConfig.Read(filename, specs.Select(s => s.ParamFieldName));

            foreach (var spec in specs.Where(s => found.ContainsKey(s.ParamFieldName)))
            {
                // Each found value is stored in Backing and in the result under the spec's
                // FieldName, not its file key.
                Backing[spec.FieldName] = imported[spec.FieldName] = found[spec.ParamFieldName];
            }

            // Saving writes the imported values to the settings file and regenerates every meta
            // config file under App.BaseDirectory.
            SaveChanges(this, EventArgs.Empty);
            return imported;
        }
    }
}
