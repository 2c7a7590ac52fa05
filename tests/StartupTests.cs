/*
 * Covers the plugin's start-up and teardown: it logs completion, registers the survivor with four
 * skills and an item slot, writes a config file whose edits reach body stats and skill text, and
 * fills English and Russian text with configured numbers. The destroy test expects the plugin to
 * remove its hooks, so kills stop feeding the soul counter once it is gone.
 */
using System.IO;
using System.Linq;
using RoR2;
using ShadowFiendMod;
using UnityEngine;
using Xunit;

namespace ShadowFiend.Tests
{
    public class StartupTests
    {
        [Fact]
        public void PluginLoadsAndItsHooksComeOffWhenDestroyed()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 1");
            // Building the Session loads the plugin, so the completion message is already in the
            // output.
            Assert.Contains("ShadowFiend bootstrap complete.", s.Output);
            s.Run("spawn", "enemy 0 10 1 0", "enemy 0 20 1 0", "press primary", "wait 1");
            var souls = s.Host.Master.GetComponent<ShadowFiendMasterController>();
            // The bolt kills only the nearer enemy, and at one kill per soul that gives one soul.
            Assert.Equal(1, souls.souls);

            Object.Destroy(s.Host.Plugin);
            // Ending the frame lets the destruction take effect before the next bolt is fired.
            EngineHost.EndFrame();
            s.Run("press primary", "wait 1");
            Assert.False(s.Host.Enemies[1].healthComponent.alive);
            // The second enemy still dies, but with the hooks gone its kill is not counted.
            Assert.Equal(1, souls.killCount);
        }

        [Fact]
        public void EditedConfigReachesStatsAndDescriptionAndDefaultsAreWritten()
        {
            using var s = new Session("Body.BaseDamage = 20", "Skills.Primary.DamageCoefficient = 1.5", "Passive.Necromastery.MaxSouls = 999");
            s.Run("spawn");
            Assert.Equal(20f, s.Host.Player.damage);
            // The description picks up the edited coefficient, showing it as 150%.
            Assert.Contains("Soul Bolt: fire a soul projectile up to 250m away for 150% damage.", s.Run("text en"));
            // The config file on disk must hold every section, including keys the session did not
            // set.
            var file = File.ReadAllText(s.ConfigPath);
            Assert.Contains("MaxSouls = 200", file);
            Assert.Contains("BaseHealth = 130", file);
            Assert.Contains("[Skills.RequiemOfSouls]", file);
        }

        [Fact]
        public void TextComesInEnglishAndRussianWithConfiguredNumbers()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 7");
            var english = s.Run("text en");
            var russian = s.Run("text ru");
            Assert.Contains("SHADOWFIEND_NAME: Shadow Fiend", english);
            // The configured 7 appears in the passive text in both languages.
            Assert.Contains("Every 7 kills grants a soul", english);
            Assert.Contains("SHADOWFIEND_NAME: Шэдоу Фиенд", russian);
            Assert.Contains("Каждые 7 убийств дают душу", russian);
        }

        [Fact]
        public void SurvivorIsRegisteredAndSpawnsWithFourSkillsAndTheItemSlot()
        {
            using var s = new Session();
            var survivor = SurvivorCatalog.allSurvivorDefs.Single(d => d.name == "ShadowFiend");
            Assert.Contains(survivor.bodyPrefab, BodyCatalog.allBodyPrefabs);
            Assert.Equal("SHADOWFIEND_DESCRIPTION", survivor.descriptionToken);
            // A non-negative index shows that the soul buff was registered.
            Assert.True(ShadowFiendBuffs.SoulBuff.buffIndex >= 0);

            s.Run("spawn");
            var skills = s.Host.Player.GetComponent<SkillLocator>();
            Assert.Equal(new[] { "ShadowFiendBolt", "ShadowFiendShadowraze", "ShadowFiendFrenzy", "ShadowFiendRequiem" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(g => g.skillDef.skillName));
            var item = s.Host.Player.GetComponent<ShadowFiendBodyController>().item;
            // The item slot offers three variants, the first being no item.
            Assert.Equal(new[] { "ShadowFiendItemNone", "ShadowFiendItemDaedalus", "ShadowFiendItemYashaKaya" },
                item.skillFamily.variants.Select(v => v.skillDef.skillName));
            // Primary can be cast right after spawning.
            Assert.Contains("Pressed primary: cast", s.Run("press primary"));
        }
    }
}
