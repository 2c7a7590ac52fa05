/*
 * Checks the four skills, the Necromastery passive and the held items by reading enemy health,
 * armour and player stats after scripted commands. Each Session takes config overrides as
 * "Section.Key = value" strings. Many tests set Passive.Necromastery.AuraRadius to 0, which keeps
 * the aura's armour shred out of the damage figures. The helpers read an enemy's health by spawn
 * index and count the live effect objects in the scene.
 */
using System.Linq;
using RoR2;
using ShadowFiendMod;
using UnityEngine;
using Xunit;

namespace ShadowFiend.Tests
{
    public class SkillTests
    {
        /// <summary>
        /// The enemy index follows the order of the enemy commands, starting at 0.
        /// </summary>
        private static float Health(Session s, int enemy) => s.Host.Enemies[enemy].healthComponent.health;

        /// <summary>
        /// Counts every transform whose name starts with ShadowFiend plus the given word and ends
        /// in FX; with the empty default it counts them all, so ShadowFiendBoltFX is matched by
        /// both Effects() and Effects("Bolt").
        /// </summary>
        private static int Effects(string name = "") =>
            Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("ShadowFiend" + name) && t.name.EndsWith("FX"));

        [Fact]
        public void SoulBoltHitsTheEnemyAlongTheAimForDamageTimesCoefficient()
        {
            using var s = new Session("Skills.Primary.DamageCoefficient = 1.5", "Passive.Necromastery.AuraRadius = 0");
            s.Run("spawn", "enemy 0 20 100 0", "press primary", "wait 1");
            // At coefficient 1.5 the bolt takes 21 from 100 health, which puts the body's damage
            // at 14; the unmodified bolt in the item test also hits for 14.
            Assert.Equal(100f - 21f, Health(s, 0), 3);
        }

        [Fact]
        public void SoulBoltSkipsEnemiesBehindWallsBehindThePlayerOrOutOfRangeAndTakesTheNearest()
        {
            // Only the fourth enemy, spawned at 60, may be hit: the first stands behind the wall,
            // the second behind the player, the third at 150 is past the 100 range, and the fifth
            // at 90 is farther than the fourth.
            using var s = new Session("Skills.Primary.Range = 100", "Passive.Necromastery.AuraRadius = 0");
            s.Run("spawn", "wall 0 1 25 1 3 1", "enemy 0 30 100 0", "enemy 0 -10 100 0", "enemy -3 150 100 0",
                "enemy 3 60 100 0", "enemy -3 90 100 0", "press primary", "wait 1");
            // The fourth enemy drops from 100 to 86, one 14-point bolt, while the others keep full
            // health.
            Assert.Equal(new[] { 100f, 100f, 100f, 86f, 100f }, Enumerable.Range(0, 5).Select(i => Health(s, i)));
        }

        [Fact]
        public void ShadowrazeHitsAroundTheAimedPointAndSharesItsCharges()
        {
            using var s = new Session("Skills.Shadowraze.Range = 15", "Passive.Necromastery.AuraRadius = 0");
            s.Run("spawn", "enemy 0 20 500 0", "enemy 0 30 500 0", "press secondary", "wait 0.2");
            // With range 15, only the enemy at 20 is hit, for 42, and the one at 30 keeps all 500.
            Assert.Equal((458f, 500f), (Health(s, 0), Health(s, 1)));

            // Charges are shared: after the first cast, two more succeed half a second apart, and
            // the fourth press reports not ready.
            Assert.Contains("not ready", s.Run("press secondary", "wait 0.5", "press secondary", "wait 0.5", "press secondary"));
            // Exactly three razes landed on the first enemy, each for 42.
            Assert.Equal(500f - 3 * 42f, Health(s, 0));
            // Thirteen seconds is enough to refill all three charges.
            s.Run("wait 13");
            Assert.Equal(3, s.Host.Player.GetComponent<SkillLocator>().secondary.stock);
        }

        [Fact]
        public void ShadowrazeLandsOnWorldGeometryAndHitsEachBodyOnce()
        {
            using var s = new Session("Passive.Necromastery.AuraRadius = 0");
            s.Run("spawn", "wall 0 1 8 4 4 1", "enemy 0 12 500 0", "enemy 0 20 500 0");
            // A second trigger hurtbox on the first enemy shares its health component, so a raze
            // that touches both must still count the body once.
            var second = new GameObject("ExtraHurtbox") { layer = LayerIndex.entityPrecise.intVal };
            second.transform.SetParent(s.Host.Enemies[0].transform, false);
            second.AddComponent<SphereCollider>().isTrigger = true;
            second.AddComponent<HurtBox>().healthComponent = s.Host.Enemies[0].healthComponent;
            s.Run("press secondary", "wait 0.2");
            // The aimed point stops at the wall, which puts the enemy at 12 in reach and the one
            // at 20 out of it, and the doubled hurtbox still costs only 42.
            Assert.Equal((458f, 500f), (Health(s, 0), Health(s, 1)));
        }

        [Fact]
        public void PresenceOfTheDarkLordRaisesSpeedsForItsDuration()
        {
            using var s = new Session("Skills.PresenceOfTheDarkLord.Duration = 2", "Skills.PresenceOfTheDarkLord.MoveSpeedBonus = 0.4");
            s.Run("spawn", "press utility", "wait 0.2");
            var body = s.Host.Player;
            Assert.True(body.HasBuff(ShadowFiendBuffs.SpeedBuff));
            // A 0.4 bonus turns move speed 7 into 9.8, and attack speed reads 2 while the buff
            // lasts.
            Assert.Equal((9.8f, 2f), (body.moveSpeed, body.attackSpeed));
            s.Run("wait 2");
            // After the 2-second duration both speeds return to their base values.
            Assert.Equal((7f, 1f), (body.moveSpeed, body.attackSpeed));
        }

        [Fact]
        public void RequiemStrikesAfterItsDelayWithPerSoulDamageAndStuns()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 1", "Passive.Necromastery.DamagePerSoul = 0",
                "Skills.RequiemOfSouls.FearDuration = 1");
            // The first bolt kills a 1-health enemy, and with KillsPerSoul 1 that gives one soul
            // before Requiem is cast at two fresh enemies.
            s.Run("spawn", "enemy 0 10 1 0", "press primary", "wait 1", "enemy 0 25 1000 0", "enemy 0 40 1000 0", "press special", "wait 0.4");
            // At 0.4 seconds the strike has not landed yet.
            Assert.Equal(1000f, Health(s, 1));
            s.Run("wait 0.3");
            // By 0.7 seconds the enemy at 25 has lost 14 × 11 = 154, leaving 846, while the one at
            // 40 is untouched.
            Assert.Equal((1000f - 14f * 11f, 1000f), (Health(s, 1), Health(s, 2)));
            // Status counts enemies from 1, so Enemy2 is Enemies[1].
            Assert.Contains("Enemy2: health 846/1000, armor 0, stunned", s.Run("status"));
            // With FearDuration 1, the stun is gone 1.1 seconds later.
            Assert.DoesNotContain("stunned", s.Run("wait 1.1", "status"));
        }

        [Fact]
        public void KillsGiveSoulsThatRaiseDamageShowAsABuffAndComeBackWithANewBody()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 2", "Passive.Necromastery.DamagePerSoul = 0.5");
            s.Run("spawn", "enemy 0 10 1 0", "enemy 3 15 1 0", "press special", "wait 1");
            // Two kills at KillsPerSoul 2 make one soul, and DamagePerSoul 0.5 lifts damage from
            // 14 to 14 × 1.5 = 21.
            Assert.Equal(21f, s.Host.Player.damage);
            Assert.Equal(1, s.Host.Player.GetBuffCount(ShadowFiendBuffs.SoulBuff));
            // Souls live on the master's controller, so a new body spawned elsewhere keeps both
            // the damage and the buff stack.
            s.Run("spawn 5 5", "wait 0.1");
            Assert.Equal(21f, s.Host.Player.damage);
            Assert.Equal(1, s.Host.Player.GetBuffCount(ShadowFiendBuffs.SoulBuff));
        }

        [Fact]
        public void KillProgressStopsAtTheSoulCap()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 2", "Passive.Necromastery.MaxSouls = 1");
            s.Run("spawn", "enemy 0 5 1 0", "enemy 0 10 1 0", "enemy 0 15 1 0", "enemy 5 5 1 0", "enemy -5 5 1 0", "press special", "wait 1");
            var souls = s.Host.Master.GetComponent<ShadowFiendMasterController>();
            // Five kills at two per soul would reach two souls, but with MaxSouls 1 the kill count
            // still reaches 5 while progress stays at 0 once the cap is hit.
            Assert.Equal((1, 5, 0), (souls.souls, souls.killCount, souls.killProgress));
        }

        [Fact]
        public void AuraShredsArmourByBaseAndSoulPairsAndLapsesAfterTheEnemyLeaves()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 1", "Passive.Necromastery.AuraArmorBase = 3");
            // Two kills at one per soul give two souls before a 100-health enemy is placed inside
            // the aura.
            s.Run("spawn", "enemy 0 25 1 0", "enemy 3 25 1 0", "press special", "wait 1", "enemy 0 12 100 0", "wait 0.3");
            var enemy = s.Host.Enemies[2];
            // Armour -4 is the base 3 plus one for the pair of souls.
            Assert.Equal(-4f, enemy.armor);
            s.Run("press primary", "wait 1");
            // Negative armour scales damage by 2 − 100/(100 + 4), and the bolt's 16.8 is the
            // body's damage with two souls at the default per-soul bonus.
            Assert.Equal(100f - 16.8f * (2f - 100f / 104f), Health(s, 2), 3);
            // After the player walks away and waits, the shred lapses and armour returns to 0.
            s.Run("move 0 -1", "wait 3", "move 0 0", "wait 2");
            Assert.Equal(0f, enemy.armor);
        }

        [Fact]
        public void AllyBodiesAreNeitherHitNorShredded()
        {
            using var s = new Session();
            s.Run("spawn", "enemy 0 10 100 0");
            // Moving the enemy onto the player team makes it an ally for the rest of the test.
            s.Host.Enemies[0].teamComponent.teamIndex = TeamIndex.Player;
            s.Run("wait 0.5", "press special", "wait 1");
            Assert.Equal((100f, 0f), (Health(s, 0), s.Host.Enemies[0].armor));
        }

        [Theory]
        [InlineData("none", 14f, 42f)]
        [InlineData("daedalus", 42f, 42f)]
        [InlineData("yasha", 14f, 84f)]
        public void ItemsChangeBoltAndSpellDamage(string item, float bolt, float raze)
        {
            // Crit chance 1 makes every Daedalus bolt crit, and multiplier 3 makes it 42; Yasha
            // and Kaya's multiplier 2 doubles only the spell, so the raze goes from 42 to 84.
            using var s = new Session("Items.Daedalus.CritChance = 1", "Items.Daedalus.CritMultiplier = 3", "Items.YashaAndKaya.SpellMultiplier = 2",
                "Skills.Shadowraze.Range = 20", "Passive.Necromastery.AuraRadius = 0");
            s.Run("item " + item, "spawn", "enemy 0 20 1000 0", "press primary", "wait 1");
            Assert.Equal(1000f - bolt, Health(s, 0));
            s.Run("press secondary", "wait 0.5");
            // Raze damage is checked on top of the bolt's damage, against the same enemy.
            Assert.Equal(1000f - bolt - raze, Health(s, 0));
        }

        [Fact]
        public void EachSkillAndSoulGainSpawnsEffectsThatAnimateAndExpire()
        {
            using var s = new Session("Passive.Necromastery.KillsPerSoul = 1");
            s.Run("spawn", "enemy 0 10 1 0", "press primary", "wait 0.5");
            // Half a second after the cast, the bolt and its trail each exist exactly once, and
            // the bolt effect has a nonzero scale.
            Assert.True(Effects("Bolt") == 1 && Effects("Trail") == 1);
            Assert.NotEqual(Vector3.zero, Object.FindObjectsOfType<Transform>().First(t => t.name == "ShadowFiendBoltFX").localScale);
            s.Run("wait 0.5");
            // By one second the bolt has killed, granting a soul and spawning sprite effects.
            Assert.Equal(1, s.Host.Master.GetComponent<ShadowFiendMasterController>().souls);
            Assert.True(Effects("Sprite") > 0);
            s.Run("press secondary", "wait 0.2");
            // A single raze spawns two ring effects.
            Assert.True(Effects("Ring") == 2);
            s.Run("wait 1", "press utility", "wait 0.2", "wait 1", "press special", "wait 0.2");
            Assert.True(Effects() > 0);
            s.Run("wait 5");
            // Five seconds later every ShadowFiend effect has expired and been removed.
            Assert.Equal(0, Effects());

            // Configured without a base rotation, an effect turns to identity, not to all zeros.
            var plain = new GameObject("Plain").AddComponent<ShadowFiendMeshVfx>();
            plain.Configure(ShadowFiendMeshVfx.Shape.Ring, 1f, 1f, 1f, 1f, 0f, Vector3.up, Vector3.zero, 0f);
            s.Run("wait 0.1");
            Assert.Equal(Quaternion.identity, plain.transform.rotation);
        }
    }
}
