// Stand-in for the game's world: the placeholder content the game would load (flat ground, the
// goblins, their gear, a few effects, the player's body and clips) and what the player can do in it
// (die, walk, turn, emote, build a fire or a chair). Missing art is blank: each prefab is a few named
// objects shaped like the game's. The host program calls this for its typed lines.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

public static class World
{
    public const float GroundY = 32f;

    public static string PlayerName = "Tester";
    public static bool Dedicated;

    private static readonly (string Name, float Length)[] PlayerClips =
    {
        ("wave", 2f), ("Dance", 6f), ("Dance 2", 5f), ("Dance 3", 5.5f), ("Headbang", 4f), ("Lisa Dance", 4.5f),
        ("Laugh", 2.5f), ("Point", 1.5f), ("Cheer", 2f), ("Flex", 2.5f), ("ThumbsUp", 1.5f),
        ("ChallengeAccepted", 2f), ("BlowKiss", 2f), ("Bow", 2f), ("Shrug", 1.5f), ("NoNoNo", 2f), ("Toast", 2.5f),
        ("LoveYou", 2f), ("Kickstep", 3f), ("GetOverHere", 2f), ("Sitting idle", 4f), ("Interact_forward", 1f),
        ("Player_Sit_Chair", 4f), ("Sit_Throne_Idle", 4f), ("Run New Torch Right", 0.8f),
        ("Standing Torch Idle right", 3f), ("hard landing", 1.5f), ("slipping on ice", 2f), ("swimming", 1.2f),
        ("treading water", 2f), ("despair", 3f), ("cry", 3f), ("cower", 2.5f), ("dying backwards", 2.5f),
        ("kneeldeath", 3f),
    };

    private static readonly (string Name, float Length)[] GoblinClips =
    {
        ("goblin_idle", 2f), ("goblin_walk", 1f), ("goblin_run", 0.7f), ("goblin_attack_run", 1.2f),
        ("goblin_stagger", 1f), ("goblin_dead", 2f), ("goblin_sleep", 3f), ("goblin_swing", 1.1f),
        ("goblin_throw", 1.3f), ("goblin_jump", 0.9f),
    };

    private static readonly string[] Helmets =
    {
        "GoblinHelmet", "HelmetMidsummerCrown", "HelmetYule", "HelmetPointyHat", "HelmetFishingHat", "HelmetLeather",
        "HelmetTrollLeather", "HelmetBronze", "HelmetIron", "HelmetDrake", "HelmetPadded", "HelmetFenring",
        "HelmetRoot", "HelmetDverger", "HelmetOdin", "HelmetMage",
    };

    private static readonly string[] Effects = { "vfx_bush_leaf_puff", "vfx_lootspawn", "vfx_DraugrSpawn", "fx_seeker_spawn" };

    private static RuntimeAnimatorController s_playerController;

    /// <summary>Lays out the world and starts its network; the player comes with the game's first frame.</summary>
    public static void Build(string playerName, bool dedicated, int serverPort, int connectPort)
    {
        PlayerName = playerName;
        Dedicated = dedicated;
        Localization.instance = new Localization();

        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = new Vector3(0f, GroundY - 50f, 0f);
        // Unity's Collider has no size property, since only subclasses such as BoxCollider carry
        // one, and Unity does not add the bare Collider class as a component; in this stub the
        // base Collider takes a box size directly.
        ground.AddComponent<Collider>().size = new Vector3(100000f, 100f, 100000f);
        new GameObject("Main Camera").AddComponent<Camera>();

        // Prefabs sit under an inactive root, as prefabs are never live in a scene.
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        var items = BuildItems(prefabs.transform);
        s_playerController = Controller(PlayerClips);

        // The singletons get their content before they wake, as the game's scene sets them up.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var scene = main.AddComponent<ZNetScene>();
        foreach (var type in new[] { "Goblin", "GoblinShaman", "GoblinBrute", "GoblinArcher" })
            scene.m_prefabs.Add(Goblin(type, prefabs.transform, items));
        foreach (var name in Effects) scene.m_prefabs.Add(Effect(name, prefabs.transform));
        scene.m_prefabs.Add(CoinSound(prefabs.transform));
        main.AddComponent<ObjectDB>().m_items.AddRange(items);
        main.AddComponent<EnvMan>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Pathfinding>();
        main.AddComponent<Chat>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Console>();
        main.AddComponent<Game>();
        main.SetActive(true);

        ZNet.s_serverPort = serverPort;
        ZNet.s_connectPort = connectPort;
        new GameObject("_ZNet").AddComponent<ZNet>();
    }

    public static Player SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.transform.position = new Vector3(0f, GroundY, 0f);
        var player = go.AddComponent<Player>();
        player.m_playerName = PlayerName;
        player.m_name = PlayerName;
        player.m_faction = Character.Faction.Players;
        var visual = Child("Visual", go.transform);
        Skeleton(visual.transform);
        var animator = visual.AddComponent<Animator>();
        // In Unity, Animator.isHuman and Animator.parameters are read-only: they come from the
        // avatar and the controller asset. This stub sets them directly.
        animator.isHuman = true;
        animator.runtimeAnimatorController = s_playerController;
        animator.parameters = Parameters("forward_speed:Float");
        Player.m_localPlayer = player;
        FollowCamera();
        System.Console.WriteLine($"[game] {PlayerName} spawned at {go.transform.position}");
        return player;
    }

    // ---- the player's actions, for the host's typed lines ----

    public static void Die(string hitType, string killerPrefab)
    {
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead()) { System.Console.WriteLine("[game] there is no living player to die."); return; }
        if (!Enum.TryParse(hitType, true, out HitData.HitType type)) { System.Console.WriteLine($"[game] no hit type called '{hitType}'."); return; }
        var hit = new HitData { m_hitType = type };
        if (killerPrefab != null) hit.m_attacker = Creature(killerPrefab, p.transform.position + p.transform.forward * 3f);
        p.SetLastHit(hit);
        p.OnDeath();
    }

    public static void Goto(float x, float z)
    {
        if (!WithPlayer(out var p)) return;
        p.transform.position = new Vector3(x, GroundY, z);
        FollowCamera();
    }

    public static void Face(float degrees)
    {
        if (!WithPlayer(out var p)) return;
        p.transform.rotation = Quaternion.Euler(0f, degrees, 0f);
        FollowCamera();
    }

    public static void Emote(string name)
    {
        if (WithPlayer(out var p)) p.StartEmote(name);
    }

    public static void SetNight(bool night)
    {
        EnvMan.instance.SetNight(night);
        System.Console.WriteLine($"[game] it is {(night ? "night" : "day")}");
    }

    /// <summary>A lit campfire piece on the ground.</summary>
    public static void Fire(float x, float z)
    {
        var go = new GameObject("fire_pit(Clone)");
        go.transform.position = new Vector3(x, GroundY, z);
        go.AddComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Fire;
        go.AddComponent<Fireplace>();
        System.Console.WriteLine($"[game] a lit campfire at {go.transform.position}");
    }

    /// <summary>A chair facing the nearest fire, with a solid seat on the "piece" layer.</summary>
    public static void Chair(float x, float z)
    {
        var at = new Vector3(x, GroundY, z);
        var fire = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
            .OrderBy(f => Vector3.Distance(f.transform.position, at)).FirstOrDefault();
        var go = new GameObject("chair(Clone)");
        go.transform.position = at;
        if (fire != null) go.transform.rotation = Quaternion.LookRotation(fire.transform.position - at);
        go.AddComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Chair;
        var seat = Child("attach", go.transform);
        seat.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        var body = Child("collider", go.transform);
        body.layer = LayerMask.NameToLayer("piece");
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        body.AddComponent<Collider>().size = new Vector3(0.8f, 1f, 0.8f);
        var chair = go.AddComponent<Chair>();
        chair.m_attachPoint = seat.transform;
        System.Console.WriteLine($"[game] a chair at {at}{(fire != null ? " facing the fire" : "")}");
    }

    public static void Coins(int amount)
    {
        if (!WithPlayer(out var p)) return;
        var item = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        if (!p.GetInventory().AddItem(item)) System.Console.WriteLine("[inventory] no room for the coins");
    }

    public static void Inventory()
    {
        if (WithPlayer(out var p)) System.Console.WriteLine("[inventory] " + p.GetInventory());
    }

    public static void Language(string name)
    {
        System.Console.WriteLine($"[game] language: {name}");
        Localization.instance.SetLanguage(name);
    }

    private static bool WithPlayer(out Player p)
    {
        p = Player.m_localPlayer;
        if (p == null) System.Console.WriteLine("[game] there is no player in this game.");
        return p != null;
    }

    /// <summary>The camera sits at the player's eyes and looks where he faces.</summary>
    internal static void FollowCamera()
    {
        var p = Player.m_localPlayer;
        var cam = Camera.main;
        if (p == null || cam == null) return;
        cam.transform.position = p.transform.position + Vector3.up * 1.6f;
        cam.transform.rotation = p.transform.rotation;
    }

    // ---- placeholder content ----

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Unity's RuntimeAnimatorController has no constructor that takes clips, and
    /// AnimationClip.length is read-only because it derives from the clip's keyframes; in this stub
    /// a clip is just a name and a length that is set directly.
    /// </summary>
    private static RuntimeAnimatorController Controller((string Name, float Length)[] clips) =>
        new RuntimeAnimatorController(clips.Select(c => new AnimationClip { name = c.Name, length = c.Length }).ToArray());

    private static AnimatorControllerParameter[] Parameters(params string[] specs) =>
        specs.Select(s => s.Split(':')).Select(s => new AnimatorControllerParameter
        {
            name = s[0], type = Enum.Parse<AnimatorControllerParameterType>(s[1]),
        }).ToArray();

    private static Material Material(string shader, Color color)
    {
        var m = new Material(Shader.Find(shader));
        m.SetColor("_Color", color);
        return m;
    }

    /// <summary>The humanoid bones the player and the goblins share, by name; returns them in order.</summary>
    private static Transform[] Skeleton(Transform visual)
    {
        var hips = Child("Hips", visual).transform;
        hips.localPosition = new Vector3(0f, 0.9f, 0f);
        var spine = Child("Spine", hips).transform;
        var chest = Child("Chest", spine).transform;
        chest.localPosition = new Vector3(0f, 0.3f, 0f);
        var neck = Child("Neck", chest).transform;
        neck.localPosition = new Vector3(0f, 0.15f, 0f);
        var head = Child("Head", neck).transform;
        head.localPosition = new Vector3(0f, 0.1f, 0f);
        var left = Child("LeftHand", chest).transform;
        left.localPosition = new Vector3(-0.4f, -0.2f, 0f);
        var right = Child("RightHand", chest).transform;
        right.localPosition = new Vector3(0.4f, -0.2f, 0f);
        return new[] { hips, spine, chest, neck, head, left, right };
    }

    private static GameObject Goblin(string type, Transform parent, GameObject[] items)
    {
        GameObject Item(string name) => items.First(i => i.name == name);
        var root = Child(type, parent);
        root.AddComponent<ZNetView>();
        var humanoid = root.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_" + type.ToLowerInvariant();
        humanoid.m_defaultItems = new[] { Item("GoblinTorch") };
        humanoid.m_randomWeapon = new[] { Item("GoblinClub"), Item("GoblinSpear"), Item("GoblinSword") };
        humanoid.m_randomArmor = new[] { Item("GoblinLegband") };
        humanoid.m_randomSets = new[] { new Humanoid.ItemSet { m_items = new[] { Item("GoblinHelmet"), Item("GoblinLegband") } } };

        var visual = Child("Visual", root.transform);
        var bones = Skeleton(visual.transform);
        var animator = visual.AddComponent<Animator>();
        animator.isHuman = true;
        animator.runtimeAnimatorController = Controller(GoblinClips);
        animator.parameters = Parameters("forward_speed:Float", "stagger:Trigger", "jump:Trigger", "dead:Bool",
            "wakeup:Trigger", "swing_longsword:Trigger", "spear_throw:Trigger");
        var body = Child("Body", visual.transform).AddComponent<SkinnedMeshRenderer>();
        body.bones = bones;
        body.rootBone = bones[0];
        body.sharedMaterial = Material("Custom/Creature", new Color(0.45f, 0.6f, 0.35f));

        var vis = root.AddComponent<VisEquipment>();
        vis.m_helmet = Child("Helmet_attach", bones[4]).transform;
        vis.m_rightHand = Child("RightHand_Attach", bones[6]).transform;
        vis.m_bodyModel = body;
        return root;
    }

    private static GameObject[] BuildItems(Transform parent)
    {
        var list = Helmets.Select(h => Helmet(h, parent)).ToList();
        foreach (var held in new[] { "GoblinTorch", "GoblinClub", "GoblinSpear", "GoblinSword" })
            list.Add(Held(held, parent));
        list.Add(Skinned("GoblinLegband", parent, ItemDrop.ItemData.ItemType.Legs, 7));
        list.Add(Skinned("ArmorRagsChest", parent, ItemDrop.ItemData.ItemType.Chest, 5));
        list.Add(Item("Coins", parent, ItemDrop.ItemData.ItemType.Material, 999, 0.1f));
        list.Add(Item("Pukeberries", parent, ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f));
        return list.ToArray();
    }

    private static GameObject Item(string name, Transform parent, ItemDrop.ItemData.ItemType type, int maxStack, float weight)
    {
        var go = Child(name, parent);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = maxStack, m_weight = weight,
            m_maxDurability = maxStack > 1 ? 100f : 200f,
        };
        return go;
    }

    private static GameObject Helmet(string name, Transform parent)
    {
        var go = Item(name, parent, ItemDrop.ItemData.ItemType.Helmet, 1, 1f);
        Child("attach", go.transform).AddComponent<MeshRenderer>().sharedMaterial = Material("Standard", Color.white);
        return go;
    }

    /// <summary>Something held in the hand, whose lit part is switched off until it's held.</summary>
    private static GameObject Held(string name, Transform parent)
    {
        var go = Item(name, parent, name == "GoblinTorch" ? ItemDrop.ItemData.ItemType.Torch : ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f);
        var attach = Child("attach", go.transform);
        attach.AddComponent<MeshRenderer>().sharedMaterial = Material("Standard", Color.white);
        var lit = Child("equiped", attach.transform);
        lit.SetActive(false);
        lit.AddComponent<Light>();
        lit.AddComponent<ParticleSystem>();
        return go;
    }

    /// <summary>A piece that bends with a body of so many bones.</summary>
    private static GameObject Skinned(string name, Transform parent, ItemDrop.ItemData.ItemType type, int boneCount)
    {
        var go = Item(name, parent, type, 1, 1f);
        var skin = Child("attach_skin", go.transform);
        var piece = Child(name.ToLowerInvariant(), skin.transform).AddComponent<SkinnedMeshRenderer>();
        piece.bones = Enumerable.Range(0, boneCount).Select(i => Child("bone" + i, skin.transform).transform).ToArray();
        piece.sharedMaterial = Material("Custom/Creature", Color.white);
        return go;
    }

    private static GameObject Effect(string name, Transform parent)
    {
        var go = Child(name, parent);
        go.AddComponent<ParticleSystem>();
        // Unity's AudioClip has no public constructor and is made with AudioClip.Create from
        // sample data; in this stub a clip is built from a name and a length in seconds.
        go.AddComponent<AudioSource>().clip = new AudioClip(name + "_sound", 1.5f);
        return go;
    }

    private static GameObject CoinSound(Transform parent)
    {
        var go = Child("sfx_coins_placed", parent);
        go.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip("coins_placed", 0.6f) };
        // Unity's AudioMixerGroup has no public constructor, since groups come from a mixer asset;
        // in this stub a group is made from its name alone.
        go.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup("SFX");
        return go;
    }

    /// <summary>The creature that dealt a killing hit, standing where it did it.</summary>
    private static Character Creature(string prefab, Vector3 at)
    {
        var go = new GameObject(prefab + "(Clone)");
        go.transform.position = at;
        var c = go.AddComponent<Character>();
        c.m_name = prefab;
        go.AddComponent<BaseAI>();
        return c;
    }
}
