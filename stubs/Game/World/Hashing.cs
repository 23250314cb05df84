/* Stand-in for the game's string hash extension and its Utils helpers (not the game's code; written
   from the mod's calls). */
using UnityEngine;

/// <summary>The game's string extensions.</summary>
public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and every machine (32-bit FNV-1a over the UTF-16
    /// code units), unlike string.GetHashCode, which .NET randomises per process.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>The game's small helpers.</summary>
public static partial class Utils
{
    /// <summary>The prefab an instance was made from: its name without the "(Clone)" Instantiate adds.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>The name up to the first "(Clone)".</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    /// <summary>Distance on the ground plane, height ignored.</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}
