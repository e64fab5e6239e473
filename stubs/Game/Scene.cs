// Stand-in for the game's own assembly: the pieces of its world the plugin looks at (fires, seats,
// night, the sea, paths, the prefab list) and the Game object that spawns and respawns the player.
// Plain code so the plugin can run without the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Marks an object the network shares. The plugin's copies must never carry one.</summary>
public class ZNetView : MonoBehaviour
{
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

/// <summary>Where a creature's gear goes: bones on its visual, named by the fields.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;
    public Transform m_rightHand;
    public SkinnedMeshRenderer m_bodyModel;
}

/// <summary>A sound effect prefab: the clips it picks from.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Chair }

    public ComfortGroup m_comfortGroup;
}

public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 10f;
    private float m_fuel;

    /// <summary>A fire is built with its first logs in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_fuel = m_startFuel;

    public bool IsBurning() => m_fuel > 0f;
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    // Only the player could sit here, and the placeholder player never sits down.
    public bool IsInUse() => false;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    private bool m_night;

    private void Awake() => instance = this;

    public static bool IsNight() => instance != null && instance.m_night;

    public void SetNight(bool night) => m_night = night;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private void Awake() => instance = this;
}

/// <summary>Paths over the flat ground: a straight line between the two points.</summary>
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1 }

    public static Pathfinding instance;

    private void Awake() => instance = this;

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanPath = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(new Vector3(from.x, World.GroundY, from.z));
        path.Add(new Vector3(to.x, World.GroundY, to.z));
        return true;
    }
}

/// <summary>The running game: it spawns the local player at the start and respawns him after a death.</summary>
public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    public float m_respawnWait = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!World.Dedicated) World.SpawnPlayer();
    }

    private void Update()
    {
        var p = Player.m_localPlayer;
        if (p != null && p.IsDead() && Time.time - p.GetDeathTime() >= m_respawnWait)
        {
            Destroy(p.gameObject);
            World.SpawnPlayer();
        }
    }

    private void LateUpdate() => World.FollowCamera();
}

public static class Utils
{
    /// <summary>A copy's name without the "(Clone)" the engine adds.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process, unlike string.GetHashCode (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
