using System;
using System.IO;
using BarrelCopterMod;
using BepInEx;
using UnityEngine;
using Xunit;

// The plug-in's settings and patches are process-wide, as in the game: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "barrelcopter-tests-" + Guid.NewGuid().ToString("N"));

    // Loaded once for the run (a second Awake would patch twice), with FlySpeed edited to 20 in the file.
    public static readonly BarrelCopterPlugin Plugin = Load();

    private static BarrelCopterPlugin Load()
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, BarrelCopterPlugin.Guid + ".cfg"), "[Flight]\nFlySpeed = 20\n");
        Paths.ConfigPath = ConfigDir;
        return Host.LoadPlugin();
    }

    // The Wishbone of the first game: the copter is cloned from it once for the run.
    public static GameObject Source;

    // A new game with the copter taken off, and a local player standing on the ground.
    public static Player Start(string language = "English")
    {
        _ = Plugin;
        Host.StartGame(language);
        Source ??= ObjectDB.instance.m_items.Find(i => i.name == "Wishbone");
        Host.Effect.Stop();
        return Host.SpawnPlayer(true);
    }

    // Runs the action with a setting changed; binding the same key returns the plug-in's own entry.
    public static void With<T>(string section, string key, T value, Action action)
    {
        var entry = Plugin.Config.Bind(section, key, value, "");
        T old = entry.Value;
        entry.Value = value;
        try { action(); } finally { entry.Value = old; }
    }

    public static void Run(int frames, Player player, params string[] held)
    {
        for (int i = 0; i < frames; i++) Host.Frame(held, player);
    }

    public static Vector3 Velocity(Player p) => p.GetComponent<Rigidbody>().linearVelocity;
}
