using UnityEngine;
using UnityEngine.Networking;
using R2API;
using RoR2;

namespace ShadowFiendMod
{
    // Installs the runtime hooks that connect Necromastery to the game. R2API.RecalculateStats supplies the
    // Necromastery terms for the owner; GlobalEventManager supplies server-side damage credit and soul kills.
    internal static class ShadowFiendHooks
    {
        private static bool _installed;

        // Subscribe once for the plugin lifetime.
        internal static void Init()
        {
            if (_installed) return;
            _installed = true;
            RecalculateStatsAPI.GetStatCoefficients += OnStatCoefficients;
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            GlobalEventManager.onDeathProcServer += OnDeath;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        // Explicit teardown keeps repeated BepInEx load/reload cycles from leaving callbacks behind.
        internal static void Shutdown()
        {
            if (!_installed) return;
            _installed = false;
            RecalculateStatsAPI.GetStatCoefficients -= OnStatCoefficients;
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            GlobalEventManager.onDeathProcServer -= OnDeath;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
        }

        // RecalculateStats is the game's transactional body-stat rebuild. Add a named Necromastery term
        // and let RoR2 compose every other stat multiplier normally.
        private static void OnStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Unity's bool conversion also rejects a body whose object has been destroyed.
            if (!body) return;

            if (body.GetComponent<ShadowFiendBodyController>())
            {
                float bonus = ShadowFiendSouls.DamageBonus(body);
                // A non-positive soul bonus leaves the damage multiplier untouched.
                if (bonus > 0f) args.damageMultAdd += bonus;
                // SpeedBuff is checked first, so HasBuff is never called when the buff def is
                // absent.
                if (ShadowFiendBuffs.SpeedBuff && body.HasBuff(ShadowFiendBuffs.SpeedBuff))
                {
                    args.moveSpeedMultAdd += ShadowFiendPlugin.Cfg.FrenzySpeedBonus.Value;
                    args.attackSpeedMultAdd += ShadowFiendPlugin.Cfg.FrenzyAttackSpeedBonus.Value;
                }
            }

            // Armour shred sits outside the Shadow Fiend branch because any body carrying the
            // component loses armour, enemies included.
            var shred = body.GetComponent<ShadowFiendArmorShred>();
            if (shred && shred.armorReduction > 0f) args.armorAdd -= shred.armorReduction;
        }

        // Damage callbacks can be ticky. Keep this observation-only instead of deciding stacks from ticks.
        private static void OnDamageDealt(DamageReport report) { if (!NetworkServer.active) return; }

        // A death callback is the simple, serialized unit of truth for souls: every kill by the Shadow Fiend
        // owner is registered on its master.
        private static void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active) return;
            var attacker = report.attackerBody;
            if (!attacker || !attacker.GetComponent<ShadowFiendBodyController>()) return;
            // Prefer the master recorded in the report and fall back to the body's own master.
            var owner = report.attackerMaster ? report.attackerMaster : attacker.master;
            if (!owner) return;
            // A kill on the attacker's own body earns no soul.
            if (report.victimBody && report.victimBody == attacker) return;

            // Sound and soul effects play only when RegisterKill returns true.
            if (ShadowFiendSouls.RegisterKill(attacker, owner))
            {
                var state = ShadowFiendSouls.State(owner);
                // A missing state shows as zero souls instead of failing.
                int souls = state ? state.souls : 0;
                ShadowFiendAudio.Play(ShadowFiendFx.SoulSound, attacker.corePosition, 0.8f, ShadowFiendAudio.Channel.Passive);
                ShadowFiendFx.SoulGain(attacker, souls);
            }
        }

        // On body startup, restore the persistent owner soul display and stats.
        private static void OnBodyStart(CharacterBody body)
        {
            if (!body || !body.GetComponent<ShadowFiendBodyController>()) return;
            var state = ShadowFiendSouls.State(body);
            if (!state) return;
            ShadowFiendSouls.SyncSoulDisplay(body, state.souls);
            // Stats are rebuilt only when stored souls would change them, so the restored bonus
            // applies on spawn.
            if (state.souls > 0) body.RecalculateStats();
        }
    }
}
