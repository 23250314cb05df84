/* Stand-in for the game's world objects that only need to be there for the mod to find them
   (landmarks, trees, rocks, plants, boss stones), and the little parts of effect prefabs (not the
   game's code; written from the mod's calls). */
using System;
using UnityEngine;

/// <summary>A boss's altar stone, where its trophy goes.</summary>
public partial class BossStone : MonoBehaviour { }

/// <summary>A rune stone with a text.</summary>
public partial class RuneStone : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>Something that breaks when hit (rocks, small props).</summary>
public partial class Destructible : MonoBehaviour { }

/// <summary>Drops items when destroyed.</summary>
public partial class DropOnDestroyed : MonoBehaviour { }

/// <summary>A standing tree.</summary>
public partial class TreeBase : MonoBehaviour { }

/// <summary>A felled log.</summary>
public partial class TreeLog : MonoBehaviour { }

/// <summary>A rock that is mined whole.</summary>
public partial class MineRock : MonoBehaviour { }

/// <summary>A big rock mined piece by piece.</summary>
public partial class MineRock5 : MonoBehaviour { }

/// <summary>A plant that is picked.</summary>
public partial class Pickable : MonoBehaviour { }

/// <summary>An item lying in the world that is picked up.</summary>
public partial class PickableItem : MonoBehaviour { }

/// <summary>A location's entrance that teleports (dungeon doors).</summary>
public partial class Teleport : MonoBehaviour { }

/// <summary>A boss's summoning altar.</summary>
public partial class OfferingBowl : MonoBehaviour { }

/// <summary>A stone that shows a boss's place on the map.</summary>
public partial class Vegvisir : MonoBehaviour { }

/// <summary>A trader.</summary>
public partial class Trader : MonoBehaviour { }

/// <summary>A sound effect: plays its audio sources when it appears.</summary>
public partial class ZSFX : MonoBehaviour
{
    private void Awake()
    {
        foreach (AudioSource source in GetComponentsInChildren<AudioSource>()) source.Play();
    }
}

/// <summary>A flickering light.</summary>
public partial class LightFlicker : MonoBehaviour { }

/// <summary>A light that turns off far from the camera.</summary>
public partial class LightLod : MonoBehaviour { }

/// <summary>Removes its object after a while (effects).</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;

    private void Awake() => Destroy(gameObject, m_timeout);
}

/// <summary>A point a grappling hook catches on; the local player's current hold, if any.</summary>
public partial class GrapplingPoint : MonoBehaviour
{
    /// <summary>The point the local player hangs from; none in the stand-in, which has no hooks.</summary>
    public static GrapplingPoint m_localGrappler;
}
