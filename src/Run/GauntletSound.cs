using BepInEx;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// The sounds the gauntlet can play.
    /// </summary>
    public enum GauntletSound { Bell, WarHorn, Victory, Coins, Vanish }
}
