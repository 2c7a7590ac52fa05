/*
 * Registers every display string for the survivor, its passive, skills, buffs, skin and item
 * variants in both English and Russian through R2API's LanguageAPI. Each number in the text is
 * read from the plug-in's config entries once, when Init runs, and concatenated into the strings.
 * A config value changed afterwards therefore does not change the text. Init needs
 * ShadowFiendPlugin.Cfg to be bound already. Fractional coefficients are turned into whole
 * percentages first, so the English and Russian lines always show the same numbers.
 */
using R2API;
using UnityEngine;

namespace ShadowFiendMod
{
    internal static class ShadowFiendTokens
    {
        internal static void Init()
        {
            // Every Value read below is copied into a string at this point, so this is the only
            // moment the text follows the config.
            var cfg = ShadowFiendPlugin.Cfg;
            // Coefficients are shown as rounded whole percentages. For example, 1.25 becomes 125
            // and 0.015 becomes 2.
            int primaryPct = Mathf.RoundToInt(cfg.PrimaryCoefficient.Value * 100f);
            // Shadowraze's coefficient uses the same rounding, so 2.5 shows as 250%.
            int razePct = Mathf.RoundToInt(cfg.RazeCoefficient.Value * 100f);
            // Both Frenzy bonuses are fractions, so 0.3 is shown as +30%.
            int frenzySpeedPct = Mathf.RoundToInt(cfg.FrenzySpeedBonus.Value * 100f);
            int frenzyAtkPct = Mathf.RoundToInt(cfg.FrenzyAttackSpeedBonus.Value * 100f);
            // The base coefficient and the per-soul coefficient of Requiem are kept apart because
            // the text shows them as two separate numbers.
            int requiemPct = Mathf.RoundToInt(cfg.RequiemCoefficient.Value * 100f);
            int requiemPerSoulPct = Mathf.RoundToInt(cfg.RequiemPerSoulCoefficient.Value * 100f);
            int perSoulPct = Mathf.RoundToInt(cfg.DamagePerSoul.Value * 100f);

            Add("SHADOWFIEND_NAME", "Shadow Fiend", "Шэдоу Фиенд");
            Add("SHADOWFIEND_SUBTITLE", "Nevermore", "Невермор");
            // The survivor description repeats, in one block, the same figures as the separate
            // passive and skill tokens below. Any wording change has to be made in both places and
            // in both languages. Everything after the first paragraph sits inside one cSub style
            // tag, which is closed at the very end of each language's string.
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

            // The two outro tokens are fixed text with no config values.
            Add("SHADOWFIEND_OUTRO_FLAVOR", "...and so the souls he gathered were finally his to keep.",
                "...и души, что он собрал, наконец стали его навсегда.");
            Add("SHADOWFIEND_OUTRO_FAILURE", "...and so the last of his souls scattered into the dark.",
                "...и последние его души растворились во тьме.");

            Add("SHADOWFIEND_PASSIVE_NAME", "Necromastery", "Некромастери");
            // The English and Russian versions take their values in the same order: kills per
            // soul, max souls, percent per soul, aura radius, base armour loss, then armour loss
            // per two souls.
            Add("SHADOWFIEND_PASSIVE_DESC",
                "Every " + cfg.KillsPerSoul.Value + " kills grants a soul, up to " + cfg.MaxSouls.Value + ". Each soul adds +" +
                perSoulPct + "% attack damage. Enemies within " + cfg.AuraRadius.Value + "m lose " + cfg.AuraArmorBase.Value +
                " armour, plus an extra " + cfg.AuraArmorPerTwoSouls.Value + " per 2 souls.",
                "Каждые " + cfg.KillsPerSoul.Value + " убийств дают душу, максимум " + cfg.MaxSouls.Value + ". Каждая душа даёт +" +
                perSoulPct + "% к урону от атак. Враги в радиусе " + cfg.AuraRadius.Value + "м теряют " + cfg.AuraArmorBase.Value +
                " брони и ещё " + cfg.AuraArmorPerTwoSouls.Value + " за каждые 2 души.");

            Add("SHADOWFIEND_PRIMARY_NAME", "Soul Bolt", "Поток души");
            // Range and percentage come from the same entries as the matching paragraph of the
            // survivor description.
            Add("SHADOWFIEND_PRIMARY_DESC",
                "Fire a soul projectile up to " + cfg.PrimaryRange.Value + "m away for " + primaryPct + "% damage.",
                "Выстрелите снарядом души на расстояние до " + cfg.PrimaryRange.Value + "м, нанося " + primaryPct + "% урона.");

            Add("SHADOWFIEND_RAZE_NAME", "Shadowraze", "Шадоурейз");
            // Charges and cooldown are printed as their raw config values, with no rounding.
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
            // The per-soul percentage is printed on its own; the text does not multiply it by any
            // soul count.
            Add("SHADOWFIEND_REQUIEM_DESC",
                "Release a " + cfg.RequiemRadius.Value + "m wave of souls for " + requiemPct + "% damage plus " +
                requiemPerSoulPct + "% for every soul collected. Stuns enemies hit.",
                "Выпустите волну душ радиусом " + cfg.RequiemRadius.Value + "м на " + requiemPct + "% урона плюс " +
                requiemPerSoulPct + "% за каждую собранную душу. Оглушает задетых врагов.");

            Add("SHADOWFIEND_SOULS_NAME", "Souls", "Души");
            Add("SHADOWFIEND_SOULS_DESC", "Souls collected through Necromastery.", "Души, собранные через Некромастери.");

            // These names and descriptions belong to the Frenzy and armour-shred buffs and carry
            // no numbers.
            Add("SHADOWFIEND_FRENZY_BUFF_NAME", "Dark Lord's Presence", "Присутствие Тёмного Лорда");
            Add("SHADOWFIEND_FRENZY_BUFF_DESC", "Movement and attack speed increased.",
                "Скорость передвижения и атаки увеличены.");
            Add("SHADOWFIEND_ARMOR_SHRED_NAME", "Armour Shredded", "Броня разрушена");
            Add("SHADOWFIEND_ARMOR_SHRED_DESC", "Armour reduced by Presence of the Dark Lord.",
                "Броня снижена Присутствием Тёмного Лорда.");

            // The arcana skin's display name, registered like every other token.
            Add("SHADOWFIEND_SKIN_ARCANA", "Demon Eater", "Пожиратель демонов");

            Add("SHADOWFIEND_ITEM_TITLE", "Exclusive Item", "Эксклюзивный предмет");
            // Crit chance is a fraction turned into a whole percentage, so 0.15 shows as 15.
            int daedalusPct = Mathf.RoundToInt(cfg.DaedalusCritChance.Value * 100f);
            // The crit multiplier is shown rounded to a whole number. For example, 2.4 is shown as
            // 2.
            int daedalusMult = Mathf.RoundToInt(cfg.DaedalusCritMultiplier.Value);
            // The spell bonus is multiplied by 100 and rounded, so 0.25 shows as "increased by
            // 25%".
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
            // Only "en" and "ru" are registered, and both calls use the same token key.
            LanguageAPI.Add(token, english, "en");
            LanguageAPI.Add(token, russian, "ru");
        }
    }
}
