/*
 * Harmony patches that add the mod's items on each ObjectDB and ZNetScene load path, attach
 * CopterSync to every player, and take over the local player's flight while SeActive is set.
 * IsDebugFlying is forced true for that player, and the UpdateDebugFly prefix, under the same
 * condition, computes a velocity from movement input, the jump and crouch keys and config values.
 * It writes that velocity to the private m_currentVel field and the Rigidbody through reflection,
 * then skips the original method.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BarrelCopterMod
{
    internal static class Patches
    {
        // ---- item/recipe injection ----
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        static void ObjectDBAwake(ObjectDB __instance) => BarrelCopterPlugin.EnsureItems(__instance);
        /// <summary>
        /// A database filled by copying also gets the items.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        static void ObjectDBCopy(ObjectDB __instance) => BarrelCopterPlugin.EnsureItems(__instance);
        /// <summary>
        /// Items are ensured here as well before the prefabs are registered with the scene.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        static void ZNetSceneAwake(ZNetScene __instance) { BarrelCopterPlugin.EnsureItems(ObjectDB.instance); BarrelCopterPlugin.RegisterInScene(__instance); }

        // ---- per-player sync component ----
        [HarmonyPatch(typeof(Player), "Awake"), HarmonyPostfix]
        static void PlayerAwake(Player __instance)
        {
            // The check keeps one CopterSync per player object.
            if (__instance.gameObject.GetComponent<CopterSync>() == null) __instance.gameObject.AddComponent<CopterSync>();
        }

        // ---- free flight + "high flying" watchdog suppression while flagged ----
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "IsDebugFlying")]
        static void IsDebugFlying(Player __instance, ref bool __result)
        {
            // Only the local player is affected; remote players keep the original result.
            if (BarrelCopterPlugin.SeActive && __instance == Player.m_localPlayer) __result = true;
        }

        private static readonly FieldInfo fBody       = BarrelCopterPlugin.fBody; // re-use the single Rigidbody lookup
        /// <summary>
        /// Any of these lookups may be null; the prefix tests each before use and either falls back
        /// to the original method or skips that step.
        /// </summary>
        private static readonly FieldInfo fMoveDir    = AccessTools.Field(typeof(Character), "m_moveDir");
        private static readonly FieldInfo fRun        = AccessTools.Field(typeof(Character), "m_run");
        private static readonly FieldInfo fVel        = AccessTools.Field(typeof(Character), "m_currentVel");
        private static readonly FieldInfo fMaxAir     = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        private static readonly FieldInfo fLookYaw    = AccessTools.Field(typeof(Character), "m_lookYaw");
        private static readonly FieldInfo fLastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
        private static readonly MethodInfo mEye       = AccessTools.Method(typeof(Character), "UpdateEyeRotation");
        private static readonly MethodInfo mTakeInput = AccessTools.Method(typeof(Player), "TakeInput");

        // Like Valheim's debug fly (UpdateFly without force-down gravity), but cancels the "too high" zeroing for us.
        [HarmonyPatch(typeof(Character), "UpdateDebugFly"), HarmonyPrefix]
        static bool UpdateDebugFly(Character __instance, float dt)
        {
            Player player = __instance as Player;
            // Returning true runs the original method for anyone other than the flagged local
            // player.
            if (player == null || player != Player.m_localPlayer || !BarrelCopterPlugin.SeActive) return true;
            Rigidbody body = fBody != null ? fBody.GetValue(player) as Rigidbody : null;
            if (body == null || fMoveDir == null || fVel == null) return true;

            bool takeInput = true;
            // If the TakeInput lookup is missing input is assumed allowed; when it returns false
            // the vertical keys are ignored.
            if (mTakeInput != null) takeInput = (bool)mTakeInput.Invoke(player, null);

            // Holding run switches to the boost speed.
            float speed = fRun != null && (bool)fRun.GetValue(player) ? BarrelCopterPlugin.cfgBoostSpeed.Value : BarrelCopterPlugin.cfgFlySpeed.Value;
            Vector3 moveDir = (Vector3)fMoveDir.GetValue(player);
            // Only the horizontal part of the move direction is used; vertical speed comes from
            // the keys below.
            Vector3 force = new Vector3(moveDir.x, 0f, moveDir.z) * speed;

            float vert = BarrelCopterPlugin.cfgVertSpeed.Value;
            bool up = false, down = false;
            if (takeInput)
            {
                up   = ZInput.GetButton("Jump");
                down = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetButton("Crouch");
            }

            // Optional stamina drain while mashing (lets the tool act as a stamina balancer)
            float staminaPerSecond = BarrelCopterPlugin.cfgStamina.Value;
            // Horizontal movement or climbing drains stamina; descending alone does not.
            bool draining = force.sqrMagnitude > 0.01f || up;
            if (staminaPerSecond > 0f && draining)
            {
                // Cost is rate times dt, e.g. 10 per second at dt 0.02 takes 0.2; when that can't
                // be paid, horizontal force is zeroed and the player is made to descend.
                if (player.HaveStamina(staminaPerSecond * dt)) player.UseStamina(staminaPerSecond * dt);
                else { up = false; force = Vector3.zero; down = true; }
            }

            // Ceiling: can't go above cfgMaxHeight above the ground
            float maxH = BarrelCopterPlugin.cfgMaxHeight.Value;
            // The ceiling only blocks climbing; ground height is 0 when ZoneSystem is absent.
            if (maxH > 0f && up)
            {
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(player.transform.position) : 0f;
                if (player.transform.position.y - ground >= maxH) up = false;
            }

            // Jump wins when both keys are held.
            if (up) force.y = vert; else if (down) force.y = -vert;

            Vector3 vel = (Vector3)fVel.GetValue(player);
            // Moves 12% of the way toward the target each frame, e.g. from 0 toward 10 gives 1.2
            // on the first frame.
            vel = Vector3.Lerp(vel, force, 0.12f);
            fVel.SetValue(player, vel);
            body.linearVelocity = vel;
            body.useGravity = false;

            if (fLastGround != null) fLastGround.SetValue(player, 0f);
            // Reset the high-altitude watchdog so Valheim's own "flying too high" zeroing never fires
            if (fMaxAir != null) fMaxAir.SetValue(player, player.transform.position.y);
            // Turns toward the look yaw at up to 100 degrees per second.
            if (fLookYaw != null) body.rotation = Quaternion.RotateTowards(player.transform.rotation, (Quaternion)fLookYaw.GetValue(player), 100f * dt);
            body.angularVelocity = Vector3.zero;
            if (mEye != null) mEye.Invoke(player, null);
            // Returning false skips the original fly update.
            return false;
        }
    }
}
