// Stand-in for the game's own assembly: its characters (Character, Humanoid, Player, BaseAI) and
// the hit that killed one. Plain code so the plugin can run without the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;

    // Every character that is awake in the world registers itself, so the scenes can look around.
    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake() => s_characters.Add(this);

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsDead() => false;

    // The placeholder world has no taming, so no creature in it is anyone's pet.
    public bool IsTamed() => false;

    public Faction GetFaction() => m_faction;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character
{
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    // The gear a creature of this kind may be spawned with.
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
}

/// <summary>A creature's mind: it notices a living player who comes within its view range.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;

    public bool HaveTarget()
    {
        var p = Player.m_localPlayer;
        return p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) <= m_viewRange;
    }

    public bool IsAlerted() => HaveTarget();
}

/// <summary>What last hurt a character: the kind of hit and who dealt it.</summary>
public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean,
        AshlandsLava, Incinerator
    }

    public HitType m_hitType;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

/// <summary>A boat. Nothing in the placeholder world floats, so no one ever stands on one.</summary>
public class Ship : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public string m_playerName = "Tester";
    private HitData m_lastHit;
    private bool m_dead;
    private float m_deathTime;
    private readonly Inventory m_inventory = new Inventory();

    public string GetPlayerName() => m_playerName;

    public override bool IsDead() => m_dead;

    public float GetDeathTime() => m_deathTime;

    // There are no portals in the placeholder world.
    public bool IsTeleporting() => false;

    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1f;

    // There are no beds, carts or helms to be in or on here.
    public bool InBed() => false;

    public bool IsAttached() => false;

    public Ship GetStandingOnShip() => null;

    public Inventory GetInventory() => m_inventory;

    public float GetMaxCarryWeight() => 300f;

    public void SetLastHit(HitData hit) => m_lastHit = hit;

    /// <summary>The game's own death: the body stays down until Game respawns a new one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        m_deathTime = Time.time;
        System.Console.WriteLine($"[game] {m_playerName} died ({(m_lastHit != null ? m_lastHit.m_hitType : HitData.HitType.Undefined)}).");
    }

    /// <summary>Plays an emote on the player's own body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote, bool oneshot = true)
    {
        var animator = GetComponentInChildren<Animator>();
        if (animator != null) animator.SetTrigger("emote_" + emote);
        System.Console.WriteLine($"[emote] {m_playerName}: {emote}");
    }
}
