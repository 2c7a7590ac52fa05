/*
 * Binds every tunable of the mod to a BepInEx config file: body stats, the soul passive, the four
 * skills, two items and audio. The constructor runs once and stores each returned ConfigEntry in a
 * readonly field. Other code reads .Value when it needs a setting, as the combat code does for the
 * Daedalus chance and the Yasha and Kaya multiplier. Each Bind call takes a section, a key, a
 * default and a description. Where a ConfigDescription carries an AcceptableValueRange, BepInEx
 * keeps the value inside that range.
 */
using BepInEx.Configuration;

namespace ShadowFiendMod
{
    /// <summary>
    /// Entries are identified by section and key string, not by field name, so renaming a key or
    /// section leaves saved values behind and falls back to the default.
    /// </summary>
    internal sealed class ShadowFiendConfig
    {
        public readonly ConfigEntry<float> BaseHealth;
        public readonly ConfigEntry<float> LevelHealth;
        public readonly ConfigEntry<float> BaseDamage;
        public readonly ConfigEntry<float> LevelDamage;
        public readonly ConfigEntry<float> BaseArmor;
        public readonly ConfigEntry<float> BaseMoveSpeed;
        public readonly ConfigEntry<int> KillsPerSoul;
        public readonly ConfigEntry<int> MaxSouls;
        public readonly ConfigEntry<float> DamagePerSoul;
        public readonly ConfigEntry<float> AuraRadius;
        public readonly ConfigEntry<float> AuraArmorBase;
        /// <summary>
        /// Per its description, every two souls add this much armor reduction on top of
        /// AuraArmorBase; with the defaults 5 and 1, twenty souls give 5 + 10 × 1 = 15.
        /// </summary>
        public readonly ConfigEntry<float> AuraArmorPerTwoSouls;
        public readonly ConfigEntry<float> PrimaryCoefficient;
        public readonly ConfigEntry<float> PrimaryRange;
        public readonly ConfigEntry<float> PrimaryCooldown;
        public readonly ConfigEntry<float> RazeRadius;
        public readonly ConfigEntry<float> RazeCoefficient;
        public readonly ConfigEntry<float> RazeAttackDamageFraction;
        public readonly ConfigEntry<int> RazeCharges;
        public readonly ConfigEntry<float> RazeCooldown;
        public readonly ConfigEntry<float> RazeRange;
        public readonly ConfigEntry<float> FrenzySpeedBonus;
        public readonly ConfigEntry<float> FrenzyAttackSpeedBonus;
        public readonly ConfigEntry<float> FrenzyDuration;
        public readonly ConfigEntry<float> FrenzyCooldown;
        public readonly ConfigEntry<float> RequiemRadius;
        public readonly ConfigEntry<float> RequiemCoefficient;
        public readonly ConfigEntry<float> RequiemPerSoulCoefficient;
        public readonly ConfigEntry<float> RequiemCooldown;
        public readonly ConfigEntry<float> RequiemFearDuration;
        public readonly ConfigEntry<float> RequiemCastDelay;
        public readonly ConfigEntry<float> DaedalusCritChance;
        public readonly ConfigEntry<float> DaedalusCritMultiplier;
        public readonly ConfigEntry<float> YashaKayaSpellMultiplier;
        public readonly ConfigEntry<float> SoundVolume;
        public readonly ConfigEntry<float> SoundPrimaryVolume;
        public readonly ConfigEntry<float> SoundSkillVolume;
        public readonly ConfigEntry<float> SoundMaxDistance;

        public ShadowFiendConfig(ConfigFile cfg)
        {
            // A plain string description carries no range, so entries bound this way accept any
            // float the file holds.
            BaseHealth = cfg.Bind("Body", "BaseHealth", 130f, "Базовое здоровье Шэдоу Фиенда.");
            LevelHealth = cfg.Bind("Body", "LevelHealth", 36f, "Прирост здоровья за уровень.");
            BaseDamage = cfg.Bind("Body", "BaseDamage", 14f, "Базовый урон.");
            LevelDamage = cfg.Bind("Body", "LevelDamage", 2.8f, "Прирост урона за уровень.");
            BaseArmor = cfg.Bind("Body", "BaseArmor", 0f, "Базовая броня.");
            BaseMoveSpeed = cfg.Bind("Body", "BaseMoveSpeed", 7f, "Базовая скорость передвижения.");

            // This overload attaches an AcceptableValueRange, which keeps the kill count between 1
            // and 1000, so at least one kill is always needed per soul.
            KillsPerSoul = cfg.Bind("Passive.Necromastery", "KillsPerSoul", 10,
                new ConfigDescription("Сколько убийств даёт одну душу.", new AcceptableValueRange<int>(1, 1000)));
            MaxSouls = cfg.Bind("Passive.Necromastery", "MaxSouls", 20,
                new ConfigDescription("Максимальное число душ.", new AcceptableValueRange<int>(1, 200)));
            // Limited to 0..2 per soul; at 0.1 with the default cap of 20 souls, the description
            // implies +200% in total.
            DamagePerSoul = cfg.Bind("Passive.Necromastery", "DamagePerSoul", 0.1f,
                new ConfigDescription("Прибавка к урону от атак за каждую душу (0.10 = +10%).", new AcceptableValueRange<float>(0f, 2f)));
            AuraRadius = cfg.Bind("Passive.Necromastery", "AuraRadius", 20f, "Радиус ауры, снижающей броню врагов, м.");
            AuraArmorBase = cfg.Bind("Passive.Necromastery", "AuraArmorBase", 5f, "Базовое снижение брони врагов в ауре.");
            AuraArmorPerTwoSouls = cfg.Bind("Passive.Necromastery", "AuraArmorPerTwoSouls", 1f, "Дополнительное снижение брони за каждые 2 души.");

            // Keys such as DamageCoefficient, Range and Cooldown repeat across sections, which is
            // allowed because the section is part of each entry's identity.
            PrimaryCoefficient = cfg.Bind("Skills.Primary", "DamageCoefficient", 1f, "Урон ЛКМ в долях базового урона (1 = 100%).");
            PrimaryRange = cfg.Bind("Skills.Primary", "Range", 250f, "Дальность атаки, м.");
            PrimaryCooldown = cfg.Bind("Skills.Primary", "Cooldown", 0.85f, "Перезарядка между атаками, сек. Не меньше длительности анимации замаха.");

            RazeRadius = cfg.Bind("Skills.Shadowraze", "Radius", 10f, "Радиус Шадоурейза, м.");
            RazeCoefficient = cfg.Bind("Skills.Shadowraze", "DamageCoefficient", 2f, "Урон Шадоурейза в долях базового урона (2 = 200%).");
            // Per its description, this fraction counts souls, unlike the base coefficient above
            // it.
            RazeAttackDamageFraction = cfg.Bind("Skills.Shadowraze", "AttackDamageFraction", 1f, "Дополнительный урон от обычной атаки в долях урона (1 = +100%, с учётом душ).");
            RazeCharges = cfg.Bind("Skills.Shadowraze", "Charges", 3,
                new ConfigDescription("Количество зарядов Шадоурейза.", new AcceptableValueRange<int>(1, 20)));
            // Per its description, this single cooldown covers all charges rather than each charge
            // separately.
            RazeCooldown = cfg.Bind("Skills.Shadowraze", "Cooldown", 13f, "Общая перезарядка всех зарядов, сек.");
            RazeRange = cfg.Bind("Skills.Shadowraze", "Range", 120f, "Максимальная дальность выбора точки, м.");

            // The field name differs from the stored key: FrenzySpeedBonus is saved as
            // MoveSpeedBonus under Skills.PresenceOfTheDarkLord, and FrenzyAttackSpeedBonus
            // likewise as AttackSpeedBonus.
            FrenzySpeedBonus = cfg.Bind("Skills.PresenceOfTheDarkLord", "MoveSpeedBonus", 0.5f,
                new ConfigDescription("Прибавка к скорости передвижения (0.50 = +50%).", new AcceptableValueRange<float>(0f, 3f)));
            FrenzyAttackSpeedBonus = cfg.Bind("Skills.PresenceOfTheDarkLord", "AttackSpeedBonus", 1f,
                new ConfigDescription("Прибавка к скорости атаки (1.0 = +100%).", new AcceptableValueRange<float>(0f, 5f)));
            FrenzyDuration = cfg.Bind("Skills.PresenceOfTheDarkLord", "Duration", 7f, "Длительность усиления, сек.");
            FrenzyCooldown = cfg.Bind("Skills.PresenceOfTheDarkLord", "Cooldown", 15f, "Перезарядка, сек.");

            RequiemRadius = cfg.Bind("Skills.RequiemOfSouls", "Radius", 30f, "Радиус волны, м.");
            RequiemCoefficient = cfg.Bind("Skills.RequiemOfSouls", "DamageCoefficient", 10f, "Базовый урон в долях базового урона (10 = 1000%).");
            // Per the descriptions, the wave's damage is the base coefficient plus this amount for
            // each soul.
            RequiemPerSoulCoefficient = cfg.Bind("Skills.RequiemOfSouls", "PerSoulCoefficient", 1f, "Дополнительный урон за каждую душу (1 = +100%).");
            RequiemCooldown = cfg.Bind("Skills.RequiemOfSouls", "Cooldown", 30f, "Перезарядка, сек.");
            RequiemFearDuration = cfg.Bind("Skills.RequiemOfSouls", "FearDuration", 2.5f, "Длительность страха/оглушения, сек.");
            // Limited to 0..3 seconds; zero means no delay between the cast and the wave.
            RequiemCastDelay = cfg.Bind("Skills.RequiemOfSouls", "CastDelay", 0.55f,
                new ConfigDescription("Задержка между кастом и срабатыванием волны, сек (как замах в оригинале).", new AcceptableValueRange<float>(0f, 3f)));

            // Limited to 0..1 and compared against Random.value in RollDaedalus, so 0.5 triggers
            // on about half of bolts, 1 triggers on every bolt and 0 never triggers.
            DaedalusCritChance = cfg.Bind("Items.Daedalus", "CritChance", 0.5f,
                new ConfigDescription("Шанс, что атака нанесёт двойной урон (0.5 = 50%).", new AcceptableValueRange<float>(0f, 1f)));
            // Has no range, so any float is used as the multiplier when Daedalus triggers.
            DaedalusCritMultiplier = cfg.Bind("Items.Daedalus", "CritMultiplier", 2f, "Множитель урона при срабатывании.");
            // SpellMultiplier returns this value, so it scales Raze and Requiem but not the
            // primary bolt.
            YashaKayaSpellMultiplier = cfg.Bind("Items.YashaAndKaya", "SpellMultiplier", 1.5f, "Множитель урона Шадоурейза и Реквиема.");

            // Per the descriptions, PrimaryVolume and SkillVolume are multipliers on top of this
            // overall volume, so primary sounds default to 0.45 × 0.8 = 0.36.
            SoundVolume = cfg.Bind("Audio", "EffectVolume", 0.45f,
                new ConfigDescription("Общая громкость всех звуков Шэдоу Фиенда. 0 — выключено, 1 — оригинальная громкость Dota.", new AcceptableValueRange<float>(0f, 1f)));
            SoundPrimaryVolume = cfg.Bind("Audio", "PrimaryVolume", 0.8f,
                new ConfigDescription("Множитель громкости звуков ЛКМ.", new AcceptableValueRange<float>(0f, 1f)));
            SoundSkillVolume = cfg.Bind("Audio", "SkillVolume", 1f,
                new ConfigDescription("Множитель громкости звуков умений.", new AcceptableValueRange<float>(0f, 1f)));
            // Limited to 10..200 metres, the distance beyond which skill sounds are described as
            // barely audible.
            SoundMaxDistance = cfg.Bind("Audio", "MaxDistance", 65f,
                new ConfigDescription("Расстояние в метрах, дальше которого звуки умений почти не слышны.", new AcceptableValueRange<float>(10f, 200f)));
        }
    }
}
