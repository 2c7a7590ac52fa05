/*
 * Grants a timed speed buff after a brief windup. The first tick past 0.05 seconds plays the
 * animation, sound and effect once, and the server adds the buff for the configured duration. The
 * authority returns to the main state at a fixed 0.35 seconds, which ignores attack speed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod.States
{
    public sealed class ShadowFiendFrenzy : BaseSkillState
    {
        private const float BaseDuration = 0.35f;
        private bool _applied;

        public override void OnEnter()
        {
            base.OnEnter();
            base.StartAimMode(base.GetAimRay(), 1f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!_applied && fixedAge >= 0.05f)
            {
                _applied = true;
                var cfg = ShadowFiendPlugin.Cfg;
                ShadowFiendModelAnimator.PlaySkill(base.characterBody, "frenzy", BaseDuration);
                ShadowFiendAudio.Play(ShadowFiendFx.FrenzySound, base.transform.position, 1f,
                    ShadowFiendAudio.Channel.Skill);
                ShadowFiendFx.Frenzy(base.characterBody);
                // Skipped when the buff is not set, so the cast still animates but grants nothing.
                if (NetworkServer.active && ShadowFiendBuffs.SpeedBuff)
                {
                    base.characterBody.AddTimedBuff(ShadowFiendBuffs.SpeedBuff, cfg.FrenzyDuration.Value);
                }
            }

            if (fixedAge >= BaseDuration && isAuthority)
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
