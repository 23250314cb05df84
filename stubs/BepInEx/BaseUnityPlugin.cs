/* Stand-in for BepInEx's plugin base, plugin attributes and paths: a plugin is a MonoBehaviour
 * whose ConfigFile, named after its GUID, exists before Awake runs (not BepInEx's code; written
 * from the mod's calls). */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plugin; its GUID also names the plugin's config file.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Names a plugin this one needs. The only one the mod names, Jotunn, is always
    /// present here, so nothing checks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    /// <summary>Where the loader keeps its files, under the working directory.</summary>
    public static partial class Paths
    {
        /// <summary>The folder of the plugins' .cfg files: BepInEx/config.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>The base of every plugin: a behaviour with its own settings file.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plugin's settings, read from BepInEx/config/&lt;GUID&gt;.cfg (or the file
        /// the host named) as the component is made, so Awake can bind at once.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            // Taken once, so a plugin made later without the host's help gets the usual path.
            string path = Chainloader.NextConfigPath ?? Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg");
            Chainloader.NextConfigPath = null;
            Config = new ConfigFile(path, false, metadata);
        }
    }
}
