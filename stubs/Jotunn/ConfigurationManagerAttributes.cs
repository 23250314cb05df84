/* Stand-in for the ConfigurationManagerAttributes class Jotunn ships in the global namespace: a
 * tag on a config entry's description (not Jotunn's code; written from the mod's calls). */

/// <summary>Hints for settings tools, carried in ConfigDescription.Tags. One machine, so an
/// admin-only entry needs no keeping in step with a server here; the mark is only carried.</summary>
public sealed partial class ConfigurationManagerAttributes
{
    /// <summary>Only the server's admins may change the entry, and the server's value wins.</summary>
    public bool IsAdminOnly;
}
