/* Stand-in only: the world half of the game's content table. Blank placeholder prefabs with the
   components the mod reads (arena pieces, the props it clones, trap models, effects, a few natural
   objects and landmarks), the weathers and the music. Templates sleep under an inactive,
   persistent root, so they never wake or update. */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Type = ItemDrop.ItemData.ItemType;

/// <summary>The content table's world half; GameContent.AddLiving (the living part) adds the rest.</summary>
public static partial class GameContent
{
    private static Transform s_root;
    private static Material s_stone;
    private static AudioMixerGroup s_sfx;

    /// <summary>The inactive, persistent container every prefab template sleeps under.</summary>
    public static Transform Root
    {
        get
        {
            if (!s_root)
            {
                GameObject root = new GameObject("GameContent");
                root.SetActive(false);
                Object.DontDestroyOnLoad(root);
                s_root = root.transform;
            }
            return s_root;
        }
    }

    /// <summary>A new, empty template object under the root.</summary>
    public static GameObject Holder(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Root, false);
        return go;
    }

    /// <summary>Adds the world's prefabs to the scene's table.</summary>
    internal static void AddWorld(ZNetScene scene)
    {
        s_stone = new Material(Shader.Find("Standard")) { name = "stone" };
        s_sfx = new AudioMixerGroup { name = "SFX" };
        const Piece.PieceCategory Stone = Piece.PieceCategory.BuildingStonecutter, Furniture = Piece.PieceCategory.Furniture,
            Crafting = Piece.PieceCategory.Crafting, Misc = Piece.PieceCategory.Misc;
        const WearNTear.MaterialType Rock = WearNTear.MaterialType.Stone, Wood = WearNTear.MaterialType.Wood,
            Iron = WearNTear.MaterialType.Iron;

        // Walls, pillars, the gate, braziers and stands pivot at their centre; the rest stand on their pivot.
        AddPiece(scene, "stone_wall_4x2", "Stone wall", Stone, Rock, new Vector3(4f, 2f, 1f), false);
        AddPiece(scene, "stone_pillar", "Stone pillar", Stone, Rock, new Vector3(1f, 2f, 1f), false);
        Model(AddPiece(scene, "stone_wall_1x1", "Stone wall 1x1", Stone, Rock, Vector3.one, false), "model", Vector3.zero, Vector3.one);
        AddPiece(scene, "stone_wall_2x1", "Stone wall 2x1", Stone, Rock, new Vector3(2f, 1f, 1f), false);
        AddPiece(scene, "blackmarble_column_3", "Black marble column", Stone, WearNTear.MaterialType.Marble, new Vector3(1f, 8f, 1f), false);
        AddPiece(scene, "iron_grate", "Iron gate", Misc, Iron, new Vector3(2f, 2f, 0.3f), false).AddComponent<Door>().m_name = "$iron_grate";
        AddPiece(scene, "rug_fur", "Lox rug", Furniture, Wood, new Vector3(3f, 0.06f, 2f), false);
        AddPiece(scene, "rug_wolf", "Wolf rug", Furniture, Wood, new Vector3(3f, 0.06f, 2f), false);
        AddPiece(scene, "piece_throne01", "Throne", Furniture, Wood, new Vector3(1.2f, 2f, 1f), true);
        AddPiece(scene, "piece_bench01", "Bench", Furniture, Wood, new Vector3(2f, 0.5f, 0.6f), true);
        AddPiece(scene, "piece_chair", "Chair", Furniture, Wood, new Vector3(0.6f, 1f, 0.6f), true);
        AddPiece(scene, "piece_banner01", "Banner", Furniture, Wood, new Vector3(1f, 3f, 0.1f), false);
        AddPiece(scene, "piece_banner02", "Banner", Furniture, Wood, new Vector3(1f, 3f, 0.1f), false);
        AddPiece(scene, "piece_maypole", "Maypole", Furniture, Wood, new Vector3(0.4f, 4f, 0.4f), true);
        AddPiece(scene, "piece_jackoturnip", "Jack-o-turnip", Furniture, Wood, new Vector3(0.5f, 0.5f, 0.5f), true);
        AddPiece(scene, "piece_table_oak", "Oak table", Furniture, WearNTear.MaterialType.HardWood, new Vector3(6.2f, 1f, 1.6f), true);
        Fire(AddPiece(scene, "piece_brazierfloor01", "Standing brazier", Furniture, Iron, new Vector3(0.8f, 1.9f, 0.8f), false), 0f);
        Fire(AddPiece(scene, "piece_groundtorch", "Standing torch", Furniture, Wood, new Vector3(0.3f, 1.5f, 0.3f), true), 1.5f);
        Station(AddPiece(scene, "piece_workbench", "Workbench", Crafting, Wood, new Vector3(2f, 1f, 1f), true));
        Station(AddPiece(scene, "forge", "Forge", Crafting, Rock, new Vector3(2f, 1.5f, 1.5f), true));
        Station(AddPiece(scene, "blackforge", "Black forge", Crafting, Iron, new Vector3(2f, 1.5f, 1.5f), true));
        Station(AddPiece(scene, "piece_magetable", "Galdr table", Crafting, Wood, new Vector3(2f, 1f, 1f), true));
        Chest(AddPiece(scene, "piece_chest_warderobe", "Wardrobe", Furniture, Wood, new Vector3(2f, 2f, 0.8f), true), 6, 3);
        Chest(AddPiece(scene, "piece_chest", "Chest", Furniture, Wood, new Vector3(1.2f, 0.8f, 0.8f), true), 5, 2);
        Chest(AddPiece(scene, "piece_chest_barrel", "Barrel", Furniture, Wood, new Vector3(0.8f, 1.2f, 0.8f), true), 6, 2);
        AddPiece(scene, "portal_wood", "Portal", Misc, Wood, new Vector3(3f, 3.5f, 0.5f), true).AddComponent<TeleportWorld>().m_name = "$portal_wood";

        // The stands take weapons and shields; the armor stand wears a set, a weapon in hand.
        Type[] held = { Type.OneHandedWeapon, Type.TwoHandedWeapon, Type.TwoHandedWeaponLeft, Type.Bow, Type.Shield };
        ArmorStand armor = AddPiece(scene, "ArmorStand", "Armor stand", Furniture, Wood, new Vector3(1f, 2f, 0.6f), true).AddComponent<ArmorStand>();
        armor.m_name = "$ArmorStand";
        foreach (Type[] slot in new[] { new[] { Type.Helmet }, new[] { Type.Chest }, new[] { Type.Legs }, new[] { Type.Shoulder },
                     new[] { Type.Utility }, new[] { Type.Shield }, held[..4] })
            armor.m_slots.Add(new ArmorStand.ArmorStandSlot { m_supportedTypes = new List<Type>(slot) });
        ItemStand stand = AddPiece(scene, "itemstand", "Item stand", Furniture, Wood, new Vector3(0.6f, 0.6f, 0.2f), false).AddComponent<ItemStand>();
        stand.m_name = "$itemstand";
        stand.m_supportedTypes.AddRange(held);
        stand.m_attachOther = Child(stand.gameObject, "attach", new Vector3(0f, 0f, 0.15f)).transform;

        // Trap models: their meshes' bounds size the traps.
        Model(AddPiece(scene, "piece_sharpstakes", "Sharp stakes", Misc, Wood, new Vector3(2f, 1f, 1f), true), "model", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f));
        Model(AddPiece(scene, "wood_pole_log_4", "Log pole 4m", Misc, Wood, new Vector3(0.4f, 4f, 0.4f), false), "model", Vector3.zero, new Vector3(0.4f, 4f, 0.4f));
        Model(AddPiece(scene, "wood_pole_log", "Log pole 2m", Misc, Wood, new Vector3(0.3f, 2f, 0.3f), false), "model", Vector3.zero, new Vector3(0.3f, 2f, 0.3f));
        Fire(AddPiece(scene, "fire_pit", "Campfire", Misc, Rock, new Vector3(1.5f, 0.5f, 1.5f), true), 0.3f);

        // The props the mod clones: a boss stone (with its rune text and trophy stand), and the
        // bell holder, whose stand shows its item at m_attachOther.
        GameObject boss = AddNetworked(scene, "BossStone_Eikthyr", "static_solid", new Vector3(2f, 3f, 1f), true);
        boss.AddComponent<BossStone>();
        Child(boss, "runestone", Vector3.up * 1.5f).AddComponent<RuneStone>().m_text = "$BossStone_Eikthyr_text";
        Child(boss, "itemstand", new Vector3(0f, 1f, 0.6f)).AddComponent<ItemStand>().m_name = "$itemstand";
        GameObject bells = AddNetworked(scene, "fader_bellholder", "static_solid", new Vector3(1.5f, 3f, 1.5f), true);
        GameObject bellStand = Child(bells, "itemstand", new Vector3(0f, 2.2f, 0f));
        ItemStand holder = bellStand.AddComponent<ItemStand>();
        holder.m_name = "$itemstand";
        holder.m_attachOther = Child(bellStand, "attach_other", Vector3.down * 0.3f).transform;

        // Wild things the site clearing removes, and a landmark that stops a build.
        AddNetworked(scene, "Beech1", "Default", new Vector3(0.6f, 10f, 0.6f), true).AddComponent<TreeBase>();
        AddNetworked(scene, "Rock_3", "static_solid", new Vector3(3f, 2f, 3f), true).AddComponent<MineRock5>();
        AddNetworked(scene, "Pickable_Mushroom", "Default", new Vector3(0.3f, 0.3f, 0.3f), true).AddComponent<Pickable>();
        AddNetworked(scene, "Vegvisir_Eikthyr", "static_solid", new Vector3(1f, 2.5f, 0.5f), true).AddComponent<Vegvisir>();

        // Effects are not networked: a sound, or a puff, that removes itself.
        Effect(scene, "sfx_fader_bell", 3f, true);
        Effect(scene, "sfx_coins_pile_placed", 2f, true);
        Effect(scene, "vfx_odin_despawn", 3f, false);
    }

    /// <summary>The weathers, fresh for each world.</summary>
    public static List<EnvSetup> Environments()
    {
        return new List<EnvSetup>
        {
            Env("Clear", 0.25f, 0.002f, 0.3f, true),
            Env("Twilight_Clear", 0.25f, 0.002f, 0.3f),
            Env("Misty", 0.6f, 0.05f, 0.1f),
            Env("LightRain", 0.7f, 0.01f, 0.5f, wet: true),
            Env("Rain", 0.8f, 0.02f, 0.7f, wet: true),
            Env("ThunderStorm", 0.95f, 0.03f, 1f, wet: true),
            Env("Snow", 0.8f, 0.02f, 0.5f, cold: true),
            Env("SnowStorm", 1f, 0.06f, 1f, cold: true, freezing: true),
            Env("Twilight_SnowStorm", 1f, 0.06f, 1f, cold: true, freezing: true),
        };
    }

    /// <summary>The music, by name: biome themes and boss themes.</summary>
    public static List<MusicMan.NamedMusic> Music()
    {
        List<MusicMan.NamedMusic> music = new List<MusicMan.NamedMusic>();
        foreach (string name in new[] { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth",
                     "boss_eikthyr", "boss_gdking", "boss_bonemass", "boss_moder", "boss_goblinking", "boss_queen", "boss_fader", "boss_frozenking" })
            music.Add(new MusicMan.NamedMusic { m_name = name });
        return music;
    }

    /// <summary>A weather: clouds (0 to 1), fog density and wind, and its wet, cold and freezing flags.</summary>
    private static EnvSetup Env(string name, float clouds, float fog, float wind, bool isDefault = false,
        bool wet = false, bool cold = false, bool freezing = false)
    {
        // Darker light, and greyer fog, the cloudier it is; night is a dim blue.
        Color day = Color.Lerp(new Color(1f, 0.95f, 0.85f), Color.gray, clouds), night = new Color(0.1f, 0.12f, 0.2f);
        return new EnvSetup
        {
            m_name = name, m_default = isDefault, m_isWet = wet, m_isCold = cold, m_isColdAtNight = cold || !wet,
            m_isFreezing = freezing, m_isFreezingAtNight = freezing || cold,
            m_ambColorDay = day * 0.5f, m_ambColorNight = night,
            m_sunColorMorning = day, m_sunColorDay = day, m_sunColorEvening = day, m_sunColorNight = night,
            m_fogColorMorning = day, m_fogColorDay = day, m_fogColorEvening = day, m_fogColorNight = night,
            m_fogColorSunMorning = day, m_fogColorSunDay = day, m_fogColorSunEvening = day, m_fogColorSunNight = night,
            m_fogDensityMorning = fog, m_fogDensityDay = fog, m_fogDensityEvening = fog, m_fogDensityNight = fog * 2f,
            m_lightIntensityDay = 1.2f * (1f - clouds / 2f), m_lightIntensityNight = 0.3f,
            m_cloudOpacityMorning = clouds, m_cloudOpacityDay = clouds, m_cloudOpacityEvening = clouds, m_cloudOpacityNight = clouds,
            m_windMax = wind,
        };
    }

    /// <summary>A networked template: ZNetView first, a solid box collider, on the layer; in the table.</summary>
    private static GameObject AddNetworked(ZNetScene scene, string name, string layer, Vector3 size, bool standsOnPivot)
    {
        GameObject go = Holder(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = standsOnPivot ? Vector3.up * (size.y / 2f) : Vector3.zero;
        scene.m_prefabs.Add(go);
        return go;
    }

    /// <summary>A buildable piece, named "$name" (localized to english), with its wear.</summary>
    private static GameObject AddPiece(ZNetScene scene, string name, string english, Piece.PieceCategory category,
        WearNTear.MaterialType material, Vector3 size, bool standsOnPivot)
    {
        GameObject go = AddNetworked(scene, name, "piece", size, standsOnPivot);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_category = category;
        go.AddComponent<WearNTear>().m_materialType = material;
        Localization.instance.AddWord(name, english);
        return go;
    }

    private static void Station(GameObject go) => go.AddComponent<CraftingStation>().m_name = "$" + go.name;

    private static void Chest(GameObject go, int width, int height)
    {
        Container chest = go.AddComponent<Container>();
        chest.m_name = "$" + go.name;
        chest.m_width = width;
        chest.m_height = height;
    }

    /// <summary>A fire at the height: its flames (with the high and low quality ones), and logs full,
    /// half and burnt out.</summary>
    private static void Fire(GameObject go, float height)
    {
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_name = "$" + go.name;
        Vector3 at = Vector3.up * height;
        fire.m_enabledObject = Child(go, "_enabled", at);
        fire.m_enabledObjectHigh = Model(fire.m_enabledObject, "_enabled_high", Vector3.up * 0.4f, new Vector3(0.5f, 0.8f, 0.5f));
        fire.m_enabledObjectLow = Model(fire.m_enabledObject, "_enabled_low", Vector3.up * 0.3f, new Vector3(0.4f, 0.6f, 0.4f));
        fire.m_enabledObjectLow.SetActive(false);
        fire.m_fullObject = Model(go, "fuel_full", at + Vector3.up * 0.1f, new Vector3(0.6f, 0.2f, 0.6f));
        fire.m_halfObject = Model(go, "fuel_half", at + Vector3.up * 0.05f, new Vector3(0.6f, 0.1f, 0.6f));
        fire.m_emptyObject = Model(go, "fuel_empty", at + Vector3.up * 0.02f, new Vector3(0.6f, 0.04f, 0.6f));
    }

    /// <summary>An empty child at the local point.</summary>
    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    /// <summary>A child showing a mesh whose bounds are the box given, in stone.</summary>
    private static GameObject Model(GameObject parent, string name, Vector3 center, Vector3 size)
    {
        GameObject go = Child(parent, name, Vector3.zero);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = s_stone;
        return go;
    }

    /// <summary>An effect that removes itself; a sound plays through a source on the SFX mixer group.</summary>
    private static void Effect(ZNetScene scene, string name, float seconds, bool sound)
    {
        GameObject go = Holder(name);
        go.AddComponent<TimedDestruction>().m_timeout = seconds;
        if (sound)
        {
            go.AddComponent<ZSFX>();
            Child(go, "audio", Vector3.zero).AddComponent<AudioSource>().outputAudioMixerGroup = s_sfx;
        }
        else Child(go, "particles", Vector3.zero).AddComponent<ParticleSystem>();
        scene.m_prefabs.Add(go);
    }
}
