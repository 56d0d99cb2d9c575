// The start: plays the loader and the game for the plug-in, prints what a player would see, then reads
// commands (equip, unequip, "N keys..." frames, quit) and prints the player's state after each line.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

// Number formats follow the invariant culture, so the weight and the F1 and F2 values print with a
// dot on any machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// The plug-in loads before StartGame, so its patches are in place when the item database and the
// network scene wake.
Host.LoadPlugin();
Host.StartGame(args.Length > 0 ? args[0] : "English");

Localization loc = Localization.instance;
GameObject copter = Host.Copter;
// Host.Copter looks the item up by the plug-in's prefab name; without it there is nothing to show,
// so the program ends.
if (copter == null) { Console.WriteLine("No Barrel Copter item was registered."); return; }
ItemDrop.ItemData.SharedData item = copter.GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine($"Item: {loc.Localize(item.m_name)}");
Console.WriteLine($"  {loc.Localize(item.m_description)}");
Console.WriteLine($"  type {item.m_itemType}, weight {item.m_weight}, stack {item.m_maxStackSize}");
// An empty icon array gives null here, which prints as icon none.
Sprite icon = item.m_icons.FirstOrDefault();
Console.WriteLine(icon != null ? $"  icon {icon.rect.width}x{icon.rect.height}" : "  icon none");
Console.WriteLine("  model: " + Parts(copter.transform));

Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.name == "Recipe_BarrelCopter");
Console.WriteLine("Recipe: " + (recipe == null ? "none"
    : string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.gameObject.name} {r.m_amount}"))));
Console.WriteLine("Network scene holds the prefab: " + (ZNetScene.instance.m_prefabs.Contains(copter) ? "yes" : "no"));
// The equip effect is cast to SE_Stats to read its modifiers; an effect of another type would
// throw here.
SE_Stats se = (SE_Stats)item.m_equipStatusEffect;
Console.WriteLine($"Equip effect {se.name}: fall damage {se.m_fallDamageModifier}, jump stamina {se.m_jumpStaminaUseModifier}, run stamina {se.m_runStaminaDrainModifier}");
GameObject wishbone = ObjectDB.instance.m_items.First(i => i.name == "Wishbone");
Console.WriteLine($"Wishbone (the source): {wishbone.GetComponent<ItemDrop>().m_itemData.m_shared.m_name}, parts: {Parts(wishbone.transform)}");

Player player = Host.SpawnPlayer(true);
string usage = "equip | unequip | N [" + string.Join("|", Host.Keys) + "]... | quit";
Console.WriteLine("Commands: " + usage);
Console.WriteLine(State(player));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A frame command is a positive count followed only by names from Host.Keys. For example, 50
    // Forward Jump runs 50 frames of 0.02 s, one second of game time, with both held. Any other
    // line prints the usage and skips the state line.
    if (line.Trim() == "equip") se.Setup(player);
    else if (line.Trim() == "unequip") se.Stop();
    else if (words.Length > 0 && int.TryParse(words[0], out int frames) && frames > 0 && words.Skip(1).All(Host.Keys.Contains))
        for (int i = 0; i < frames; i++) Host.Frame(words.Skip(1).ToArray(), player);
    else { Console.WriteLine("Takes: " + usage); continue; }
    Console.WriteLine(State(player));
}

// The meshes below an object, with their triangle counts.
static string Parts(Transform t) => string.Join(", ",
    t.gameObject.GetComponents<MeshFilter>().Select(f => $"{f.sharedMesh.name} ({f.sharedMesh.triangles.Length / 3})")
        .Concat(Enumerable.Range(0, t.childCount).Select(i => Parts(t.GetChild(i))).Where(s => s != "")));

// The copter part is added only when the player has a child named BarrelCopterVisual.
static string State(Player p)
{
    Rigidbody body = p.GetComponent<Rigidbody>();
    // The flag sits in the player's ZDO under the stable hash of its name; if it was never set, it
    // reads as off.
    bool flag = Host.Zdo(p).GetBool("BC_Copter".GetStableHashCode());
    string s = $"t={Time.time:F2}s pos={p.transform.position} vel={body.linearVelocity} stamina={p.m_stamina:F1} gravity={(body.useGravity ? "on" : "off")} flag={(flag ? "on" : "off")} ";
    Transform visual = Host.Visual(p);
    if (visual == null) return s + "no copter";
    Vector3 f = visual.Find("Rotor").localRotation * Vector3.forward;
    // Atan2 of the rotated forward gives the rotor's turn about y. Adding 360 and taking the
    // remainder keeps it in 0 to 360, so a forward of (-1, 0, 0) gives -90 and prints 270.
    float angle = (MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg + 360f) % 360f;
    AudioSource src = visual.gameObject.GetComponent<AudioSource>();
    return s + $"copter: rotor {angle:F0} deg, " + (src == null ? "no sound"
        : $"sound {(src.isPlaying ? "playing" : "stopped")}, volume {src.volume:F2}, pitch {src.pitch:F2}");
}
