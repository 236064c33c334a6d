/*
 * Each case checks one config format in two directions. On start, the Name setting is written into
 * an existing file of that format and the file's other content is kept. Importing a file of the
 * same name through the module's JSON web method maps its value back into the setting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ModuleShared;
using Xunit;

namespace GenericModule.Tests
{
    public class MetaConfigTests
    {
        /// <summary>
        /// Reflection picks the one WebMethods method that carries JSONMethodAttribute. Single
        /// throws if there is none or more than one. The method is invoked with a path, and its
        /// result is used as key-value pairs.
        /// </summary>
        private static IDictionary<string, string> ImportConfig(ModuleMain module, string path)
        {
            var method = module.WebMethods.GetType().GetMethods().Single(m => m.GetCustomAttribute<JSONMethodAttribute>() != null);
            return (IDictionary<string, string>)method.Invoke(module.WebMethods, new object[] { path });
        }

        /// <summary>
        /// The columns are: config type, file name, existing contents, the key for Name, text from
        /// the existing file that must survive, and the contents of the file to import. Keys follow
        /// each format: "Game.name" is a section plus key, "game.name" a JSON path, "/config/name"
        /// an XPath. The auto case, game.ini, is expected to behave as ini.
        /// </summary>
        [Theory]
        [InlineData("kvp", "server.cfg", "# keep\nname=Old\n", "name", "# keep", "name=Imported\n")]
        [InlineData("ini", "server.ini", "top=1\n[Game]\nname=Old\nother=2\n[Next]\nx=1\n", "Game.name", "other=2", "[Game]\nname=Imported\n")]
        [InlineData("auto", "game.ini", "[Game]\nother=2\n", "Game.name", "other=2", "[Game]\nname=Imported\n")]
        [InlineData("json", "server.json", "{\"game\":{\"name\":\"Old\",\"other\":2}}", "game.name", "\"other\": 2", "{\"game\":{\"name\":\"Imported\"}}")]
        [InlineData("jsonkvp", "settings.json", "{\"other\":\"2\"}", "name", "\"other\": \"2\"", "{\"name\":\"Imported\"}")]
        [InlineData("xml", "server.xml", "<config><name>Old</name><other>2</other></config>", "/config/name", "<other>2</other>", "<config><name>Imported</name></config>")]
        [InlineData("template", "server.txt", "", "name", "name=Test Server;", "name=Imported")]
        public void WritesAndImportsEachFormat(string type, string file, string existing, string key, string kept, string import)
        {
            // The spec has one Name field, defaulting to "Test Server" and mapped to this case's
            // key and file. server.tpl is named only for the template type.
            var specs = $"[{{'FieldName':'Name','DisplayName':'Name','DefaultValue':'Test Server','ParamFieldName':'{key}','ConfigFile':'{file}'}}]";
            var metaConfigs = $"[{{'ConfigFile':'{file}','ConfigType':'{type}','Template':'server.tpl'}}]";
            using (var t = new TestInstance(specs: specs, metaConfigs: metaConfigs))
            {
                // The existing file and the template are written after TestInstance has switched
                // to its temporary directory, but before start.
                File.WriteAllText(file, existing);
                // The template case should render this as "name=Test Server;".
                File.WriteAllText("server.tpl", "name={{Name}};");
                Directory.CreateDirectory("import");
                File.WriteAllText(Path.Combine("import", file), import);

                t.StartAndWait();
                Assert.Contains("Test Server", File.ReadAllText(file));
                Assert.Contains(kept, File.ReadAllText(file));

                var imported = ImportConfig(t.Module, Path.Combine("import", file));
                if (type == "template")
                {
                    // A template file yields no imported values, so that case stops here.
                    Assert.Empty(imported);
                    return;
                }

                // The import should yield exactly one value. That value should reach the Name
                // setting, be saved to GenericModule.json and be written back into the live file.
                Assert.Equal("Imported", Assert.Single(imported).Value);
                Assert.Equal("Imported", t.Module.Backing["Name"]);
                Assert.Contains("\"Name\": \"Imported\"", File.ReadAllText("GenericModule.json"));
                Assert.Contains("Imported", File.ReadAllText(file));
                // A path that matches no configured file gives an empty result.
                Assert.Empty(ImportConfig(t.Module, "import/unknown.cfg"));
            }
        }
    }
}
