// Stand-in for the game's skills and entity states (RoR2, RoR2.Skills, EntityStates): skill defs
// and families, GenericSkill with stocks and recharge, state machines with interrupt priorities,
// and the base states the plug-in's states derive from.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }
    }

    /// <summary>One skill slot: its family, the chosen variant's def, and the stock it recharges.</summary>
    public sealed class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public string loadoutTitleToken;
        public bool hideInCharacterSelect;
        public bool hideInLoadoutSelect;
        [SerializeField] private SkillFamily _skillFamily;
        private float _rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public int stock { get; private set; }
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float cooldownRemaining => stock < maxStock ? skillDef.baseRechargeInterval - _rechargeStopwatch : 0f;

        private void Awake() => SetVariant(_skillFamily ? _skillFamily.defaultVariantIndex : 0u);

        internal void SetVariant(uint variant)
        {
            skillDef = _skillFamily && variant < _skillFamily.variants.Length ? _skillFamily.variants[variant].skillDef : null;
            _rechargeStopwatch = 0f;
            if (skillDef && skillDef.fullRestockOnAssign)
                stock = maxStock;
        }

        /// <summary>
        /// Recharge here always uses baseRechargeInterval, while the game's skill slots shorten it
        /// by the body's cooldown reductions.
        /// </summary>
        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock)
            {
                _rechargeStopwatch = 0f;
                return;
            }
            _rechargeStopwatch += Time.deltaTime;
            if (_rechargeStopwatch >= skillDef.baseRechargeInterval)
            {
                _rechargeStopwatch = 0f;
                stock = Math.Min(stock + skillDef.rechargeStock, maxStock);
            }
        }

        /// <summary>
        /// Starts the def's state on its state machine when there is stock and the running state
        /// can be interrupted at the def's priority. Returns whether it started.
        /// </summary>
        public bool ExecuteIfReady()
        {
            if (!skillDef || skillDef.suppressSkillActivation || stock < skillDef.requiredStock)
                return false;
            EntityStateMachine machine = null;
            foreach (var candidate in GetComponents<EntityStateMachine>())
                if (candidate.customName == skillDef.activationStateMachineName)
                    machine = candidate;
            if (!machine || !machine.CanInterruptState(skillDef.interruptPriority))
                return false;
            var state = EntityStateCatalog.Instantiate(skillDef.activationState);
            if (state == null)
                return false;
            machine.SetNextState(state);
            stock -= skillDef.stockToConsume;
            if (skillDef.resetCooldownTimerOnUse)
                _rechargeStopwatch = 0f;
            return true;
        }
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        private EntityState _nextState;

        public EntityState state { get; private set; }

        private void Start() => SetState(EntityStateCatalog.Instantiate(initialStateType));

        private void FixedUpdate()
        {
            if (_nextState != null)
                SetState(_nextState);
            state?.FixedUpdate();
        }

        private void SetState(EntityState next)
        {
            _nextState = null;
            if (next == null)
                return;
            state?.OnExit();
            next.outer = this;
            state = next;
            next.OnEnter();
        }

        public void SetNextState(EntityState next) => _nextState = next;

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.Instantiate(mainStateType));

        public bool CanInterruptState(InterruptPriority priority) =>
            (_nextState ?? state) == null || (_nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityState next, InterruptPriority priority)
        {
            if (!CanInterruptState(priority))
                return false;
            SetNextState(next);
            return true;
        }
    }

    public static class ViewablesCatalog
    {
        public sealed class Node
        {
            public Node(string name, bool isFolder, Node parent)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }

            public string name { get; }
            public bool isFolder { get; }
            public Node parent { get; }
        }
    }

    public sealed class UnlockableDef : ScriptableObject
    {
    }
}

namespace RoR2.Skills
{
    /// <summary>
    /// Most flags below, such as mustKeyPress, the sprint flags, attackSpeedBuffsRestockSpeed,
    /// beginSkillCooldownOnSkillEnd, dontAllowPastMaxStocks and isCombatSkill, have no effect here,
    /// though the game's skills act on them.
    /// </summary>
    public sealed class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public int baseMaxStock = 1;
        public float baseRechargeInterval;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool resetCooldownTimerOnUse;
        public bool attackSpeedBuffsRestockSpeed;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool cancelSprintingOnActivation;
        public bool canceledFromSprinting;
        public bool isCombatSkill;
        public bool hideCooldown;
        public bool hideStockCount;
        public bool suppressSkillActivation;
    }

    public sealed class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Death }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;

        public Type stateType { get; }
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;

        protected float fixedAge { get; private set; }
        protected RoR2.CharacterBody characterBody => outer.GetComponent<RoR2.CharacterBody>();
        protected Transform transform => outer.transform;

        /// <summary>The host has authority over every body here.</summary>
        protected bool isAuthority => true;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.deltaTime;

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat;

        /// <summary>
        /// Only attackSpeedStat is filled in here; the game's BaseState also copies damage, crit
        /// and move speed from the body.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
                attackSpeedStat = characterBody.attackSpeed;
        }

        protected Ray GetAimRay()
        {
            var input = characterBody ? characterBody.inputBank : null;
            return input ? input.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        /// <summary>Turns the body to face the aim on the ground plane.</summary>
        protected void StartAimMode(Ray aimRay, float duration, bool snap)
        {
            // Unlike the game's version, which sets the body's aim timer and turns its
            // CharacterDirection, this one ignores duration and snap and turns the transform
            // itself.
            var flat = aimRay.direction;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        }
    }

    public class BaseSkillState : BaseState
    {
    }

    public class Idle : EntityState
    {
    }

    public class StunState : BaseState
    {
        public float stunDuration;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
