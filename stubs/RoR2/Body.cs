// Stand-in for the game's character parts (RoR2): bodies with stats and buffs, health with the
// armour rule, teams, hurt boxes, motor, input, stun, masters that spawn bodies with a loadout,
// and the damage events. Plain rules, written from what the plug-in and the example call.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    public struct LayerIndex
    {
        private LayerIndex(int layer) => intVal = layer;

        public static LayerIndex world => new LayerIndex(11);
        public static LayerIndex entityPrecise => new LayerIndex(22);

        public int intVal { get; }
        public LayerMask mask => new LayerMask { value = 1 << intVal };
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;

        /// <summary>Where R2API's RecalculateStats hook plugs in, after the base stats are set.</summary>
        internal static event Action<CharacterBody> statHooks;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public float baseMaxHealth = 110f;
        public float levelMaxHealth = 33f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseArmor;
        public float baseMoveSpeed = 7f;
        public float baseAttackSpeed = 1f;
        public float baseCrit;
        public float level = 1f;

        private readonly List<TimedBuff> _timedBuffs = new List<TimedBuff>();
        private int[] _buffs = new int[0];
        private bool _statsDirty;

        private sealed class TimedBuff
        {
            internal BuffDef Buff;
            internal float Remaining;
        }

        public float maxHealth { get; internal set; }
        public float damage { get; internal set; }
        public float armor { get; internal set; }
        public float moveSpeed { get; internal set; }
        public float attackSpeed { get; internal set; }
        public float crit { get; internal set; }

        public CharacterMaster master { get; internal set; }

        /// <summary>The host owns every body in this single-player stand-in.</summary>
        public bool hasAuthority => true;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Vector3 corePosition => transform.position + Vector3.up;

        private void Awake()
        {
            RecalculateStats();
            healthComponent.health = maxHealth;
        }

        private void Start() => onBodyStartGlobal?.Invoke(this);

        private void FixedUpdate()
        {
            for (var i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = _timedBuffs[i];
                timed.Remaining -= Time.deltaTime;
                if (timed.Remaining > 0f)
                    continue;
                _timedBuffs.RemoveAt(i);
                RemoveBuff(timed.Buff);
            }
            if (_statsDirty)
                RecalculateStats();
        }

        public void RecalculateStats()
        {
            var extraLevels = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * extraLevels;
            damage = baseDamage + levelDamage * extraLevels;
            armor = baseArmor;
            moveSpeed = baseMoveSpeed;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            statHooks?.Invoke(this);
            var health = healthComponent;
            if (health && health.health > maxHealth)
                health.health = maxHealth;
            _statsDirty = false;
        }

        public int GetBuffCount(BuffDef buffDef) =>
            buffDef && buffDef.buffIndex >= 0 && (int)buffDef.buffIndex < _buffs.Length ? _buffs[(int)buffDef.buffIndex] : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        /// <summary>Buffs without a catalog index (not registered through a content pack) are ignored.</summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0 || (int)buffType >= BuffCatalog.buffCount)
                return;
            if (_buffs.Length < BuffCatalog.buffCount)
                Array.Resize(ref _buffs, BuffCatalog.buffCount);
            _buffs[(int)buffType] = Math.Max(0, newCount);
            _statsDirty = true;
        }

        /// <summary>Takes away one stack.</summary>
        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef)
                SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1);
        }

        /// <summary>A buff that cannot stack has its timer refreshed instead of gaining a stack.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex < 0)
                return;
            if (!buffDef.canStack)
            {
                var running = _timedBuffs.Find(t => t.Buff == buffDef);
                if (running != null)
                {
                    running.Remaining = Math.Max(running.Remaining, duration);
                    return;
                }
                if (HasBuff(buffDef))
                    return;
            }
            _timedBuffs.Add(new TimedBuff { Buff = buffDef, Remaining = duration });
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) + 1);
        }

        public bool RollCrit() => crit > 0f && UnityEngine.Random.value * 100f < crit;
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;

        /// <summary>
        /// Crits double the damage; armour scales it by 100 / (100 + armour), and negative armour
        /// by 2 - 100 / (100 - armour). Damage to a dead body is rejected.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive)
            {
                damageInfo.rejected = true;
                return;
            }
            var armor = body ? body.armor : 0f;
            var amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            health = Math.Max(0f, health - amount);
            var report = new DamageReport(damageInfo, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
                GlobalEventManager.ServerDeath(report);
        }
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public sealed class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;

        internal Ray GetAimRay() => new Ray(GetComponent<CharacterBody>().corePosition, aimDirection);
    }

    /// <summary>Moves the body along its input at its move speed while it is alive.</summary>
    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity { get; private set; }

        private void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            var input = GetComponent<InputBankTest>();
            var move = input ? input.moveVector : Vector3.zero;
            move.y = 0f;
            velocity = body.healthComponent.alive && move.sqrMagnitude > 0f ? move.normalized * body.moveSpeed : Vector3.zero;
            // The position is moved directly with no collision test, so walls do not stop the body
            // in this stub, unlike RoR2, whose motor collides with world geometry.
            transform.position = transform.position + velocity * Time.deltaTime;
        }
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public EntityStateMachine targetStateMachine;

        public void SetStun(float duration)
        {
            if (targetStateMachine)
                targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }

    /// <summary>The loadout a master spawns its body with: one variant per skill slot, and a skin.</summary>
    public sealed class Loadout
    {
        private readonly Dictionary<int, uint> _variants = new Dictionary<int, uint>();
        public uint skinIndex;

        public void SetSkillVariant(int slotIndex, uint variant) => _variants[slotIndex] = variant;

        internal void Apply(CharacterBody body)
        {
            var slots = body.GetComponents<GenericSkill>();
            foreach (var pair in _variants)
                if (pair.Key < slots.Length)
                    slots[pair.Key].SetVariant(pair.Value);
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins)
                skins.ApplySkin((int)skinIndex);
        }
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        public readonly Loadout loadout = new Loadout();
        private CharacterBody _body;

        public CharacterBody GetBody() => _body;

        /// <summary>Replaces the current body, if any, with a new one built from bodyPrefab and the loadout.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (_body)
                Destroy(_body.gameObject);
            _body = Instantiate(bodyPrefab).GetComponent<CharacterBody>();
            _body.transform.SetPositionAndRotation(position, rotation);
            _body.master = this;
            _body.teamComponent.teamIndex = teamIndex;
            loadout.Apply(_body);
            return _body;
        }
    }

    public sealed class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float damage;
        public bool crit;
        public float procCoefficient;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public sealed class DamageReport
    {
        internal DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }

        public DamageInfo damageInfo { get; }
        public float damageDealt { get; }
        public CharacterBody attackerBody { get; }
        public CharacterMaster attackerMaster { get; }
        public CharacterBody victimBody { get; }
    }

    [Flags]
    public enum DamageType { Generic = 0 }

    [Flags]
    public enum DamageTypeExtended { Generic = 0 }

    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    public sealed class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onDeathProcServer;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerDeath(DamageReport report) => onDeathProcServer?.Invoke(report);

        /// <summary>On-hit item effects; the stand-in has no items, so there is nothing to proc.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }
    }
}
