/*
 * Exposes one JSON web method that requires the ImportConfig permission and forwards a filename to
 * the module's ImportMetaconfigs, returning its string dictionary.
 */
using ModuleShared;
using System.Collections.Generic;

namespace GenericModule
{
    class WebMethods : WebMethodsBase
    {
        public enum GenericConfigPermissions : int
        {
            ImportConfig
        }

        private readonly ModuleMain module;

        public WebMethods(ModuleMain module)
        {
            this.module = module;
        }

        [JSONMethod, RequiresPermissions(GenericConfigPermissions.ImportConfig)]
        public IDictionary<string, string> ImportConfig(string filename)
        {
            return module.ImportMetaconfigs(filename);
        }
    }
}
