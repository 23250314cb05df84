/* Stand-in for the game's BaseAI and MonsterAI: a plain AI run each frame by its owner. It picks
   the nearest enemy by faction (tamed creatures are on the players' side), walks to it and attacks
   through Humanoid.StartAttack; without one it follows its follow target, walks its patrol point or
   wanders near where it started. Not the game's code; written from the mod's calls. */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What every AI has: senses, alertness, moving to places.</summary>
public partial class BaseAI : MonoBehaviour
{
    private static readonly int s_haveTargetKey = "haveTarget".GetStableHashCode();

    public float m_viewRange = 30f;
    public float m_hearRange = 15f;
    public float m_randomMoveRange = 5f;
    public bool m_huntPlayer;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_passiveAggresive;
    public bool m_aggravatable;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public string m_spawnMessage = "";
    public string m_deathMessage = "";

    public Character m_character;
    public ZNetView m_nview;
    protected bool m_alerted;
    protected bool m_despawnInDay;
    protected bool m_patrol;
    protected Vector3 m_patrolPoint;
    private Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_randomMoveTarget = transform.position;
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    /// <summary>One step of thinking; false when this machine does not run the AI, or the body is dying.</summary>
    public virtual bool UpdateAI(float dt) => m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead()
        && m_character.GetHealth() > 0f;

    /// <summary>Whether a and b fight each other: different sides, one of them on the players' side.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb && (fa == Character.Faction.Players || fb == Character.Faction.Players);
    }

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);

    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects?.Create(transform.position, transform.rotation, null, 1f);
        m_alerted = alert;
    }

    /// <summary>Whether it leaves when day comes; the stand-in's creatures stay either way.</summary>
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;

    /// <summary>A place to keep to when there is nothing to fight.</summary>
    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    /// <summary>Records on the ZDO whether the AI has a target, so others can tell.</summary>
    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_haveTargetKey, !targetID.IsNone());
    }

    /// <summary>Walks (or runs) straight towards point; true once within dist of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        m_character.SetMoveDir(delta.normalized);
        m_character.SetLookDir(delta);
        m_character.SetRun(run);
        return false;
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    /// <summary>With nothing to do: keep to the patrol point, or stroll about near the start.</summary>
    protected void Idle(float dt)
    {
        if (m_patrol)
        {
            MoveTo(dt, m_patrolPoint, 1f, false);
            return;
        }
        if ((m_randomMoveTimer -= dt) <= 0f)
        {
            m_randomMoveTimer = Random.Range(5f, 10f);
            Vector2 offset = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }
}

/// <summary>The AI of monsters (and bots and tamed creatures): find an enemy, go to it, attack.</summary>
public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 20f;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public bool m_sleeping;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    /// <summary>Seconds between the end of one attack and the next.</summary>
    public float m_minAttackInterval = 1f;

    public Character m_targetCreature;
    /// <summary>A static thing to attack; the stand-in AI attacks only creatures, so it stays empty.</summary>
    public Component m_targetStatic;
    public float m_timeSinceSensedTargetCreature;
    private GameObject m_follow;
    private float m_updateTargetTimer;
    private float m_attackWait;

    /// <summary>Thinks: target, then fight, follow, or idle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        // A sleeping monster does nothing until something alerts it.
        if (m_sleeping && !IsAlerted())
        {
            StopMoving();
            return true;
        }
        m_sleeping = false;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        Character target = m_targetCreature;
        if (target && (canSeeTarget || canHearTarget || m_huntPlayer))
        {
            if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
            {
                Vector3 away = transform.position - target.transform.position;
                MoveTo(dt, transform.position + away.normalized * 10f, 1f, true);
                return true;
            }
            if (humanoid)
            {
                Engage(humanoid, target, dt);
                return true;
            }
        }
        if (m_follow)
        {
            float dist = Utils.DistanceXZ(m_follow.transform.position, transform.position);
            MoveTo(dt, m_follow.transform.position, 3f, dist > 10f);
            return true;
        }
        Idle(dt);
        return true;
    }

    // Closes in until the weapon reaches, then faces the target and swings.
    private void Engage(Humanoid humanoid, Character target, float dt)
    {
        m_attackWait -= dt;
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        float range = weapon?.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        float reach = range * 0.8f + m_character.GetRadius() + target.GetRadius();
        if (!MoveTo(dt, target.transform.position, reach, IsAlerted())) return;
        m_character.LookAt(target.transform.position);
        if (m_attackWait > 0f || humanoid.InAttack()) return;
        if (humanoid.StartAttack(target, false)) m_attackWait = m_minAttackInterval + (weapon?.m_shared.m_attack?.m_attackDuration ?? 0f);
    }

    /// <summary>
    /// Keeps a living enemy as target and looks for the nearest one each second (anywhere when
    /// hunting players, within view range otherwise); says whether it can hear and see it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if ((m_updateTargetTimer -= dt) <= 0f || !m_targetCreature)
        {
            m_updateTargetTimer = 1f;
            Character nearest = FindEnemy();
            if (nearest) m_targetCreature = nearest;
        }
        if (!m_targetCreature)
        {
            m_timeSinceSensedTargetCreature = 0f;
            return;
        }
        float dist = Vector3.Distance(m_targetCreature.GetCenterPoint(), m_character.GetCenterPoint());
        canSeeTarget = dist <= m_viewRange;
        canHearTarget = dist <= m_hearRange;
        if (canSeeTarget || canHearTarget)
        {
            m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
        }
        else if ((m_timeSinceSensedTargetCreature += dt) > 30f && !m_huntPlayer)
        {
            m_targetCreature = null;
        }
    }

    private Character FindEnemy()
    {
        float range = m_huntPlayer && !m_character.IsTamed() ? 1000f : m_viewRange;
        Character best = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !IsEnemy(m_character, c)) continue;
            float dist = Vector3.Distance(c.transform.position, transform.position);
            if (dist >= range) continue;
            best = c;
            range = dist;
        }
        return best;
    }

    /// <summary>Hurt by someone: wake up, and fight back if there is nothing else to fight.</summary>
    public void OnDamaged(Character attacker)
    {
        SetAlerted(true);
        if (!m_targetCreature && attacker && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    public void SetTarget(Character attacker) => m_targetCreature = attacker;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}
