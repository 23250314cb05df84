/*
 * Runs allied fighters whose orders live on their network object: the static methods (Spawn,
 * Order, SetFighting, Move, AddGear) write run, name, home, fight, health and gear values into the
 * ZDO, and the component on whichever client owns the object reads them back every half second.
 * Each tick brings max health and regeneration in line with the stored values and rebuilds the
 * inventory when the gear string changes. It then either targets the nearest enemy of the same run
 * and follows the nearest player, or walks to its home point. Two Harmony patches block damage
 * between players and bots and show the stored name on hover.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Armory;
using ValhallaGauntlet.Run;

namespace ValhallaGauntlet.Bots;

/// Allied fighters that hunt a run's enemies and follow the nearest player.
/// Their orders, health and gear are kept on the ZDO so any owner can run them.
internal class GauntletBot : MonoBehaviour
{
    /// <summary>
    /// Each key is hashed from a fixed string, so every client gets the same id for the same value.
    /// A nonzero value under RunKey is what IsBot treats as the mark of a bot.
    /// </summary>
    public static readonly int RunKey = "ValhallaGauntlet.BotRun".GetStableHashCode();
    public static readonly int NameKey = "ValhallaGauntlet.BotName".GetStableHashCode();
    public static readonly int GearKey = "ValhallaGauntlet.BotGear".GetStableHashCode();
    public static readonly int HealthKey = "ValhallaGauntlet.BotHealth".GetStableHashCode();
    public static readonly int HomeKey = "ValhallaGauntlet.BotHome".GetStableHashCode();
    public static readonly int FightKey = "ValhallaGauntlet.BotFight".GetStableHashCode();

    public static readonly string[] Names = ["Astrid", "Bjorn", "Sigrid", "Leif", "Freydis", "Ragnar", "Gudrun", "Halfdan"];
    /// <summary>
    /// These are RGB triples in the 0 to 1 range, handed to VisEquipment; Spawn picks one skin tone
    /// and one hair colour at random.
    /// </summary>
    private static readonly Vector3[] SkinTones =
    [
        new(1f, 1f, 1f), new(0.9f, 0.8f, 0.7f), new(0.7f, 0.55f, 0.45f), new(0.5f, 0.38f, 0.3f)
    ];
    private static readonly Vector3[] HairColors =
    [
        new(1f, 0.85f, 0.55f), new(0.45f, 0.3f, 0.2f), new(0.7f, 0.3f, 0.15f), new(0.12f, 0.1f, 0.09f),
        new(0.6f, 0.6f, 0.6f)
    ];

    /// <summary>
    /// TickSeconds both throttles Update and scales healing. With 200 max health, a fighting bot
    /// heals 200 × 0.01 × 0.5 = 1 per tick, which is 2 per second; a resting bot heals 10 per
    /// second.
    /// </summary>
    private const float TickSeconds = 0.5f;
    /// <summary>
    /// Both searches start their best distance here and compare strictly, so anything 80 units or
    /// more away is ignored.
    /// </summary>
    private const float SearchRange = 80f;
    private const int MaxWeapons = 3;
    private const float FightRegen = 0.01f;
    private const float RestRegen = 0.05f;

    private ZNetView nview;
    private Humanoid humanoid;
    private MonsterAI ai;
    /// <summary>
    /// This starts null, so the first tick after Awake always rebuilds the inventory, even for an
    /// empty gear string.
    /// </summary>
    private string equipped; // gear string currently on the character
    /// <summary>
    /// Starts at zero, so the first Update runs a tick at once.
    /// </summary>
    private float timer;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        humanoid = GetComponent<Humanoid>();
        ai = GetComponent<MonsterAI>();
    }

    private void Update()
    {
        // Only the owning client drives a bot. Values written to the ZDO elsewhere take effect
        // once they reach the owner's copy. Dead bots stop ticking.
        if (!nview || !nview.IsValid() || !nview.IsOwner() || !humanoid || !ai || humanoid.IsDead()) return;

        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = TickSeconds;

        ZDO zdo = nview.GetZDO();
        bool fight = zdo.GetBool(FightKey);
        KeepHealth(zdo, fight);
        KeepGear(zdo);

        if (fight) Fight(zdo);
        else Rest(zdo);
    }

    private void KeepHealth(ZDO zdo, bool fight)
    {
        float max = zdo.GetFloat(HealthKey);
        // A max of zero or less, which is what a ZDO without a stored health value reads as,
        // leaves health untouched. Max health is rewritten only when it differs by more than 0.5.
        if (max <= 0f) return;
        if (Mathf.Abs(humanoid.GetMaxHealth() - max) > 0.5f) humanoid.SetMaxHealth(max);
        if (humanoid.GetHealth() < max) humanoid.Heal(max * (fight ? FightRegen : RestRegen) * TickSeconds, false);
    }

    // Reissue the worn set whenever the order changes it, but never mid-attack.
    private void KeepGear(ZDO zdo)
    {
        string set = zdo.GetString(GearKey);
        // If the bot is mid-attack, equipped keeps its old value, so the same change is retried on
        // the next tick.
        if (set == equipped || humanoid.InAttack()) return;
        equipped = set;

        humanoid.UnequipAllItems();
        Inventory inventory = humanoid.GetInventory();
        // The inventory is emptied completely, so afterwards only the pieces named in the string
        // remain.
        inventory.RemoveAll();

        ItemDrop.ItemData main = null;
        foreach (string piece in set.Split([','], System.StringSplitOptions.RemoveEmptyEntries))
        {
            ItemDrop.ItemData item = ArmoryStock.MakeItem(piece, 1, 1);
            // Names that ArmoryStock cannot turn into an item, and items the inventory refuses,
            // are skipped.
            if (item == null || !inventory.AddItem(item)) continue;
            // Worn pieces are equipped as they come. Only the last weapon in the string is held,
            // and it is equipped after the loop; for "A,B,H" with A and B weapons, H is equipped
            // first and then B.
            if (IsWeapon(item.m_shared)) main = item;
            else humanoid.EquipItem(item, false);
        }
        if (main != null) humanoid.EquipItem(main, false);
    }

    private void Fight(ZDO zdo)
    {
        Character target = ai.GetTargetCreature();
        // A live target is kept. A new one is sought only when the target is missing or dead, and
        // if none is in range the AI's target is left as it was.
        if (!target || target.IsDead())
        {
            Character enemy = NearestEnemy(zdo.GetInt(RunKey));
            if (enemy) ai.SetTarget(enemy);
        }
        if (!ai.IsAlerted()) ai.SetAlerted(true);
        // The follow target is cleared when no living player is within range.
        Player player = NearestPlayer();
        ai.SetFollowTarget(player ? player.gameObject : null);
    }

    private void Rest(ZDO zdo)
    {
        // The fight's target and alert go too, or the bot would keep chasing instead of going home.
        ai.SetTarget(null);
        ai.SetAlerted(false);
        ai.SetFollowTarget(null);
        // If no home was ever stored, the current position is used, so the bot stays where it
        // stands.
        ai.SetPatrolPoint(zdo.GetVec3(HomeKey, transform.position));
    }

    private Character NearestEnemy(int run)
    {
        Character best = null;
        float bestDist = SearchRange;
        foreach (Character character in Character.GetAllCharacters())
        {
            // Players are excluded, and only characters whose run id matches this bot's run are
            // considered.
            if (!character || character.IsDead() || character.IsPlayer()) continue;
            if (GauntletSpawner.GetRunId(character) != run) continue;
            float dist = Vector3.Distance(character.transform.position, transform.position);
            // Because the comparison is strict, the first of several equally distant characters
            // wins.
            if (dist >= bestDist) continue;
            best = character;
            bestDist = dist;
        }
        return best;
    }

    private Player NearestPlayer()
    {
        Player best = null;
        float bestDist = SearchRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player.IsDead()) continue;
            float dist = Vector3.Distance(player.transform.position, transform.position);
            if (dist >= bestDist) continue;
            best = player;
            bestDist = dist;
        }
        return best;
    }

    public static bool IsBot(Character character)
    {
        ZNetView view = character ? character.m_nview : null;
        // Any networked character with a nonzero run id counts as a bot. Spawn always writes the
        // run id, so a bot spawned with run id 0 would not be recognised.
        return view && view.IsValid() && view.GetZDO().GetInt(RunKey) != 0;
    }

    public static ZDOID Spawn(Vector3 position, Quaternion rotation, int runId, string name,
        float health, List<string> gear, System.Random rng)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("ValhallaGauntlet_BotViking") : null;
        // Returns ZDOID.None when the scene or prefab is missing, or when the instance lacks a
        // valid view or a Humanoid; in that case the instance is destroyed first.
        if (!prefab) return ZDOID.None;

        GameObject instance = Object.Instantiate(prefab, position, rotation);
        ZNetView view = instance.GetComponent<ZNetView>();
        Humanoid humanoid = instance.GetComponent<Humanoid>();
        if (!view || !view.IsValid() || !humanoid)
        {
            Object.Destroy(instance);
            return ZDOID.None;
        }

        ZDO zdo = view.GetZDO();
        zdo.Set(RunKey, runId);
        zdo.Set(NameKey, name);
        zdo.Set(HomeKey, position);
        // New bots start resting, with their spawn point as home, until an order sets FightKey.
        zdo.Set(FightKey, false);
        zdo.Set(HealthKey, health);
        // The list is joined with commas, the format KeepGear splits on.
        zdo.Set(GearKey, string.Join(",", gear));
        humanoid.SetMaxHealth(health);
        humanoid.SetHealth(health);

        VisEquipment visuals = instance.GetComponent<VisEquipment>();
        if (visuals)
        {
            // The upper bounds of Next are exclusive, so hair runs from 1 to 38 and beards from 1
            // to 26. The male flag picks model 1 and BeardNone; otherwise model 0 and a numbered
            // beard are used.
            bool male = rng.Next(2) == 1;
            visuals.SetModel(male ? 1 : 0);
            visuals.SetSkinColor(SkinTones[rng.Next(SkinTones.Length)]);
            visuals.SetHairColor(HairColors[rng.Next(HairColors.Length)]);
            visuals.SetHairItem(("Hair" + rng.Next(1, 39)).GetStableHashCode());
            visuals.SetBeardItem((male ? "BeardNone" : "Beard" + rng.Next(1, 27)).GetStableHashCode());
        }
        return zdo.m_uid;
    }

    public static bool IsAlive(ZDOID id, out Vector3 position)
    {
        position = Vector3.zero;
        // Returns false for a none id, a missing manager or an unknown ZDO. A ZDO with no stored
        // health reads as 1 and so counts as alive.
        ZDO zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        if (zdo == null) return false;
        position = zdo.GetPosition();
        return zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
    }

    public static void Order(ZDOID id, bool fight, Vector3 home, float health, List<string> gear)
    {
        // Claim makes this client the owner, so the writes below happen on the owner's copy and
        // the local component applies them at its next tick.
        ZDO zdo = Claim(id);
        if (zdo == null) return;
        zdo.Set(FightKey, fight);
        zdo.Set(HomeKey, home);
        zdo.Set(HealthKey, health);
        zdo.Set(GearKey, string.Join(",", gear));
    }

    public static void SetFighting(ZDOID id, bool fight)
    {
        ZDO zdo = Claim(id);
        if (zdo != null) zdo.Set(FightKey, fight);
    }

    /// Place a bot at a new position and rotation, optionally at full health.
    public static void Move(ZDOID id, Vector3 position, Quaternion rotation, bool heal)
    {
        ZDO zdo = Claim(id);
        if (zdo == null) return;
        // A loaded instance is moved directly, and its body's velocity is cleared so it does not
        // keep sliding. The ZDO's position and rotation are set as well, so the move also holds
        // when nothing is loaded here.
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view)
        {
            view.transform.SetPositionAndRotation(position, rotation);
            Rigidbody body = view.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
            Character character = view.GetComponent<Character>();
            // Healing restores the character's current max health.
            if (heal && character) character.SetHealth(character.GetMaxHealth());
        }
        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
    }

    public static void Despawn(ZDOID id)
    {
        if (id.IsNone() || ZDOMan.instance == null) return;
        GauntletSpawner.Destroy(ZDOMan.instance.GetZDO(id));
    }

    /// Remove the bots that belong to any other run.
    public static int DespawnOthers(int runId)
    {
        int removed = 0;
        // The characters are copied into a list first, so despawning does not change the
        // collection being enumerated.
        foreach (Character character in Character.GetAllCharacters().ToList())
        {
            if (!IsBot(character) || character.m_nview.GetZDO().GetInt(RunKey) == runId) continue;
            GauntletSpawner.Despawn(character.gameObject);
            removed++;
        }
        return removed;
    }

    /// Merge items into a bot's gear: weapons are added with the oldest dropped
    /// past the limit, worn pieces replace their slot when at least as strong.
    public static void AddGear(List<string> gear, IEnumerable<string> names)
    {
        foreach (string piece in names)
        {
            ItemDrop.ItemData.SharedData shared = Shared(piece);
            // Names with no item prefab are skipped, as are items that are neither weapons nor
            // worn pieces, such as bows.
            if (shared == null) continue;
            if (IsWeapon(shared))
            {
                gear.Add(piece);
                List<string> weapons = gear.Where(g => IsWeapon(Shared(g))).ToList();
                // Remove drops the first weapon in list order. [A,B,C] plus D gives [B,C,D];
                // adding A again to [A,B,C] gives [B,C,A].
                if (weapons.Count > MaxWeapons) gear.Remove(weapons[0]);
            }
            else if (IsWorn(shared.m_itemType))
            {
                ItemDrop.ItemData.ItemType type = shared.m_itemType;
                // Shields always replace the current shield. Other slots are replaced only when no
                // listed piece of that type has more armour, so ties also replace: against a chest
                // of 10, a new chest of 8 is ignored and one of 10 replaces it.
                bool improves = type == ItemDrop.ItemData.ItemType.Shield
                    || gear.All(g => Shared(g)?.m_itemType != type || Shared(g).m_armor <= shared.m_armor);
                if (!improves) continue;
                gear.RemoveAll(g => Shared(g)?.m_itemType == type);
                gear.Add(piece);
            }
        }
    }

    /// Bot health per ladder tier.
    public static float HealthFor(int tier) => 120f + 40f * Mathf.Max(0, tier);

    private static ZDO Claim(ZDOID id)
    {
        // Returns null for a none id, a missing manager or an unknown ZDO. Otherwise ownership
        // moves to this session if another client held it.
        ZDO zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        if (zdo != null && !zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        return zdo;
    }

    private static ItemDrop.ItemData.SharedData Shared(string name)
    {
        // Returns null while ObjectDB is not ready or when the name has no item prefab.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared : null;
    }

    /// A weapon a bot can hold in melee: no bows, crossbows or magic staffs.
    private static bool IsWeapon(ItemDrop.ItemData.SharedData shared)
    {
        // Null shared data, for example from an unknown name, counts as not a weapon.
        if (shared == null) return false;
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                break;
            default:
                return false;
        }
        switch (shared.m_skillType)
        {
            case Skills.SkillType.Bows:
            case Skills.SkillType.Crossbows:
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic:
                return false;
            default: return true;
        }
    }

    private static bool IsWorn(ItemDrop.ItemData.ItemType type)
        => type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
            || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder
            || type == ItemDrop.ItemData.ItemType.Shield;

    /// Bots never hurt or get hurt by players or other bots; damage a bot
    /// takes from anything else is scaled by the config.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class BotDamage
    {
        private static bool Prefix(Character __instance, object[] __args)
        {
            // HitData comes from the second RPC argument; without it, the call runs unchanged.
            HitData hit = __args.Length > 1 ? __args[1] as HitData : null;
            if (hit == null) return true;
            bool victimBot = IsBot(__instance);
            Character attacker = hit.GetAttacker();
            // Hits with no attacker and self-hits are never blocked.
            if (attacker && attacker != __instance)
            {
                bool anyBot = victimBot || IsBot(attacker);
                // The hit is blocked when one side is a bot and the other side is a player or a
                // bot. Player-to-player hits pass through, since neither side is a bot.
                bool bothPlayersOrBots = (__instance.IsPlayer() || victimBot) && (attacker.IsPlayer() || IsBot(attacker));
                if (anyBot && bothPlayersOrBots) return false; // no harm between bots and players or each other
            }
            // Every remaining hit on a bot, including hits with no attacker, is scaled by the
            // config value.
            if (victimBot) hit.m_damage.Modify(GauntletConfig.BotDamageTaken.Value);
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    private static class BotName
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // If no name is stored, the original hover name is kept.
            if (IsBot(__instance)) __result = __instance.m_nview.GetZDO().GetString(NameKey, __result);
        }
    }
}
