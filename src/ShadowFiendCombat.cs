/*
 * Deals the server-side damage of three abilities: a line bolt that strikes only the nearest
 * visible enemy, a blast at a chosen point, and a wave around the owner that can also stun. Each
 * public entry point returns early unless it runs on the active server with a living owner. It
 * then gathers colliders with a physics overlap, maps them to health components and filters them
 * through IsEnemy. Every strike goes through Hit. Damage is the owner's damage stat times a
 * coefficient, with item multipliers read from the plugin config on every call.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod
{
    // Серверная логика урона умений: выстрел по ближайшей цели на линии,
    // Шадоурейз по области и волна Реквиема вокруг владельца.
    internal static class ShadowFiendCombat
    {
        /// <summary>
        /// Capsule radius for the bolt's overlap query; candidates are then filtered separately by
        /// a 5-unit sideways limit, measured at the collider point nearest the origin.
        /// </summary>
        private const float BoltRadius = 2.5f;

        internal static void Bolt(CharacterBody owner, Vector3 origin, Vector3 direction, float range, float coefficient, float extraCoefficient)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive)
            {
                return;
            }

            // A near-zero direction cannot be normalized meaningfully, so the owner's facing is
            // used instead.
            Vector3 aim = direction.sqrMagnitude < 0.001f ? owner.transform.forward : direction.normalized;
            HealthComponent target = null;
            float nearestDistance = float.MaxValue;
            Vector3 hitPoint = origin;
            Vector3 end = origin + aim * range;

            foreach (Collider collider in Physics.OverlapCapsule(origin, end, BoltRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = GetHealth(collider);
                if (!IsEnemy(owner, health))
                {
                    continue;
                }

                Vector3 closest = collider.ClosestPoint(origin);
                Vector3 offset = closest - origin;
                // along is how far the nearest point lies along the aim line; with origin at zero,
                // aim (0,0,1) and closest (1,0,10), along is 10 and the sideways offset is 1.
                float along = Vector3.Dot(offset, aim);
                // Points behind the origin or beyond range are rejected even if the capsule caught
                // them.
                if (along < 0f || along > range)
                {
                    continue;
                }
                if ((offset - aim * along).magnitude > 5f)
                {
                    continue;
                }
                // Only a target with no world geometry between the origin and its nearest point
                // can win, and the smallest along wins, so the bolt lands on the first visible
                // enemy; several hurtboxes of one body just compete as separate candidates.
                if (!Physics.Linecast(origin, closest, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && along < nearestDistance)
                {
                    nearestDistance = along;
                    target = health;
                    hitPoint = closest;
                }
            }

            // With no visible enemy, the bolt deals no damage and makes no crit roll.
            if (!target)
            {
                return;
            }

            bool crit = owner.RollCrit();
            // With damage 14, coefficients 1 and 0, and a Daedalus proc at multiplier 2, the value
            // passed to Hit is 14 × 1 × 2 = 28.
            float damage = owner.damage * (coefficient + extraCoefficient) * RollDaedalus(owner);
            Hit(owner, target, hitPoint, damage, crit, DamageSource.Primary);
        }

        internal static void Raze(CharacterBody owner, Vector3 point, float radius, float coefficient, float attackDamageFraction)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive)
            {
                return;
            }

            // Records bodies already struck, so a body with several hurtboxes inside the sphere
            // takes one hit.
            HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
            // One crit roll and one damage value are shared by every target of the blast, and only
            // the Yasha and Kaya multiplier applies, not Daedalus; damage 14 with 2 + 1 and
            // multiplier 1.5 gives 63.
            bool crit = owner.RollCrit();
            float spellMultiplier = SpellMultiplier(owner);
            float damage = owner.damage * (coefficient + attackDamageFraction) * spellMultiplier;

            foreach (Collider collider in Physics.OverlapSphere(point, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = GetHealth(collider);
                if (!IsEnemy(owner, health) || hit.Contains(health))
                {
                    continue;
                }

                Vector3 closest = collider.ClosestPoint(point);
                // A body is recorded only after a clear line, so if one of its hurtboxes is behind
                // a wall, another of its hurtboxes can still take the blast.
                if (!Physics.Linecast(point, closest, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    hit.Add(health);
                    Hit(owner, health, closest, damage, crit, DamageSource.Secondary);
                }
            }
        }

        /// <summary>
        /// Returns the configured spell multiplier when the owner holds YashaKaya, otherwise 1;
        /// used by both Raze and Requiem.
        /// </summary>
        private static float SpellMultiplier(CharacterBody owner)
        {
            if (!ShadowFiendItems.Has(owner, ShadowFiendItems.YashaKaya))
            {
                return 1f;
            }
            return ShadowFiendPlugin.Cfg.YashaKayaSpellMultiplier.Value;
        }

        /// <summary>
        /// Rolls on every call: if the owner holds the item and Random.value falls below the
        /// configured chance, this returns the configured multiplier, otherwise 1.
        /// </summary>
        private static float RollDaedalus(CharacterBody owner)
        {
            if (!ShadowFiendItems.Has(owner, ShadowFiendItems.Daedalus))
            {
                return 1f;
            }
            ShadowFiendConfig cfg = ShadowFiendPlugin.Cfg;
            if (!(Random.value < cfg.DaedalusCritChance.Value))
            {
                return 1f;
            }
            return cfg.DaedalusCritMultiplier.Value;
        }

        internal static void Requiem(CharacterBody owner, float radius, float coefficient, float stunDuration)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive)
            {
                return;
            }

            // The wave is centered on the owner's core position, not on an aimed point.
            Vector3 center = owner.corePosition;
            HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
            bool crit = owner.RollCrit();
            float spellMultiplier = SpellMultiplier(owner);

            foreach (Collider collider in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HealthComponent health = GetHealth(collider);
                if (!IsEnemy(owner, health) || hit.Contains(health))
                {
                    continue;
                }

                // Unlike Raze, the body is recorded before any line check, and there is no line
                // check at all, so enemies behind walls inside the radius are hit too.
                hit.Add(health);
                Vector3 closest = collider.ClosestPoint(center);
                // With damage 14, coefficient 10 and multiplier 1.5, each enemy receives 210.
                Hit(owner, health, closest, owner.damage * coefficient * spellMultiplier, crit, DamageSource.Special);
                // A duration of zero or less skips the stun, but the damage has already been
                // dealt.
                if (stunDuration > 0f)
                {
                    ApplyFear(health, stunDuration);
                }
            }
        }

        /// <summary>
        /// Stuns only through the body's SetStateOnHurt, and only when that component exists and
        /// allows stuns; otherwise nothing happens.
        /// </summary>
        private static void ApplyFear(HealthComponent health, float duration)
        {
            if (!health || !health.body)
            {
                return;
            }
            SetStateOnHurt stateOnHurt = health.body.GetComponent<SetStateOnHurt>();
            if (stateOnHurt && stateOnHurt.canBeStunned)
            {
                stateOnHurt.SetStun(duration);
            }
        }

        /// <summary>
        /// Maps a collider to its health component through its HurtBox; a collider without one
        /// yields null, which IsEnemy rejects.
        /// </summary>
        private static HealthComponent GetHealth(Collider collider)
        {
            HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
            if (!hurtBox)
            {
                return null;
            }
            return hurtBox.healthComponent;
        }

        /// <summary>
        /// Rejects null, dead or bodiless health and the owner itself, and returns false if either
        /// side lacks a TeamComponent; otherwise the body counts as an enemy when its team index
        /// differs.
        /// </summary>
        internal static bool IsEnemy(CharacterBody owner, HealthComponent health)
        {
            if (!health || !health.alive || !health.body)
            {
                return false;
            }
            if (health.body == owner)
            {
                return false;
            }
            TeamComponent targetTeam = health.body.teamComponent;
            TeamComponent ownerTeam = owner.teamComponent;
            return targetTeam && ownerTeam && targetTeam.teamIndex != ownerTeam.teamIndex;
        }

        private static void Hit(CharacterBody owner, HealthComponent health, Vector3 point, float damage, bool crit, DamageSource source)
        {
            // A proc coefficient of 1 gives on-hit effects full strength; the DamageSource tags
            // which skill slot the hit came from.
            DamageInfo damageInfo = new DamageInfo
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                position = point,
                damage = damage,
                crit = crit,
                procCoefficient = 1f,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
            };
            health.TakeDamage(damageInfo);
            // A rejected hit skips both events, so no on-hit effects fire for it.
            if (damageInfo.rejected)
            {
                return;
            }

            GlobalEventManager eventManager = GlobalEventManager.instance;
            if (!eventManager)
            {
                return;
            }
            // The damage is applied with a direct TakeDamage call, so these two events are raised
            // here to give item effects their on-hit triggers.
            eventManager.OnHitEnemy(damageInfo, health.gameObject);
            eventManager.OnHitAll(damageInfo, health.gameObject);
        }
    }
}
