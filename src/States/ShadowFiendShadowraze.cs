/*
 * Casts a ground blast once, 0.08 seconds after entry. It reads the aim, finds the landing point,
 * and plays the animation, sound and effect there, and the server deals area damage at that point.
 * The authority ends the state at a fixed 0.45 seconds.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod.States
{
    // Secondary: a ground-targeted blast. The player picks the spot with a range-limited aim;
    // the blast lands at that point clamped to the skill's max range.
    public sealed class ShadowFiendShadowraze : BaseSkillState
    {
        private const float BaseDuration = 0.45f;
        private bool _fired;

        public override void OnEnter()
        {
            base.OnEnter();
            base.StartAimMode(base.GetAimRay(), 2f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!_fired && fixedAge >= 0.08f)
            {
                _fired = true;
                var cfg = ShadowFiendPlugin.Cfg;
                Ray aim = GetAimRay();
                // The point is fixed at this tick, so aim changes after it do not move the blast.
                Vector3 point = FindRazePoint(aim, cfg.RazeRange.Value);
                ShadowFiendModelAnimator.PlaySkill(base.characterBody, "raze", BaseDuration);
                ShadowFiendAudio.Play(ShadowFiendFx.RazeSound, base.transform.position, 1f,
                    ShadowFiendAudio.Channel.Skill);
                ShadowFiendFx.Shadowraze(base.characterBody, point, cfg.RazeRadius.Value);
                if (NetworkServer.active)
                {
                    ShadowFiendCombat.Raze(base.characterBody, point, cfg.RazeRadius.Value, cfg.RazeCoefficient.Value,
                        cfg.RazeAttackDamageFraction.Value);
                }
            }

            if (fixedAge >= BaseDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        // Stops at world geometry along the aim; otherwise the point at max range
        private static Vector3 FindRazePoint(Ray aim, float maxRange)
        {
            // Only world geometry counts and triggers are ignored, so characters do not stop the
            // ray; with range 30 and a wall 12 units out, the blast lands on the wall.
            if (Physics.Raycast(aim, out RaycastHit hit, maxRange, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            // With no hit, such as when aiming at open sky, the point sits in the air at full
            // range from the aim origin.
            return aim.origin + (aim.direction * maxRange);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
