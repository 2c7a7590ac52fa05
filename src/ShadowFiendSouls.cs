/*
 * Tracks souls per player master and turns them into a damage figure and an armour-shredding aura.
 * RegisterKill counts kills on a ShadowFiendMasterController that State creates on demand. Every
 * KillsPerSoul kills it adds a soul, up to MaxSouls, mirrors the count into the soul buff, and
 * rebuilds the attacker's stats. TickAura sizes the armour reduction from the soul count and
 * stamps a ShadowFiendArmorShred with a short expiry on each nearby enemy. ExpireAuraShreds, on
 * the server, zeroes and destroys the shreds whose expiry has passed, so the reduction lasts only
 * while TickAura keeps refreshing it.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod
{
    /// <summary>
    /// Plain per-master counters with no logic of their own. killProgress counts kills toward the
    /// next soul and resets to 0 when a soul is granted or the cap is reached.
    /// </summary>
    public sealed class ShadowFiendMasterController : MonoBehaviour
    {
        public int killCount;
        public int souls;
        public int killProgress;
        public float soulDamageBonus;
    }

    internal static class ShadowFiendSouls
    {
        // How long an armour shred lingers after its carrier leaves the aura
        internal const float AuraRefreshDuration = 0.6f;

        // ---------------------------------------------------- soul storage ---

        internal static ShadowFiendMasterController State(RoR2.CharacterBody body)
        {
            if (!body || !body.master)
            {
                return null;
            }
            return State(body.master);
        }

        internal static ShadowFiendMasterController State(RoR2.CharacterMaster master)
        {
            if (!master)
            {
                return null;
            }
            var controller = master.GetComponent<ShadowFiendMasterController>();
            if (!controller)
            {
                // Because creation is lazy, any query that goes through State, including Count and
                // DamageBonus, attaches a controller to a master that lacked one.
                controller = master.gameObject.AddComponent<ShadowFiendMasterController>();
            }
            return controller;
        }

        internal static int Count(RoR2.CharacterBody body)
        {
            var controller = State(body);
            return controller ? controller.souls : 0;
        }

        internal static float DamageBonus(RoR2.CharacterBody body)
        {
            var cfg = ShadowFiendPlugin.Cfg;
            int souls = Count(body);
            // The bonus is linear in souls: for example, 4 souls at a DamagePerSoul of 0.1 gives
            // 0.4. A count of zero or below gives 0.
            return souls <= 0 ? 0f : souls * cfg.DamagePerSoul.Value;
        }

        // How much armour Presence of the Dark Lord currently strips from its carrier
        internal static float AuraArmorReduction(RoR2.CharacterBody owner)
        {
            var cfg = ShadowFiendPlugin.Cfg;
            int souls = Count(owner);
            // Every two souls add one step. With 5 souls Floor(2.5) is 2, so the result is
            // AuraArmorBase plus twice AuraArmorPerTwoSouls.
            return cfg.AuraArmorBase.Value + Mathf.Floor(souls / 2f) * cfg.AuraArmorPerTwoSouls.Value;
        }

        // Registers an enemy kill on the player's master: every N kills grants one soul.
        // Returns true when the soul count changed.
        internal static bool RegisterKill(RoR2.CharacterBody attacker, RoR2.CharacterMaster master)
        {
            var controller = State(master);
            if (!controller)
            {
                return false;
            }
            var cfg = ShadowFiendPlugin.Cfg;
            // killCount grows on every kill, even at the cap, while killProgress only tracks
            // progress toward the next soul.
            controller.killCount++;

            if (controller.souls >= cfg.MaxSouls.Value)
            {
                controller.killProgress = 0;
                return false;
            }

            // The clamp makes a config value of zero or below grant a soul on every kill. With 3
            // kills per soul, progress runs 1 and 2, then reaching 3 grants the soul and resets
            // progress to 0.
            int killsPerSoul = Mathf.Max(1, cfg.KillsPerSoul.Value);
            controller.killProgress++;
            if (controller.killProgress < killsPerSoul)
            {
                return false;
            }

            controller.killProgress = 0;
            controller.souls = Mathf.Min(controller.souls + 1, cfg.MaxSouls.Value);
            // This keeps a stored figure equal to what DamageBonus computes for the new count.
            controller.soulDamageBonus = controller.souls * cfg.DamagePerSoul.Value;

            if (attacker)
            {
                SyncSoulDisplay(attacker, controller.souls);
                attacker.RecalculateStats();
            }
            return true;
        }

        // Keeps the soul count mirrored on the body as the soul buff's stack count, so the HUD
        // shows it. Runs on the server and on the body's owning client.
        internal static void SyncSoulDisplay(RoR2.CharacterBody body, int souls)
        {
            if (!body || !ShadowFiendBuffs.SoulBuff)
            {
                return;
            }
            // A client without authority over the body skips the update, leaving buff changes to
            // the server or the owner.
            if (!NetworkServer.active && !body.hasAuthority)
            {
                return;
            }
            if (souls <= 0)
            {
                body.RemoveBuff(ShadowFiendBuffs.SoulBuff);
            }
            else
            {
                body.SetBuffCount(ShadowFiendBuffs.SoulBuff.buffIndex, souls);
            }
        }

        // -------------------------------------------------------- aura ---

        internal static void TickAura(RoR2.CharacterBody owner)
        {
            if (!owner || !owner.healthComponent.alive)
            {
                return;
            }
            float radius = ShadowFiendPlugin.Cfg.AuraRadius.Value;
            // When the radius or the reduction is zero or below, no overlap query runs, so
            // existing shreds just run out.
            if (radius <= 0f)
            {
                return;
            }
            float shred = AuraArmorReduction(owner);
            if (shred <= 0f)
            {
                return;
            }

            // Trigger colliders count as hits. A body with several hurt boxes in range is
            // processed once per box, and each pass writes the same values.
            var hits = Physics.OverlapSphere(owner.corePosition, radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                var colliderComponent = hits[i];
                var hurtBox = colliderComponent ? colliderComponent.GetComponent<HurtBox>() : null;
                var health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive || !health.body || health.body == owner)
                {
                    continue;
                }
                var hitTeam = health.body.teamComponent;
                var ownerTeam = owner.teamComponent;
                // Bodies without a team component are skipped, and so are allies of the owner.
                if (!hitTeam || !ownerTeam || hitTeam.teamIndex == ownerTeam.teamIndex)
                {
                    continue;
                }
                var shredComponent = health.body.GetComponent<ShadowFiendArmorShred>();
                if (!shredComponent)
                {
                    shredComponent = health.body.gameObject.AddComponent<ShadowFiendArmorShred>();
                }
                shredComponent.armorReduction = shred;
                // Each tick moves the expiry AuraRefreshDuration seconds past now, so the shred
                // holds for as long as the carrier stays in range.
                shredComponent.expireTime = Time.time + AuraRefreshDuration;
                // The carrier's stats are rebuilt so the shred applies to its armour now.
                health.body.RecalculateStats();
            }
        }

        internal static void ExpireAuraShreds()
        {
            // Only the server removes shreds, so on clients this does nothing.
            if (!NetworkServer.active)
            {
                return;
            }
            var shreds = UnityEngine.Object.FindObjectsOfType<ShadowFiendArmorShred>();
            float now = Time.time;
            for (int i = 0; i < shreds.Length; i++)
            {
                var shred = shreds[i];
                if (!shred || shred.expireTime > now)
                {
                    continue;
                }
                // Destroy takes effect after the current frame, so the reduction is zeroed first
                // and the carrier's stats, rebuilt here, already leave it out.
                shred.armorReduction = 0f;
                shred.GetComponent<RoR2.CharacterBody>().RecalculateStats();
                UnityEngine.Object.Destroy(shred);
            }
        }
    }
}
