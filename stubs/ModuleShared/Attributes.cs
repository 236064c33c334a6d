// Stand-in for the AMP host's shared library (ModuleShared): attributes for the host's scheduler and web API.
using System;

namespace ModuleShared
{
    public class ScheduleableTaskAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
    }

    public class ScheduleableEventAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
    }

    public class JSONMethodAttribute : Attribute
    {
    }

    public class RequiresPermissionsAttribute(object permission) : Attribute
    {
        public object Permission { get; } = permission;
    }

    public abstract class WebMethodsBase
    {
    }
}
