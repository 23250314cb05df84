/* Stand-in only (BepInEx has no such call): loads a plugin the way the loader does, for the
 * start program and the tests. Not BepInEx's code. */
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Loads plugins: each on a new, active GameObject kept across world stops.</summary>
    public static partial class Chainloader
    {
        /// <summary>The config path the next BaseUnityPlugin takes instead of the default; set only
        /// around AddComponent, which runs the plugin's constructor before its Awake.</summary>
        [ThreadStatic] internal static string NextConfigPath;

        /// <summary>Adds pluginType (a BaseUnityPlugin with [BepInPlugin]) to a new GameObject, so
        /// its Awake runs with Config loaded from configPath, or from
        /// BepInEx/config/&lt;GUID&gt;.cfg under the working directory when that is null.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string configPath = null)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute.", nameof(pluginType));
            System.Console.Out.WriteLine($"[Info] Loading [{metadata.Name} {metadata.Version}]");
            var host = new GameObject(metadata.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            NextConfigPath = configPath;
            try
            {
                return (BaseUnityPlugin)host.AddComponent(pluginType);
            }
            finally
            {
                NextConfigPath = null;
            }
        }
    }
}
