// Stand-in for the game's own classes that the plug-in uses, in the global namespace as the game has them:
// the item database, items, recipes, status effects, the network scene and objects, characters and the
// player, localization, input and the ground. Only what the plug-in calls or reads by name, plainly done.
// Members marked "host" are there for the example and the tests, which play the game's part.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number for the same text on every machine and run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public enum ItemType { None, Material, Utility }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
        }
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    protected Character m_character;

    public virtual void Setup(Character character) { m_character = character; }
    public virtual void Stop() { }
}

public class SE_Stats : StatusEffect
{
    public float m_fallDamageModifier;
    public float m_jumpStaminaUseModifier;
    public float m_runStaminaDrainModifier;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class ZDO
{
    public const long LocalSession = 1; // host: this machine's session; another owner makes a remote player
    public long m_owner = LocalSession;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool v) ? v : defaultValue;
    public void Set(int hash, bool value) { m_bools[hash] = value; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.LocalSession;
}

public class Character : MonoBehaviour
{
#pragma warning disable CS0169, CS0414 // the plug-in reads and writes these by name
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Vector3 m_moveDir;
    private bool m_run;
    private Vector3 m_currentVel;
    private float m_maxAirAltitude;
    private Quaternion m_lookYaw = Quaternion.identity;
    private float m_lastGroundTouch;
#pragma warning restore CS0169, CS0414

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    // host: the controls that the player's input gives this frame
    public void SetControls(Vector3 moveDir, bool run) { m_moveDir = moveDir; m_run = run; }

    public virtual bool IsDebugFlying() => false;

    // The game's own free flight for its developers, which the host never turns on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDebugFly(float dt) { }

    private void UpdateEyeRotation() { } // the camera's concern

    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (IsDebugFlying()) UpdateDebugFly(dt);
        else if (m_body.useGravity) m_body.linearVelocity += new Vector3(0f, -9.81f * dt, 0f);
        // The body's velocity moves the transform, and the ground holds it.
        Vector3 p = transform.position + m_body.linearVelocity * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : float.MinValue;
        if (p.y <= ground) { p.y = ground; m_body.linearVelocity = Vector3.zero; }
        transform.position = p;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    public bool m_inputBlocked; // host: true while a menu holds the input

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDebugFlying() => false; // the game's debug mode, never on here

    private bool TakeInput() => !m_inputBlocked;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) { m_stamina = Math.Max(0f, m_stamina - v); }
}

public class Localization
{
    public static Localization instance;
    private readonly string m_language;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public Localization(string language) { m_language = language; } // host: the language the player picked
    public string GetSelectedLanguage() => m_language;
    private void AddWord(string key, string value) { m_words[key] = value; }

    // host: "$key" becomes its word; other text stays as it is.
    public string Localize(string text) =>
        text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
}

public static class ZInput
{
    // host: what the player holds this frame
    public static readonly HashSet<string> HeldButtons = new HashSet<string>();
    public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

    public static bool GetButton(string name) => HeldButtons.Contains(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => HeldKeys.Contains(key);
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_groundHeight; // host: the height of the flat ground

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}
