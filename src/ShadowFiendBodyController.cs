/*
 * Runs per-body upkeep on the server while the body is alive: FixedUpdate calls
 * ShadowFiendSouls.TickAura every 0.25 seconds and ShadowFiendSouls.ExpireAuraShreds every second.
 * Awake finds the body's item skill slot.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod
{
    public sealed class ShadowFiendBodyController : MonoBehaviour
    {
        private CharacterBody _body;
        private float _nextAuraTick;
        private float _nextAuraCleanup;
        private const float AuraInterval = 0.25f;
        private const float CleanupInterval = 1f;
        public GenericSkill item;

        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
            // If no slot was assigned, the first GenericSkill whose skillName equals
            // ShadowFiendItems.SlotName is used; otherwise item stays null.
            if (!item)
            {
                var skills = GetComponents<GenericSkill>();
                for (var i = 0; i < skills.Length; i++)
                {
                    if (skills[i] && skills[i].skillName == ShadowFiendItems.SlotName)
                    {
                        item = skills[i];
                        break;
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            // Only the server runs the aura; clients and bodies without a health component do
            // nothing.
            if (!NetworkServer.active || !_body || !_body.healthComponent)
                return;

            if (!_body.healthComponent.alive)
                return;

            var time = Time.time;
            if (time >= _nextAuraTick)
            {
                // The next tick is scheduled from the current time, so a late step delays later
                // ticks rather than running extra ones.
                _nextAuraTick = time + AuraInterval;
                ShadowFiendSouls.TickAura(_body);
            }

            if (time >= _nextAuraCleanup)
            {
                _nextAuraCleanup = time + CleanupInterval;
                ShadowFiendSouls.ExpireAuraShreds();
            }
        }
    }

    public sealed class ShadowFiendArmorShred : MonoBehaviour
    {
        public float armorReduction;
        public float expireTime;
    }
}
