/*
 * Contract for an update step that takes a raw string setting dictionary plus typed module
 * settings and returns a RunningTask.
 */
using GenericModuleConfig;
using ModuleShared;
using System.Collections.Generic;

namespace GenericModule
{
    interface IUpdateProvider
    {
        RunningTask Update(IDictionary<string, string> settingBacking, GenericModuleSettings settings);
    }
}
