// Stand-in for the plug-in host's API that the socket plug-in compiles against; the real host supplies it.
using System;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>
    /// Marks a class that the host creates with its service registry when it loads the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}
