/* Stand-in for Jotunn's Logger and Main: log lines go to standard output as "[Info] text" and so
 * on (not Jotunn's code; written from the mod's calls). */
namespace Jotunn
{
    /// <summary>The log the mod writes to.</summary>
    public static partial class Logger
    {
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data) => System.Console.Out.WriteLine($"[{level}] {data}");
    }

    /// <summary>The library as a plugin: its GUID, which plugins name as a dependency.</summary>
    public static partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
