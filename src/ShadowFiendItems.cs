/*
 * Adds a selectable item slot to the body prefab and reads the choice back at runtime. Build
 * attaches a GenericSkill to the prefab, stores it on the ShadowFiendBodyController, creates three
 * marker SkillDefs and puts them in a new SkillFamily, which is assigned through reflection. The
 * defs and the family are added to ShadowFiendSkills' lists. Selected and Has return nothing until
 * Build has set the controller's item slot and a def is assigned to it.
 */
using System.Reflection;
using RoR2;
using RoR2.Skills;
using EntityStates;
using UnityEngine;

namespace ShadowFiendMod
{
    internal static class ShadowFiendItems
    {
        internal const string TitleToken = "SHADOWFIEND_ITEM_TITLE";
        internal const string SlotName = "ShadowFiendItem";
        internal static SkillDef None { get; private set; }
        internal static SkillDef Daedalus { get; private set; }
        internal static SkillDef YashaKaya { get; private set; }
        /// <summary>
        /// Reflection handle to GenericSkill's non-public _skillFamily field, looked up once; it is
        /// null if the field is not found, and AssignFamily checks for that.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Returns the SkillDef in the controller's item slot, or null if the body, its controller
        /// or the slot is missing.
        /// </summary>
        internal static SkillDef Selected(CharacterBody body)
        {
            if (!body) return null;
            var controller = body.GetComponent<ShadowFiendBodyController>();
            if (!controller || !controller.item) return null;
            return controller.item.skillDef;
        }

        /// <summary>
        /// A null item gives false even when Selected is also null, so Has(body, None) before Build
        /// is false.
        /// </summary>
        internal static bool Has(CharacterBody body, SkillDef item) => item && Selected(body) == item;

        // Add a generic item slot to the player body only.
        internal static void Build(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return;
            var controller = bodyPrefab.GetComponent<ShadowFiendBodyController>();
            if (!controller)
            {
                ShadowFiendPlugin.Log.LogError("ShadowFiend body has no ShadowFiendBodyController; items were not installed.");
                return;
            }

            var slot = bodyPrefab.AddComponent<GenericSkill>();
            if (!slot)
            {
                ShadowFiendPlugin.Log.LogError("Could not add the item skill slot to the prefab.");
                return;
            }
            slot.skillName = SlotName;
            slot.loadoutTitleToken = TitleToken;
            slot.hideInCharacterSelect = false;
            slot.hideInLoadoutSelect = false;
            // Selected reads the choice through this reference, so the slot must be stored on the
            // controller.
            controller.item = slot;

            // The name tokens follow one pattern: for example, "DAEDALUS" gives
            // "SHADOWFIEND_ITEM_DAEDALUS_NAME" and "SHADOWFIEND_ITEM_DAEDALUS_DESC".
            None = Create("NONE", "ShadowFiendItemNone", ShadowFiendAssets.PassiveIcon);
            Daedalus = Create("DAEDALUS", "ShadowFiendItemDaedalus", ShadowFiendAssets.DaedalusIcon);
            YashaKaya = Create("YASHA_KAYA", "ShadowFiendItemYashaKaya", ShadowFiendAssets.YashaKayaIcon);

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "ShadowFiendItemFamily";
            // This order fixes the variant indices (None 0, Daedalus 1, YashaKaya 2), and
            // defaultVariantIndex 0 makes None the default.
            SkillDef[] defs = { None, Daedalus, YashaKaya };
            var variants = new SkillFamily.Variant[defs.Length];
            for (int i = 0; i < defs.Length; i++)
                variants[i] = new SkillFamily.Variant { skillDef = defs[i], unlockableDef = null, viewableNode = new ViewablesCatalog.Node(defs[i].skillNameToken, false, null) };
            family.variants = variants;
            family.defaultVariantIndex = 0;
            AssignFamily(slot, family);
            ShadowFiendSkills.SkillFamilies.Add(family);
            ShadowFiendPlugin.Log.LogInfo("ShadowFiend item slot installed: None, Daedalus, Yasha and Kaya.");
        }

        private static void AssignFamily(GenericSkill slot, SkillFamily family)
        {
            // If the field was not found, the slot is left without a family and only an error is
            // logged.
            if (SkillFamilyField != null) SkillFamilyField.SetValue(slot, family);
            else ShadowFiendPlugin.Log.LogError("Could not find GenericSkill._skillFamily; item assignment failed.");
        }

        private static SkillDef Create(string token, string skillName, Sprite icon)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = skillName;
            def.skillName = skillName;
            def.skillNameToken = "SHADOWFIEND_ITEM_" + token + "_NAME";
            def.skillDescriptionToken = "SHADOWFIEND_ITEM_" + token + "_DESC";
            def.icon = icon;
            // The def is only a marker for the loadout choice: it activates Idle, consumes no
            // stock, has no recharge, hides its cooldown and stock, and sets
            // suppressSkillActivation.
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Body";
            def.interruptPriority = InterruptPriority.PrioritySkill;
            def.baseMaxStock = 1;
            def.baseRechargeInterval = 0f;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 0;
            def.fullRestockOnAssign = true;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.isCombatSkill = false;
            def.hideCooldown = true;
            def.hideStockCount = true;
            def.suppressSkillActivation = true;
            ShadowFiendSkills.SkillDefs.Add(def);
            return def;
        }
    }
}
