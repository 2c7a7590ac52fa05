/*
 * Builds the survivor's four skill definitions from config and installs them on the body prefab's
 * SkillLocator, giving each slot a one-variant skill family and adding a passive. Build makes each
 * SkillDef through Create, which also appends it to SkillDefs. Assign then wraps the def in a
 * family, stores that family on the GenericSkill through reflection, and appends it to
 * SkillFamilies. The content pack reads these two lists and EntityStateTypes, so Build has to run
 * before the pack is generated.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ShadowFiendMod
{
    internal static class ShadowFiendSkills
    {
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();

        /// <summary>
        /// These are the activation states of the four skills, listed so the content pack can
        /// register them alongside the definitions.
        /// </summary>
        internal static readonly Type[] EntityStateTypes =
        {
            typeof(States.ShadowFiendBolt),
            typeof(States.ShadowFiendShadowraze),
            typeof(States.ShadowFiendFrenzy),
            typeof(States.ShadowFiendRequiem)
        };

        /// <summary>
        /// The game's private field is looked up once by name. If that field is absent this is
        /// null, and Assign logs an error instead of setting the family.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Build(GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<SkillLocator>();
            if (!locator)
            {
                ShadowFiendPlugin.Log.LogError("ShadowFiend body has no SkillLocator; skills were not installed.");
                return;
            }

            var cfg = ShadowFiendPlugin.Cfg;

            // Soul Bolt — fires a soul projectile up to PrimaryRange away
            var primary = Create("PRIMARY", "ShadowFiendBolt", ShadowFiendAssets.PrimaryIcon,
                typeof(States.ShadowFiendBolt), "Weapon",
                cfg.PrimaryCooldown.Value, true, null);

            // Shadowraze — radius blast at the aimed point, shared charges
            var raze = Create("RAZE", "ShadowFiendShadowraze", ShadowFiendAssets.RazeIcon,
                typeof(States.ShadowFiendShadowraze), "Weapon",
                cfg.RazeCooldown.Value, false, null);
            // A configured charge count of zero or below still yields one charge, so 3 gives three
            // and 0 gives one. Because rechargeStock is the same number, one finished cooldown
            // refills every charge at once.
            int charges = Mathf.Max(1, cfg.RazeCharges.Value);
            raze.baseMaxStock = charges;
            raze.rechargeStock = charges;
            raze.fullRestockOnAssign = true;
            raze.dontAllowPastMaxStocks = true;
            // Spending a charge leaves the running cooldown alone, and attack speed does not
            // shorten it.
            raze.resetCooldownTimerOnUse = false;
            raze.attackSpeedBuffsRestockSpeed = false;

            var frenzy = Create("FRENZY", "ShadowFiendFrenzy", ShadowFiendAssets.FrenzyIcon,
                typeof(States.ShadowFiendFrenzy), "Weapon",
                cfg.FrenzyCooldown.Value, false, null);

            var requiem = Create("REQUIEM", "ShadowFiendRequiem", ShadowFiendAssets.RequiemIcon,
                typeof(States.ShadowFiendRequiem), "Weapon",
                cfg.RequiemCooldown.Value, false, new[] { "KEYWORD_STUNNING" });

            // Each Assign call that gets both a slot and a def appends one family, so
            // SkillFamilies ends with four entries when all four slots exist.
            Assign(locator.primary, primary);
            Assign(locator.secondary, raze);
            Assign(locator.utility, frenzy);
            Assign(locator.special, requiem);

            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "SHADOWFIEND_PASSIVE_NAME",
                skillDescriptionToken = "SHADOWFIEND_PASSIVE_DESC",
                keywordToken = string.Empty,
                icon = ShadowFiendAssets.PassiveIcon
            };

            ShadowFiendPlugin.Log.LogInfo("ShadowFiend skills installed: Soul Bolt, Shadowraze (3 charges), Presence of the Dark Lord, Requiem of Souls.");
        }

        private static SkillDef Create(string token, string skillName, Sprite icon, Type stateType,
            string stateMachine, float cooldown, bool primary, string[] keywords)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = skillName;
            def.skillName = skillName;
            def.skillNameToken = "SHADOWFIEND_" + token + "_NAME";
            def.skillDescriptionToken = "SHADOWFIEND_" + token + "_DESC";
            def.icon = icon;
            def.activationState = new EntityStates.SerializableEntityStateType(stateType);
            def.activationStateMachineName = stateMachine;
            // Only the primary can be interrupted by anything and repeats while held. The others
            // need a fresh key press and sit at Skill priority.
            def.interruptPriority = primary
                ? EntityStates.InterruptPriority.Any
                : EntityStates.InterruptPriority.Skill;
            // These defaults give one charge spent per use. Build overrides the stock fields
            // afterwards, but only for Shadowraze.
            def.baseMaxStock = 1;
            def.baseRechargeInterval = cooldown;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = true;
            def.mustKeyPress = !primary;
            def.cancelSprintingOnActivation = true;
            def.canceledFromSprinting = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCombatSkill = true;
            // Only Requiem passes keywords. A null or empty array leaves the def's keyword list as
            // created.
            if (keywords != null && keywords.Length > 0)
            {
                def.keywordTokens = keywords;
            }
            SkillDefs.Add(def);
            return def;
        }

        private static void Assign(GenericSkill slot, SkillDef def)
        {
            // A missing slot or def is skipped without logging, so no family is created or
            // registered for it.
            if (!slot || !def)
            {
                return;
            }
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            // A single variant at index 0 makes this skill the only choice and the default for the
            // slot.
            family.variants = new[]
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
                }
            };
            family.defaultVariantIndex = 0;

            if (SkillFamilyField != null)
            {
                SkillFamilyField.SetValue(slot, family);
            }
            else
            {
                ShadowFiendPlugin.Log.LogError("Could not find GenericSkill._skillFamily; skill assignment failed.");
            }
            SkillFamilies.Add(family);
        }
    }
}
