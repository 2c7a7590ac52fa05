using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ShadowFiendMod
{
    internal static class ShadowFiendSkills
    {
        /// <summary>
        /// Every SkillDef made by Create and every SkillFamily made by Assign is kept in these
        /// lists, including families whose slot assignment failed.
        /// </summary>
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();

        /// <summary>
        /// The four entity state types the skill defs activate, in slot order: primary, secondary,
        /// utility, special.
        /// </summary>
        internal static readonly Type[] EntityStateTypes =
        {
            typeof(States.ShadowFiendBolt),
            typeof(States.ShadowFiendShadowraze),
            typeof(States.ShadowFiendFrenzy),
            typeof(States.ShadowFiendRequiem)
        };

        /// <summary>
        /// GenericSkill keeps its family in a non-public field, so it is set by reflection. If a
        /// game build renames the field, this is null and Assign only logs.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Returns without installing anything when the prefab has no SkillLocator, so no defs or
        /// families are created.
        /// </summary>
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
            // A configured value below 1 still gives one charge.
            int charges = Mathf.Max(1, cfg.RazeCharges.Value);
            raze.baseMaxStock = charges;
            // Restocking the full charge count lets one recharge interval refill every charge,
            // which makes the cooldown shared.
            raze.rechargeStock = charges;
            raze.fullRestockOnAssign = true;
            raze.dontAllowPastMaxStocks = true;
            // Using a charge does not restart a recharge that is already running.
            raze.resetCooldownTimerOnUse = false;
            raze.attackSpeedBuffsRestockSpeed = false;

            var frenzy = Create("FRENZY", "ShadowFiendFrenzy", ShadowFiendAssets.FrenzyIcon,
                typeof(States.ShadowFiendFrenzy), "Weapon",
                cfg.FrenzyCooldown.Value, false, null);

            var requiem = Create("REQUIEM", "ShadowFiendRequiem", ShadowFiendAssets.RequiemIcon,
                typeof(States.ShadowFiendRequiem), "Weapon",
                cfg.RequiemCooldown.Value, false, new[] { "KEYWORD_STUNNING" });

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
            // Only the primary can be interrupted by anything and can fire while the key is held.
            // The other skills need a fresh press.
            def.interruptPriority = primary
                ? EntityStates.InterruptPriority.Any
                : EntityStates.InterruptPriority.Skill;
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
            // Null and empty keyword arrays leave the def's keyword tokens at their default.
            if (keywords != null && keywords.Length > 0)
            {
                def.keywordTokens = keywords;
            }
            SkillDefs.Add(def);
            return def;
        }

        /// <summary>
        /// Wraps one def in a single-variant family and puts it in the slot. A missing slot or def
        /// is skipped silently.
        /// </summary>
        private static void Assign(GenericSkill slot, SkillDef def)
        {
            if (!slot || !def)
            {
                return;
            }
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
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

    /// <summary>
    /// Soul state lives on the master, not the body, so it survives body respawns.
    /// </summary>
    internal static class ShadowFiendSouls
    {
        // How long an armour shred lingers after its carrier leaves the aura
        internal const float AuraRefreshDuration = 0.6f;

        // ---------------------------------------------------- soul storage ---

        internal static ShadowFiendMasterController State(RoR2.CharacterBody body)
        {
            if (!body || !body.master)
            {
                return null;
            }
            return State(body.master);
        }

        /// <summary>
        /// Adds the controller the first time it is needed. The result is null only when the master
        /// is missing.
        /// </summary>
        internal static ShadowFiendMasterController State(RoR2.CharacterMaster master)
        {
            if (!master)
            {
                return null;
            }
            var controller = master.GetComponent<ShadowFiendMasterController>();
            if (!controller)
            {
                controller = master.gameObject.AddComponent<ShadowFiendMasterController>();
            }
            return controller;
        }

        internal static int Count(RoR2.CharacterBody body)
        {
            var controller = State(body);
            return controller ? controller.souls : 0;
        }

        /// <summary>
        /// Returns the bonus fraction, not a factor. For example, 10 souls with DamagePerSoul 0.02
        /// gives 0.2, and no souls gives 0.
        /// </summary>
        internal static float DamageBonus(RoR2.CharacterBody body)
        {
            var cfg = ShadowFiendPlugin.Cfg;
            int souls = Count(body);
            return souls <= 0 ? 0f : souls * cfg.DamagePerSoul.Value;
        }

        // How much armour Presence of the Dark Lord currently strips from its carrier
        internal static float AuraArmorReduction(RoR2.CharacterBody owner)
        {
            var cfg = ShadowFiendPlugin.Cfg;
            int souls = Count(owner);
            // Only whole pairs of souls count. For example, 5 souls with base 5 and 1 per pair
            // gives 5 + 2 × 1 = 7. With no souls only the base applies.
            return cfg.AuraArmorBase.Value + Mathf.Floor(souls / 2f) * cfg.AuraArmorPerTwoSouls.Value;
        }

        // Registers an enemy kill on the player's master: every N kills grants one soul.
        // Returns true when the soul count changed.
        internal static bool RegisterKill(RoR2.CharacterBody attacker, RoR2.CharacterMaster master)
        {
            var controller = State(master);
            if (!controller)
            {
                return false;
            }
            var cfg = ShadowFiendPlugin.Cfg;
            // killCount counts every kill, even when souls are capped.
            controller.killCount++;

            // At the cap, progress is reset so kills made there are not banked toward later souls.
            if (controller.souls >= cfg.MaxSouls.Value)
            {
                controller.killProgress = 0;
                return false;
            }

            // A configured value below 1 is treated as 1, so every kill then grants a soul.
            int killsPerSoul = Mathf.Max(1, cfg.KillsPerSoul.Value);
            controller.killProgress++;
            if (controller.killProgress < killsPerSoul)
            {
                return false;
            }

            controller.killProgress = 0;
            controller.souls = Mathf.Min(controller.souls + 1, cfg.MaxSouls.Value);
            // The bonus is recomputed from the total rather than added to, so it follows the
            // current DamagePerSoul.
            controller.soulDamageBonus = controller.souls * cfg.DamagePerSoul.Value;

            if (attacker)
            {
                SyncSoulDisplay(attacker, controller.souls);
                // Stats are recalculated at once so the new bonus applies without waiting for
                // another stat change.
                attacker.RecalculateStats();
            }
            return true;
        }

        // Keeps the soul count mirrored on the body as the soul buff's stack count, so the HUD
        // shows it. Runs on the server and on the body's owning client.
        internal static void SyncSoulDisplay(RoR2.CharacterBody body, int souls)
        {
            if (!body || !ShadowFiendBuffs.SoulBuff)
            {
                return;
            }
            // Buff counts are changed only where they are allowed to be: on the server, or on the
            // client that owns the body.
            if (!NetworkServer.active && !body.hasAuthority)
            {
                return;
            }
            // A count of zero or less removes the buff instead of setting a zero stack.
            if (souls <= 0)
            {
                body.RemoveBuff(ShadowFiendBuffs.SoulBuff);
            }
            else
            {
                body.SetBuffCount(ShadowFiendBuffs.SoulBuff.buffIndex, souls);
            }
        }

        // -------------------------------------------------------- aura ---

        internal static void TickAura(RoR2.CharacterBody owner)
        {
            if (!owner || !owner.healthComponent.alive)
            {
                return;
            }
            float radius = ShadowFiendPlugin.Cfg.AuraRadius.Value;
            if (radius <= 0f)
            {
                return;
            }
            float shred = AuraArmorReduction(owner);
            if (shred <= 0f)
            {
                return;
            }

            var hits = Physics.OverlapSphere(owner.corePosition, radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                var colliderComponent = hits[i];
                var hurtBox = colliderComponent ? colliderComponent.GetComponent<HurtBox>() : null;
                var health = hurtBox ? hurtBox.healthComponent : null;
                // A body with several hurtboxes is visited more than once, which only rewrites the
                // same values. The owner is skipped.
                if (!health || !health.alive || !health.body || health.body == owner)
                {
                    continue;
                }
                var hitTeam = health.body.teamComponent;
                var ownerTeam = owner.teamComponent;
                // Bodies without a team component, and bodies on the owner's team, are left alone.
                if (!hitTeam || !ownerTeam || hitTeam.teamIndex == ownerTeam.teamIndex)
                {
                    continue;
                }
                var shredComponent = health.body.GetComponent<ShadowFiendArmorShred>();
                if (!shredComponent)
                {
                    shredComponent = health.body.gameObject.AddComponent<ShadowFiendArmorShred>();
                }
                shredComponent.armorReduction = shred;
                // Each tick pushes expiry forward, so the shred persists only while ticks come
                // more often than AuraRefreshDuration. It lapses that long after the body leaves
                // the radius.
                shredComponent.expireTime = Time.time + AuraRefreshDuration;
                // The carrier's stats are rebuilt so the shred applies to its armour now.
                health.body.RecalculateStats();
            }
        }

        /// <summary>
        /// Runs on the server only. It removes shreds whose expiry has passed, and a shred expiring
        /// exactly now is removed.
        /// </summary>
        internal static void ExpireAuraShreds()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            var shreds = UnityEngine.Object.FindObjectsOfType<ShadowFiendArmorShred>();
            float now = Time.time;
            for (int i = 0; i < shreds.Length; i++)
            {
                var shred = shreds[i];
                if (!shred || shred.expireTime > now)
                {
                    continue;
                }
                // Destroy takes effect after the current frame, so the reduction is zeroed first
                // and the carrier's stats, rebuilt here, already leave it out.
                shred.armorReduction = 0f;
                shred.GetComponent<RoR2.CharacterBody>().RecalculateStats();
                UnityEngine.Object.Destroy(shred);
            }
        }
    }

    internal static class ShadowFiendTokens
    {
        internal static void Init()
        {
            var cfg = ShadowFiendPlugin.Cfg;
            // Coefficients are shown as rounded whole percentages. For example, 1.25 becomes 125
            // and 0.015 becomes 2.
            int primaryPct = Mathf.RoundToInt(cfg.PrimaryCoefficient.Value * 100f);
            int razePct = Mathf.RoundToInt(cfg.RazeCoefficient.Value * 100f);
            int frenzySpeedPct = Mathf.RoundToInt(cfg.FrenzySpeedBonus.Value * 100f);
            int frenzyAtkPct = Mathf.RoundToInt(cfg.FrenzyAttackSpeedBonus.Value * 100f);
            int requiemPct = Mathf.RoundToInt(cfg.RequiemCoefficient.Value * 100f);
            int requiemPerSoulPct = Mathf.RoundToInt(cfg.RequiemPerSoulCoefficient.Value * 100f);
            int perSoulPct = Mathf.RoundToInt(cfg.DamagePerSoul.Value * 100f);

            Add("SHADOWFIEND_NAME", "Shadow Fiend", "Шэдоу Фиенд");
            Add("SHADOWFIEND_SUBTITLE", "Nevermore", "Невермор");
            Add("SHADOWFIEND_DESCRIPTION",
                "Shadow Fiend is a soul-collecting caster who grows stronger with every kill, tearing armour off everything around him." +
                "\n\n<style=cSub>< ! > " +
                "Necromastery: every " + cfg.KillsPerSoul.Value + " kills grants a soul (max " + cfg.MaxSouls.Value + "). Each soul adds +" +
                perSoulPct + "% attack damage. Enemies within " + cfg.AuraRadius.Value + "m lose " + cfg.AuraArmorBase.Value + " armour, plus " +
                cfg.AuraArmorPerTwoSouls.Value + " for every 2 souls." +
                "\n\n< ! > " +
                "Soul Bolt: fire a soul projectile up to " + cfg.PrimaryRange.Value + "m away for " + primaryPct + "% damage." +
                "\n\n< ! > " +
                "Shadowraze: blast a " + cfg.RazeRadius.Value + "m area at the aimed point for " + razePct + "% damage. " +
                cfg.RazeCharges.Value + " charges, " + cfg.RazeCooldown.Value + "s shared cooldown." +
                "\n\n< ! > " +
                "Presence of the Dark Lord: +" + frenzySpeedPct + "% movement speed and +" + frenzyAtkPct + "% attack speed for " +
                cfg.FrenzyDuration.Value + "s." +
                "\n\n< ! > " +
                "Requiem of Souls: release a " + cfg.RequiemRadius.Value + "m soul wave for " + requiemPct + "% damage plus " +
                requiemPerSoulPct + "% per soul, stunning everything it touches.</style>",

                "Шэдоу Фиенд — колдун, собирающий души: с каждым убийством он становится сильнее и сдирает броню со всего вокруг." +
                "\n\n<style=cSub>< ! > " +
                "Некромастери: каждые " + cfg.KillsPerSoul.Value + " убийств дают душу (максимум " + cfg.MaxSouls.Value + "). Каждая душа даёт +" +
                perSoulPct + "% к урону от атак. Враги в радиусе " + cfg.AuraRadius.Value + "м теряют " + cfg.AuraArmorBase.Value + " брони и ещё " +
                cfg.AuraArmorPerTwoSouls.Value + " за каждые 2 души." +
                "\n\n< ! > " +
                "Поток души: снаряд урона на дистанцию до " + cfg.PrimaryRange.Value + "м на " + primaryPct + "% урона." +
                "\n\n< ! > " +
                "Шадоурейз: взрыв в точке прицела радиусом " + cfg.RazeRadius.Value + "м на " + razePct + "% урона. " +
                cfg.RazeCharges.Value + " заряда, общая перезарядка " + cfg.RazeCooldown.Value + "с." +
                "\n\n< ! > " +
                "Присутствие Тёмного Лорда: +" + frenzySpeedPct + "% к скорости передвижения и +" + frenzyAtkPct + "% к скорости атаки на " +
                cfg.FrenzyDuration.Value + "с." +
                "\n\n< ! > " +
                "Реквием душ: волна душ радиусом " + cfg.RequiemRadius.Value + "м на " + requiemPct + "% урона плюс " +
                requiemPerSoulPct + "% за каждую душу, оглушая всех на пути.</style>");

            Add("SHADOWFIEND_OUTRO_FLAVOR", "...and so the souls he gathered were finally his to keep.",
                "...и души, что он собрал, наконец стали его навсегда.");
            Add("SHADOWFIEND_OUTRO_FAILURE", "...and so the last of his souls scattered into the dark.",
                "...и последние его души растворились во тьме.");

            Add("SHADOWFIEND_PASSIVE_NAME", "Necromastery", "Некромастери");
            Add("SHADOWFIEND_PASSIVE_DESC",
                "Every " + cfg.KillsPerSoul.Value + " kills grants a soul, up to " + cfg.MaxSouls.Value + ". Each soul adds +" +
                perSoulPct + "% attack damage. Enemies within " + cfg.AuraRadius.Value + "m lose " + cfg.AuraArmorBase.Value +
                " armour, plus an extra " + cfg.AuraArmorPerTwoSouls.Value + " per 2 souls.",
                "Каждые " + cfg.KillsPerSoul.Value + " убийств дают душу, максимум " + cfg.MaxSouls.Value + ". Каждая душа даёт +" +
                perSoulPct + "% к урону от атак. Враги в радиусе " + cfg.AuraRadius.Value + "м теряют " + cfg.AuraArmorBase.Value +
                " брони и ещё " + cfg.AuraArmorPerTwoSouls.Value + " за каждые 2 души.");

            Add("SHADOWFIEND_PRIMARY_NAME", "Soul Bolt", "Поток души");
            Add("SHADOWFIEND_PRIMARY_DESC",
                "Fire a soul projectile up to " + cfg.PrimaryRange.Value + "m away for " + primaryPct + "% damage.",
                "Выстрелите снарядом души на расстояние до " + cfg.PrimaryRange.Value + "м, нанося " + primaryPct + "% урона.");

            Add("SHADOWFIEND_RAZE_NAME", "Shadowraze", "Шадоурейз");
            Add("SHADOWFIEND_RAZE_DESC",
                "Blast a " + cfg.RazeRadius.Value + "m area at the aimed point for " + razePct + "% damage. Has " +
                cfg.RazeCharges.Value + " charges with a shared " + cfg.RazeCooldown.Value + "s cooldown.",
                "Взорвите область радиусом " + cfg.RazeRadius.Value + "м в точке прицела на " + razePct + "% урона. " +
                cfg.RazeCharges.Value + " заряда с общей перезарядкой " + cfg.RazeCooldown.Value + "с.");

            Add("SHADOWFIEND_FRENZY_NAME", "Presence of the Dark Lord", "Присутствие Тёмного Лорда");
            Add("SHADOWFIEND_FRENZY_DESC",
                "Gain +" + frenzySpeedPct + "% movement speed and +" + frenzyAtkPct + "% attack speed for " +
                cfg.FrenzyDuration.Value + "s.",
                "Получите +" + frenzySpeedPct + "% к скорости передвижения и +" + frenzyAtkPct + "% к скорости атаки на " +
                cfg.FrenzyDuration.Value + "с.");

            Add("SHADOWFIEND_REQUIEM_NAME", "Requiem of Souls", "Реквием душ");
            Add("SHADOWFIEND_REQUIEM_DESC",
                "Release a " + cfg.RequiemRadius.Value + "m wave of souls for " + requiemPct + "% damage plus " +
                requiemPerSoulPct + "% for every soul collected. Stuns enemies hit.",
                "Выпустите волну душ радиусом " + cfg.RequiemRadius.Value + "м на " + requiemPct + "% урона плюс " +
                requiemPerSoulPct + "% за каждую собранную душу. Оглушает задетых врагов.");

            Add("SHADOWFIEND_SOULS_NAME", "Souls", "Души");
            Add("SHADOWFIEND_SOULS_DESC", "Souls collected through Necromastery.", "Души, собранные через Некромастери.");

            Add("SHADOWFIEND_FRENZY_BUFF_NAME", "Dark Lord's Presence", "Присутствие Тёмного Лорда");
            Add("SHADOWFIEND_FRENZY_BUFF_DESC", "Movement and attack speed increased.",
                "Скорость передвижения и атаки увеличены.");
            Add("SHADOWFIEND_ARMOR_SHRED_NAME", "Armour Shredded", "Броня разрушена");
            Add("SHADOWFIEND_ARMOR_SHRED_DESC", "Armour reduced by Presence of the Dark Lord.",
                "Броня снижена Присутствием Тёмного Лорда.");

            Add("SHADOWFIEND_SKIN_ARCANA", "Demon Eater", "Пожиратель демонов");

            Add("SHADOWFIEND_ITEM_TITLE", "Exclusive Item", "Эксклюзивный предмет");
            int daedalusPct = Mathf.RoundToInt(cfg.DaedalusCritChance.Value * 100f);
            // The crit multiplier is shown rounded to a whole number. For example, 2.4 is shown as
            // 2.
            int daedalusMult = Mathf.RoundToInt(cfg.DaedalusCritMultiplier.Value);
            int yashaKayaPct = Mathf.RoundToInt(cfg.YashaKayaSpellMultiplier.Value * 100f);

            Add("SHADOWFIEND_ITEM_NONE_NAME", "No Item", "Без предмета");
            Add("SHADOWFIEND_ITEM_NONE_DESC", "Play the Shadow Fiend without a starting item.",
                "Играйте за Шэдоу Фиенда без стартового предмета.");

            Add("SHADOWFIEND_ITEM_DAEDALUS_NAME", "Daedalus", "Дедал");
            Add("SHADOWFIEND_ITEM_DAEDALUS_DESC",
                daedalusPct + "% of attacks deal " + daedalusMult + "x damage.",
                daedalusPct + "% атак наносят урон в " + daedalusMult + " раза больше.");

            Add("SHADOWFIEND_ITEM_YASHA_KAYA_NAME", "Yasha and Kaya", "Яша и Кая");
            Add("SHADOWFIEND_ITEM_YASHA_KAYA_DESC",
                "Shadowraze and Requiem of Souls damage increased by " + yashaKayaPct + "%.",
                "Урон Шадоурейза и Реквиема душ увеличен на " + yashaKayaPct + "%.");
        }

        /// <summary>
        /// Registers the same token for both the en and ru languages.
        /// </summary>
        private static void Add(string token, string english, string russian)
        {
            LanguageAPI.Add(token, english, "en");
            LanguageAPI.Add(token, russian, "ru");
        }
    }
}
