/* Stand-in for Jotunn's ConsoleCommand and CustomPrefab entities (not Jotunn's code; written from
 * the mod's calls). */
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command: typing "Name a b" runs Run(["a", "b"]).</summary>
    public abstract partial class ConsoleCommand
    {
        /// <summary>The first word typed.</summary>
        public abstract string Name { get; }

        /// <summary>The command's help text.</summary>
        public abstract string Help { get; }

        /// <summary>Runs the command with the words typed after its name.</summary>
        public abstract void Run(string[] args);

        /// <summary>Completions offered for the first argument; none unless overridden.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    /// <summary>A prefab the mod made, to be registered with the game's prefab table.</summary>
    public partial class CustomPrefab
    {
        /// <summary>fixReference asks to resolve placeholder references to the game's assets;
        /// the stand-in's prefabs hold real references only, so there is nothing to resolve.</summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }
}
