/*
 * Charges and then releases a blast around the caster that grows with the soul count. The
 * configured delay, clamped to 0 to 3 seconds, sets when the blast fires. The charge animation and
 * effect start on the first tick, the blast fires once at the delay, and the authority ends the
 * state 0.35 seconds later.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod.States
{
    public sealed class ShadowFiendRequiem : BaseSkillState
    {
        private bool _charged;
        private bool _fired;
        private float _blastAt;

        public override void OnEnter()
        {
            base.OnEnter();
            var cfg = ShadowFiendPlugin.Cfg;
            _blastAt = Mathf.Clamp(cfg.RequiemCastDelay.Value, 0f, 3f);
            base.StartAimMode(base.GetAimRay(), 3f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var cfg = ShadowFiendPlugin.Cfg;
            // Recounted each tick, so the blast uses the count at the moment it fires, not the
            // count at entry.
            int souls = ShadowFiendSouls.Count(base.characterBody);

            if (!_charged)
            {
                _charged = true;
                ShadowFiendModelAnimator.PlaySkill(base.characterBody, "requiem", Mathf.Max(0.4f, _blastAt + 0.35f));
                ShadowFiendFx.RequiemCharge(base.characterBody, souls, Mathf.Max(0.1f, _blastAt));
            }

            // The charge-up always plays; the blast itself is what connects and damages
            if (!_fired && fixedAge >= _blastAt)
            {
                _fired = true;
                ShadowFiendFx.RequiemBlast(base.characterBody, souls);
                if (NetworkServer.active)
                {
                    // For example, a base of 2 with 0.5 per soul and 4 souls gives 2 + 4 × 0.5 =
                    // 4.
                    float coefficient = cfg.RequiemCoefficient.Value + (souls * cfg.RequiemPerSoulCoefficient.Value);
                    ShadowFiendCombat.Requiem(base.characterBody, cfg.RequiemRadius.Value, coefficient,
                        cfg.RequiemFearDuration.Value);
                }
            }

            if (_fired && fixedAge >= _blastAt + 0.35f && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
