/*
 * Attached to every player, this component keeps a rotor visual and looping rotor sound in step
 * with a boolean stored on the player's networked ZDO. Only the local owner writes that flag,
 * copying BarrelCopterPlugin.SeActive into it; each instance, local or remote, then builds or
 * removes the visual from the stored value. Build creates the visual, adds the player to Riders
 * and starts audio; Teardown undoes all three and also runs from OnDestroy. Animate spins the
 * rotor and bends the sound's pitch from the player's measured speed.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BarrelCopterMod
{
    /// <summary>
    /// Drives the (cosmetic) rotor visual and rotor sound from the networked flying flag.
    /// </summary>
    public class CopterSync : MonoBehaviour
    {
        /// <summary>
        /// Hashing a fixed string gives the same ZDO key on every peer, so all clients read the
        /// entry the owner writes.
        /// </summary>
        internal static readonly int FlagKey = "BC_Copter".GetStableHashCode();
        // Character.m_nview is private - grab it once by reflection.
        private static readonly FieldInfo fNView = AccessTools.Field(typeof(Character), "m_nview");

        private Player player;
        private GameObject visual;
        private Transform rotor;
        private AudioSource src;
        /// <summary>
        /// born feeds the 3 second spawn delay; spin is the rotor angle in degrees; spinSpeed is
        /// its rate in degrees per second.
        /// </summary>
        private float born, spin, spinSpeed;
        private Vector3 lastPos;

        private void Awake()
        {
            player = GetComponent<Player>();
            born = Time.time;
        }

        private bool IsLocal => player != null && player == Player.m_localPlayer;
        private ZNetView NView => fNView != null ? fNView.GetValue(player) as ZNetView : null;

        private void Update()
        {
            if (player == null) return;
            ZNetView nv = NView;
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            if (z == null) return;

            // fly:true is changed locally and broadcast
            if (IsLocal && nv.IsOwner() && z.GetBool(FlagKey, false) != BarrelCopterPlugin.SeActive
                && (BarrelCopterPlugin.SeActive || Time.time - born > 3f))
                z.Set(FlagKey, BarrelCopterPlugin.SeActive);

            // A change to true is written at once, but a change to false waits until 3 seconds
            // after Awake, so a true flag already on the ZDO survives spawn.
            bool on = z.GetBool(FlagKey, false);
            if (on && visual == null) Build();
            else if (!on && visual != null) Teardown();
            if (visual != null) Animate();
        }

        private void Build()
        {
            visual = BarrelCopterPlugin.CreateVisual(player.transform, false);
            // Riders gains this player once per built visual; Teardown, also run from OnDestroy,
            // removes it again.
            if (visual != null) BarrelCopterPlugin.Riders.Add(player);
            // With no child named Rotor this stays null and Animate only updates the sound.
            rotor = visual != null ? visual.transform.Find("Rotor") : null;
            lastPos = player.transform.position;
            spinSpeed = 0f;
            // Volume is checked only here, so a volume of 0 at build time means no sound until the
            // visual is rebuilt.
            if (visual != null && BarrelCopterPlugin.cfgVolume.Value > 0f)
            {
                src = visual.AddComponent<AudioSource>();
                src.clip = BarrelCopterPlugin.RotorClip;
                src.loop = true; src.playOnAwake = false;
                src.spatialBlend = IsLocal ? 0.2f : 1f; // 3D for players standing near, softer for the rider
                src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 5f; src.maxDistance = 55f;
                src.volume = BarrelCopterPlugin.cfgVolume.Value;
                src.Play();
            }
        }

        private void Teardown()
        {
            BarrelCopterPlugin.Riders.Remove(player);
            if (src != null) { src.Stop(); Destroy(src); }
            src = null;
            if (visual != null) Destroy(visual);
            visual = null; rotor = null;
        }

        private void Animate()
        {
            Vector3 p = player.transform.position;
            // Speed is the distance moved since last frame over the frame time; a zero deltaTime
            // yields 0 rather than dividing by zero.
            float speed = Time.deltaTime > 0f ? (p - lastPos).magnitude / Time.deltaTime : 0f;
            lastPos = p;
            // At 10 m/s the target is 360 + 400 = 760; speeds above 25 m/s cap it at 1360.
            float target = 360f + Mathf.Clamp(speed, 0f, 25f) * 40f; // deg/s: idle ~360, faster when moving
            // Ramps at 600 deg/s per second, so reaching idle from a fresh build takes 0.6
            // seconds.
            spinSpeed = Mathf.MoveTowards(spinSpeed, target, 600f * Time.deltaTime);
            if (rotor != null)
            {
                spin = (spin + spinSpeed * Time.deltaTime) % 360f;
                rotor.localRotation = Quaternion.Euler(0f, spin, 0f);
            }
            if (src != null)
            {
                src.volume = BarrelCopterPlugin.cfgVolume.Value;
                // Maps 0 to 1400 deg/s onto pitch 0.8 to 1.25; at 760 the pitch is about 1.04.
                src.pitch = Mathf.Lerp(0.8f, 1.25f, Mathf.Clamp01(spinSpeed / 1400f));
            }
        }

        private void OnDestroy() { Teardown(); }
    }
}
