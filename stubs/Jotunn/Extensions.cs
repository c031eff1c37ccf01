// Stand-in for Jotunn's ConfigFile extension that binds settings with their order and server sync flag.
using BepInEx.Configuration;

namespace Jotunn.Extensions;

public static class ConfigFileExtensions
{
    /// <summary>
    /// Binds a setting through ConfigFile.Bind. The sync and order flags only matter to the real
    /// library's configuration manager and server sync, which a single machine does not need.
    /// </summary>
    public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
        bool synced = true, bool sectionOrder = true, bool settingOrder = true, AcceptableValueBase acceptableValues = null)
    {
        return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}
