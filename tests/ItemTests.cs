/*
 * Tests loading and registering the item. The checks cover the config file written on load, the
 * Harmony patch owners, the copter prefab cloned from Wishbone into ObjectDB and ZNetScene,
 * localized text, and the recipe built from the Resources setting. The helpers read private prefab
 * dictionaries by reflection, count items with the copter's name to catch duplicates, and render
 * the copter recipe as "Item:amount" pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BarrelCopterMod;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ItemTests
{
    /// <summary>
    /// The cast fails if the field is not a Dictionary&lt;int, GameObject&gt;.
    /// </summary>
    static Dictionary<int, GameObject> Private(object o, string field) => (Dictionary<int, GameObject>)AccessTools.Field(o.GetType(), field).GetValue(o);
    static int Count(ObjectDB db) => db.m_items.Count(i => i.name == BarrelCopterPlugin.Prefab);
    /// <summary>
    /// Joins every Recipe_BarrelCopter resource in order, e.g. "Wood:20,Resin:10,Flax:5". Gives an
    /// empty string when no such recipe exists.
    /// </summary>
    static string Recipe(ObjectDB db) => string.Join(",", db.m_recipes.Where(r => r.name == "Recipe_BarrelCopter")
        .SelectMany(r => r.m_resources).Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));

    [Fact]
    public void J1_LoadWritesTheConfigReadsTheFileAndPatches()
    {
        // Reading World.Plugin forces the one-time load, which writes the config file.
        _ = World.Plugin;
        string[] lines = File.ReadAllLines(Path.Combine(World.ConfigDir, BarrelCopterPlugin.Guid + ".cfg"));
        string[] values = { "FlySpeed = 20", "BoostSpeed = 26", "VerticalSpeed = 9", "StaminaPerSecond = 0", "MaxHeightAboveGround = 0",
            "FallDamageReductionPercent = 100", "Volume = 0.35", "Resources = Wood:20,Resin:10,Flax:5", "Scale = 1", "OffsetY = 0", "RotorHeight = 2.35" };
        // Only "key = value" lines are compared, in file order. FlySpeed keeps the 20 set
        // beforehand, and the rest are the written defaults.
        Assert.Equal(values, lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray());
        // Binding an existing key returns its entry, so the default of 12 is ignored and the
        // file's 20 is read.
        Assert.Equal(20f, World.Plugin.Config.Bind("Flight", "FlySpeed", 12f, "").Value);

        var targets = new[] { AccessTools.Method(typeof(ObjectDB), "Awake"), AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"),
            AccessTools.Method(typeof(ZNetScene), "Awake"), AccessTools.Method(typeof(Player), "Awake"),
            AccessTools.Method(typeof(Player), "IsDebugFlying"), AccessTools.Method(typeof(Character), "UpdateDebugFly") };
        // Each of the six methods must list the plug-in's Guid among its patch owners.
        foreach (var target in targets) Assert.Contains(BarrelCopterPlugin.Guid, Harmony.GetPatchInfo(target).Owners);
    }

    [Fact]
    public void J2_TheItemIsClonedFromWishboneAndRegisteredOnce()
    {
        World.Start();
        ObjectDB db = ObjectDB.instance;
        GameObject copter = Host.Copter, wishbone = World.Source;
        var s = copter.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal((ItemDrop.ItemData.ItemType.Utility, 4f, 1, 64f), (s.m_itemType, s.m_weight, s.m_maxStackSize, s.m_icons[0].rect.width));
        Assert.Null(s.m_setStatusEffect);
        // The dropped item must spawn the copter prefab itself.
        Assert.Same(copter, copter.GetComponent<ItemDrop>().m_itemData.m_dropPrefab);
        // The root has exactly one child and no renderers, so everything visible sits under
        // BarrelCopterVisual.
        Assert.Equal(new[] { "BarrelCopterVisual" }, Enumerable.Range(0, copter.transform.childCount).Select(i => copter.transform.GetChild(i).gameObject.name));
        Assert.Empty(copter.GetComponents<Renderer>());
        Transform visual = copter.transform.GetChild(0);
        Assert.Equal(new[] { "BarrelWood", "BarrelIron", "CopterFrame", "CopterRotor" },
            Enumerable.Range(0, visual.childCount).Select(i => visual.GetChild(i).gameObject.GetComponent<MeshFilter>().sharedMesh.name));
        // The copter is looked up under the stable hash of its prefab name.
        Assert.Same(copter, Private(db, "m_itemByHash")[BarrelCopterPlugin.Prefab.GetStableHashCode()]);
        Assert.Contains(s.m_equipStatusEffect, db.m_StatusEffects);

        // the source keeps its own data, model and renderers
        var ws = wishbone.GetComponent<ItemDrop>().m_itemData.m_shared;
        // The Wishbone has no icons while the copter has a 64-wide one, so the icon was set on the
        // copy only.
        Assert.Equal(("$item_wishbone", 0.1f, 0), (ws.m_name, ws.m_weight, ws.m_icons.Length));
        Assert.Equal("model", wishbone.transform.GetChild(0).gameObject.name);
        Assert.Single(wishbone.GetComponents<MeshRenderer>());

        db.gameObject.SendMessage("Awake");
        // A second Awake must not add the item, status effect or recipe again.
        Assert.Equal((1, 1, 1), (Count(db), db.m_StatusEffects.Count, db.m_recipes.Count));

        // Copying from another database must still leave one copter.
        db.CopyOtherDB(Host.NewObjectDB(false));
        Assert.Equal(1, Count(db));

        ObjectDB empty = new GameObject("empty").AddComponent<ObjectDB>();
        Assert.Empty(empty.m_items);
        Assert.Empty(empty.m_recipes);
    }

    [Fact]
    public void J3_TheTextFollowsTheSelectedLanguage()
    {
        World.Start();
        Assert.Equal("Barrel Copter", Localization.instance.Localize("$item_barrelcopter"));
        World.Start("Russian");
        Assert.Equal("Бочка-вертолёт", Localization.instance.Localize("$item_barrelcopter"));
        Assert.StartsWith("Наденьте", Localization.instance.Localize("$item_barrelcopter_description"));
    }

    [Fact]
    public void J4_TheRecipeComesFromTheConfigAndSkipsBadEntries()
    {
        World.Start();
        Assert.Equal("Wood:20,Resin:10,Flax:5", Recipe(ObjectDB.instance));

        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        // Walking the list: Wood:20 is kept, Resin:x has no number, Bogus is unknown and logged,
        // Flax:0 has no amount, Stone has no colon, and Resin:10 is kept.
        try { World.With("Recipe", "Resources", "Wood:20,Resin:x,Bogus:2,Flax:0,Stone,Resin:10", () => Host.NewObjectDB(true)); }
        finally { Console.SetOut(console); }
        Assert.Equal("Wood:20,Resin:10", Recipe(ObjectDB.instance));
        Assert.Contains("unknown recipe item Bogus", output.ToString());

        // When no entry survives, no recipe is registered at all.
        World.With("Recipe", "Resources", "Bogus:2,Flax:0", () => Host.NewObjectDB(true));
        Assert.Empty(ObjectDB.instance.m_recipes);
    }

    [Fact]
    public void J5_TheNetworkSceneHoldsThePrefabOnce()
    {
        World.Start();
        ZNetScene scene = ZNetScene.instance;
        // Running the scene's Awake again must not add a second copy of the prefab.
        scene.gameObject.SendMessage("Awake");
        Assert.Single(scene.m_prefabs, Host.Copter);
        Assert.Same(Host.Copter, Private(scene, "m_namedPrefabs")[BarrelCopterPlugin.Prefab.GetStableHashCode()]);
    }
}
