/* Stand-in for Jotunn's NetworkCompatibility attribute and its two enums, plus the Jotunn.Configs
 * namespace the mod imports (not Jotunn's code; written from the mod's calls). */
using System;

namespace Jotunn.Utils
{
    /// <summary>Who must have the mod for a connection to be allowed.</summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    /// <summary>How closely the versions on both ends must match.</summary>
    public enum VersionStrictness
    {
        Minor,
    }

    /// <summary>Declares what peers must have to connect. One machine, so no peer's mods are
    /// ever compared and the values are not kept.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Nothing of this namespace is used; this makes it exist, so the mod's
    /// `using Jotunn.Configs;` resolves.</summary>
    internal static partial class NamespaceMarker
    {
    }
}
