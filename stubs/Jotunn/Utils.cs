// Stand-in for Jotunn's network compatibility attribute (Jotunn.Utils) and its extensions namespace (Jotunn.Extensions).
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>Declares how strictly peers must share the mod; a local world has no peers, so nothing is checked.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    // The mod imports this namespace without using any of its members; this keeps the namespace present.
    internal static class NamespaceMarker { }
}
