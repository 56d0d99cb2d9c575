/*
 * Tests the copter's equip effect by driving a simulated game frame by frame. Each test gets a
 * fresh game and local player from World.Start and equips the shared Host.Effect with Setup.
 * World.Run then advances frames while holding named inputs. The asserts check debug flight,
 * gravity, Rigidbody velocity, position, stamina, rotation, and the bool the owner writes to its
 * ZDO. World.With changes one config entry only for the length of its block.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class FlightTests
{
    /// <summary>
    /// Height that a standing player's y is compared against, both exactly and as the floor for
    /// hover and ceiling checks.
    /// </summary>
    const float Ground = Host.GroundHeight;
    /// <summary>
    /// Key of the ZDO bool that marks a flying copter, read with GetBool and written directly for
    /// the remote player.
    /// </summary>
    static readonly int Flag = "BC_Copter".GetStableHashCode();

    [Fact]
    public void J6_EquipTurnsFlightOnAndUnequipGivesGravityBack()
    {
        Player player = World.Start();
        var se = (SE_Stats)Host.Effect;
        Assert.Equal((-1f, -1f, -1f), (se.m_fallDamageModifier, se.m_jumpStaminaUseModifier, se.m_runStaminaDrainModifier));

        // Equipping a non-player Character must not start flight for the local player.
        se.Setup(new GameObject("boar").AddComponent<Character>());
        Assert.False(player.IsDebugFlying());

        se.Setup(player);
        World.Run(1, player);
        Assert.True(player.IsDebugFlying());
        Assert.False(player.GetComponent<Rigidbody>().useGravity);
        // Stop has to undo both effects: debug flight ends and gravity comes back.
        se.Stop();
        Assert.False(player.IsDebugFlying());
        Assert.True(player.GetComponent<Rigidbody>().useGravity);
    }

    [Fact]
    public void J7_FlightClimbsBoostsDescendsAndHovers()
    {
        Player player = World.Start();
        Host.Effect.Setup(player);
        World.Run(1, player, "Jump");
        Assert.Equal(9f * 0.12f, World.Velocity(player).y, 0.01f); // eased 12% of the way a frame
        // After 50 frames the remaining gap is 9 × 0.88^50, about 0.015, well inside the 0.1
        // tolerance.
        World.Run(49, player, "Jump");
        Assert.Equal(9f, World.Velocity(player).y, 0.1f);
        // Forward with Run moves at BoostSpeed, 26. The 100 frames give the easing time to settle.
        World.Run(100, player, "Forward", "Run");
        Assert.Equal(26f, World.Velocity(player).z, 0.1f);
        World.Run(100, player, "Forward");
        Assert.Equal(20f, World.Velocity(player).z, 0.1f); // FlySpeed as edited in the file
        // Vertical speed is near 0 after the level runs, so 30 frames of Ctrl reach -9 × (1 −
        // 0.88^30), about -8.80.
        World.Run(30, player, "Ctrl");
        Assert.InRange(World.Velocity(player).y, -9f, -8.5f);
        // With no input, velocity eases to near zero. The next 10 frames must then leave y
        // unchanged, because nothing pulls the player down.
        World.Run(100, player);
        float y = player.transform.position.y;
        World.Run(10, player);
        Assert.Equal(y, player.transform.position.y, 0.01f);
        Assert.True(y > Ground + 1f);
    }

    [Fact]
    public void J7_TheCeilingStaminaBlockedInputAndTurningLimitFlight()
    {
        Player player = World.Start();
        Host.Effect.Setup(player);
        // The range allows up to 2 units past the 5-unit cap.
        World.With("Flight", "MaxHeightAboveGround", 5f, () => World.Run(200, player, "Jump"));
        Assert.InRange(player.transform.position.y - Ground, 5f, 7f);

        World.With("Flight", "StaminaPerSecond", 50f, () =>
        {
            World.Run(20, player, "Jump", "Forward");
            World.Run(10, player);
            // Spending 50 per second at 1 a frame implies a 0.02 s frame. The 20 moving frames
            // cost 20, which is what takes stamina to 80.
            Assert.Equal(80f, player.m_stamina, 0.01f); // 1 a frame while moving or climbing, none while hovering
            // 0.5 is below one frame's cost, so climbing and forward motion should stop and the
            // player should fall.
            player.m_stamina = 0.5f;
            World.Run(30, player, "Jump", "Forward");
        });
        Assert.True(World.Velocity(player).y < -8f && World.Velocity(player).z < 1f);

        player = World.Start();
        Host.Effect.Setup(player);
        // Blocked input ignores Jump, so the player stays exactly on the ground.
        player.m_inputBlocked = true;
        World.Run(50, player, "Jump");
        Assert.Equal(Ground, player.transform.position.y);

        // The private look yaw is set 90° away. After 10 frames the body has turned only 20°,
        // which is 2° a frame.
        AccessTools.Field(typeof(Character), "m_lookYaw").SetValue(player, Quaternion.Euler(0f, 90f, 0f));
        World.Run(10, player);
        Assert.Equal(20f, Quaternion.Angle(Quaternion.identity, player.transform.rotation), 0.1f);
    }

    [Fact]
    public void J7_OtherPlayersAreNotFlown()
    {
        Player player = World.Start();
        Player other = Host.SpawnPlayer(false);
        other.transform.position = new Vector3(5f, Ground + 5f, 0f);
        Host.Effect.Setup(player);
        // Both players are updated each frame, yet the other one ends on the ground rather than
        // held at its starting height.
        for (int i = 0; i < 50; i++) Host.Frame(new[] { "Jump" }, player, other);
        Assert.False(other.IsDebugFlying());
        Assert.Equal(Ground, other.transform.position.y);
        Assert.True(player.transform.position.y > Ground + 3f);
    }

    [Fact]
    public void J8_TheOwnerFlagsTheCopterAndTheRotorSpinsAndSounds()
    {
        Player player = World.Start();
        Host.Effect.Setup(player);
        World.Run(10, player);
        Assert.True(Host.Zdo(player).GetBool(Flag));
        Assert.NotNull(Host.Visual(player).Find("Rotor"));
        Host.Effect.Stop();
        World.Run(10, player);
        // Counting from the first Setup, the 10 + 10 + 100 + 100 + 1 frames before the check at
        // the end add up to 4.42 s at 0.02 s a frame.
        Assert.True(Host.Zdo(player).GetBool(Flag)); // not off within 3 s of waking

        Host.Effect.Setup(player);
        AudioSource sound = Host.Visual(player).gameObject.GetComponent<AudioSource>();
        Assert.True(sound.isPlaying);
        World.Run(100, player);
        // Idle pitch is sampled after hovering. Boosting must raise it by more than 0.2.
        float idle = sound.pitch;
        World.Run(100, player, "Forward", "Run");
        Assert.True(sound.pitch > idle + 0.2f);
        Host.Effect.Stop();
        World.Run(1, player);
        Assert.False(Host.Zdo(player).GetBool(Flag));
        Assert.Null(Host.Visual(player));

        // With the volume at 0, the visual is created without an AudioSource.
        World.With("Sound", "Volume", 0f, () => { Host.Effect.Setup(player); World.Run(1, player); });
        Assert.Null(Host.Visual(player).gameObject.GetComponent<AudioSource>());
        Host.Effect.Stop();
    }

    [Fact]
    public void J8_ARemotePlayerMirrorsItsOwnFlag()
    {
        World.Start();
        Player remote = Host.SpawnPlayer(false);
        // Owner 2 makes the ZDO belong to another peer. Update is sent by hand so the player
        // mirrors the flag it reads.
        Host.Zdo(remote).m_owner = 2;
        Host.Zdo(remote).Set(Flag, true);
        remote.gameObject.SendMessage("Update");
        Assert.NotNull(Host.Visual(remote).Find("Rotor"));
        Host.Zdo(remote).Set(Flag, false);
        remote.gameObject.SendMessage("Update");
        Assert.Null(Host.Visual(remote));
    }
}
