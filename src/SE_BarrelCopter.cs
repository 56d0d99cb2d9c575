/*
 * Equip status effect that sets the plugin's shared SeActive flag for players and, on Stop, clears
 * it and restores gravity.
 */
using UnityEngine;

namespace BarrelCopterMod
{
    public class SE_BarrelCopter : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character is Player) { BarrelCopterPlugin.SeActive = true; }
        }

        public override void Stop()
        {
            base.Stop();
            BarrelCopterPlugin.SeActive = false;
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                // m_body is read by reflection. If either lookup fails, gravity is left unchanged.
                Rigidbody rb = BarrelCopterPlugin.fBody != null ? BarrelCopterPlugin.fBody.GetValue(p) as Rigidbody : null;
                if (rb != null) rb.useGravity = true;
            }
        }
    }
}
