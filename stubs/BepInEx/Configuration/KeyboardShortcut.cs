/* Stand-in for BepInEx's KeyboardShortcut: a main key and the modifier keys held with it, written
 * "P" or "P + LeftShift" in the .cfg file (not BepInEx's code; written from the mod's calls). */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A key combination. Reading whether it is pressed is left to the caller (the mod
    /// asks the game's input for MainKey and each modifier).</summary>
    public partial struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // A modifier that repeats the main key, or none at all, would only confuse the check.
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(m => m != mainKey && m != KeyCode.None).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>The file form: the main key, then the modifiers, joined by " + ".</summary>
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Reads the file form; keys may be split by spaces, '+', ',', ';' or '|'.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>The name shown to the player, e.g. "P" or "P + LeftShift".</summary>
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
    }
}
