/* Stand-in for Jotunn's CommandManager and SynchronizationManager (not Jotunn's code; written from
 * the mod's calls). */
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>Adds the mod's console commands to the game's console.</summary>
    public partial class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Registers the command with the game's console, whose registry outlives any
        /// one world, so the command works in every world started later.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            global::Console.RegisterCommand(cmd.Name, args => cmd.Run(args));
        }
    }

    /// <summary>Keeps admin rights and admin-only settings in step between server and clients.</summary>
    public partial class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>Whether the local player may use admin-only actions. One machine, the host,
        /// which administers its own world.</summary>
        public bool PlayerIsAdmin => ZNet.instance && ZNet.instance.IsServer();
    }
}
