// Plays the host's part for the plug-in, as the loader and the game would: loads the plug-in, starts the
// game's databases, the network scene, the ground and the local player, and runs frames with the player's input.
using System.Collections.Generic;
using System.Linq;
using BarrelCopterMod;
using UnityEngine;

public static class Host
{
    public const float Dt = 0.02f, GroundHeight = 30f;

    // As the loader: a GameObject gets the plug-in, whose Awake reads the config and applies the patches.
    public static BarrelCopterPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<BarrelCopterPlugin>();

    // As the game at start-up: the language, the item database, the network scene and the ground.
    public static void StartGame(string language)
    {
        Localization.instance = new Localization(language);
        NewObjectDB(true);
        NewScene();
        ZoneSystem.instance = new ZoneSystem { m_groundHeight = GroundHeight };
    }

    // The database is filled while its object is inactive, so its Awake (and the plug-in's patch) comes after.
    public static ObjectDB NewObjectDB(bool awake)
    {
        GameObject go = new GameObject("_GameMain");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        GameObject wishbone = Item("Wishbone", ItemDrop.ItemData.ItemType.Utility);
        GameObject model = new GameObject("model");
        model.transform.SetParent(wishbone.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "wishbone_model" };
        model.AddComponent<MeshRenderer>();
        wishbone.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "wishbone_glow" };
        wishbone.AddComponent<MeshRenderer>();
        db.m_items.Add(wishbone);
        foreach (string name in new[] { "Wood", "Resin", "Flax" }) db.m_items.Add(Item(name, ItemDrop.ItemData.ItemType.Material));
        if (awake) go.SetActive(true);
        return db;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject go = new GameObject(name);
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_maxStackSize = type == ItemDrop.ItemData.ItemType.Material ? 50 : 1;
        s.m_weight = type == ItemDrop.ItemData.ItemType.Material ? 2f : 0.1f;
        return go;
    }

    public static ZNetScene NewScene() => new GameObject("_ZNetScene").AddComponent<ZNetScene>();

    public static GameObject Copter => ObjectDB.instance.m_items.FirstOrDefault(i => i.name == BarrelCopterPlugin.Prefab);
    public static StatusEffect Effect => Copter.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect;

    // A player on the ground; the local one is the one this machine controls.
    public static Player SpawnPlayer(bool local)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = new Vector3(0f, GroundHeight, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        Player player = go.AddComponent<Player>();
        if (local) Player.m_localPlayer = player;
        return player;
    }

    public static readonly string[] Keys = { "Forward", "Back", "Left", "Right", "Run", "Jump", "Crouch", "Ctrl" };

    // One frame with those keys held: the player gets its controls and ZInput its buttons, time moves on,
    // and the players get FixedUpdate and Update.
    public static void Frame(ICollection<string> held, Player player, params Player[] others)
    {
        Vector3 move = Vector3.zero;
        if (held.Contains("Forward")) move += Vector3.forward;
        if (held.Contains("Back")) move -= Vector3.forward;
        if (held.Contains("Right")) move += Vector3.right;
        if (held.Contains("Left")) move -= Vector3.right;
        player.SetControls(move.normalized, held.Contains("Run"));
        ZInput.HeldButtons.Clear();
        ZInput.HeldButtons.UnionWith(held.Where(k => k == "Jump" || k == "Crouch"));
        ZInput.HeldKeys.Clear();
        if (held.Contains("Ctrl")) ZInput.HeldKeys.Add(KeyCode.LeftControl);
        Time.deltaTime = Dt;
        Time.time += Dt;
        foreach (Player p in others.Prepend(player)) p.gameObject.SendMessage("FixedUpdate");
        foreach (Player p in others.Prepend(player)) p.gameObject.SendMessage("Update");
    }

    public static ZDO Zdo(Player player) => player.GetComponent<ZNetView>().GetZDO();
    public static Transform Visual(Player player) => player.transform.Find("BarrelCopterVisual");
}
