/*
 * Plays one soul swing whose gesture alternates through a flag flipped on each entry, times the
 * swing from attack speed, and fires a single bolt along the current aim partway through. Sound
 * and visuals play wherever the state runs, damage is dealt only on the server, and only the
 * authority ends the state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod.States
{
    public sealed class ShadowFiendBolt : BaseSkillState
    {
        private const float BaseDuration = 0.85f;
        private const float FireFraction = 0.4f;
        private const float AnimationSpeed = 1.3f;

        // The two soul swings alternate
        private bool _fired;
        /// <summary>
        /// Static, so the alternation is shared by every instance of this state rather than kept
        /// per character.
        /// </summary>
        private static bool _useSecondSwing;

        public override void OnEnter()
        {
            base.OnEnter();
            _useSecondSwing = !_useSecondSwing;
            string gesture = _useSecondSwing ? "attack2" : "attack1";
            ShadowFiendModelAnimator.PlaySkillSpeed(base.characterBody, gesture, AnimationSpeed);
            base.StartAimMode(base.GetAimRay(), 1.2f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Clamping attack speed at 0.5 caps the length at 1.7 seconds; at attack speed 2 it is
            // 0.425 seconds, and the bolt fires at 0.17.
            float duration = BaseDuration / Mathf.Max(0.5f, attackSpeedStat);

            if (!_fired && fixedAge >= duration * FireFraction)
            {
                _fired = true;
                var cfg = ShadowFiendPlugin.Cfg;
                Ray aim = GetAimRay();
                ShadowFiendAudio.Play(ShadowFiendFx.NextPrimarySound(), base.transform.position, 1f,
                    ShadowFiendAudio.Channel.Primary);
                ShadowFiendFx.SoulBolt(base.characterBody, aim.origin, aim.direction, cfg.PrimaryRange.Value);
                if (NetworkServer.active)
                {
                    ShadowFiendCombat.Bolt(base.characterBody, aim.origin, aim.direction,
                        cfg.PrimaryRange.Value, cfg.PrimaryCoefficient.Value, 0f);
                }
            }

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
