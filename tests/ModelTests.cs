/*
 * Spawns the survivor through a Session and checks the model it ends up with: the rig that
 * replaces the Commando visuals and the ChildLocator entries it rewires, the animator clip chosen
 * for each action, the Arcana skin's meshes, and the icons loaded from embedded art. Each test
 * drives the game with text commands through Session.Run, then inspects the player's body, its
 * model transform and the rig found under ShadowFiendModelLoader.RigName.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using ShadowFiend.Example;
using ShadowFiendMod;
using UnityEngine;
using Xunit;

namespace ShadowFiend.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ModelRigReplacesTheCommandoVisualsAndTakesOverTheChildLocator()
        {
            using var s = new Session();
            s.Run("spawn");
            var model = s.Host.Player.modelLocator.modelTransform;
            var rig = model.Find(ShadowFiendModelLoader.RigName);
            Assert.Contains("ShadowFiend model installed on ShadowFiendBody", s.Output);
            // Exactly one base renderer may remain, and it must sit under the rig, so no Commando
            // renderer is still listed for drawing.
            Assert.True(Assert.Single(model.GetComponent<CharacterModel>().baseRendererInfos).renderer.transform.IsChildOf(rig));
            // The Commando mesh stays in the hierarchy but is disabled, so the old visuals don't
            // draw beside the rig.
            Assert.False(model.Find("CommandoMesh").GetComponent<SkinnedMeshRenderer>().enabled);

            // transformPairs is private, so reflection is used to see which transform each child
            // name now points to.
            var pairs = (ChildLocator.NameTransformPair[])typeof(ChildLocator)
                .GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(model.GetComponent<ChildLocator>());
            var chest = pairs.Single(p => p.name == "Chest").transform;
            // Chest must be retargeted to the rig's Spine2_JNT bone and not to a Commando
            // transform.
            Assert.Equal("Spine2_JNT", chest.name);
            Assert.True(chest.IsChildOf(rig));
            // Backpack is expected to still resolve to a transform named chest rather than to a
            // rig bone.
            Assert.Equal("chest", pairs.Single(p => p.name == "Backpack").transform.name);
        }

        [Fact]
        public void AnimatorPlaysIdleRunSkillStunAndDeathClips()
        {
            using var s = new Session();
            // Runs the commands on the shared session and returns the clip the player's animator
            // plays afterwards, so each assertion starts from the state the previous one left.
            string Clip(params string[] commands)
            {
                s.Run(commands);
                return GameHost.ClipName(s.Host.Player);
            }

            Assert.Equal("idle", Clip("spawn"));
            Assert.Equal("run", Clip("move 1 0", "wait 0.2"));
            // Two swings a second apart must use both attack clips; sorting makes the test
            // indifferent to which clip comes first.
            var swings = new[] { Clip("move 0 0", "press primary", "wait 0.1"), Clip("wait 1", "press primary", "wait 0.1") };
            Assert.Equal(new[] { "attack1", "attack2" }, swings.OrderBy(c => c));
            Assert.Equal("idle", Clip("wait 1"));
            Assert.Equal("frenzy", Clip("press utility", "wait 0.1"));
            Assert.Equal("stun", Clip("wait 1", "stun 1", "wait 0.1"));
            Assert.Equal("death", Clip("wait 1.5", "hurt 1000", "wait 0.1"));

            // A bone the rig lacks is left unposed; its pose does not move the whole rig.
            var rig = s.Host.Player.modelLocator.modelTransform.Find(ShadowFiendModelLoader.RigName);
            // Renaming the last bone listed in the model data leaves the rig with a bone that the
            // animation can no longer find by name.
            var lastBone = ShadowFiendModelLoader.Data.Bones.Last().Name;
            rig.GetComponentsInChildren<Transform>(true).Single(t => t.name == lastBone).name = "Renamed";
            // The copy records the rig root's pose before the next frame runs, so the comparison
            // shows whether posing the missing bone shifted or scaled the whole rig.
            var copy = Object.Instantiate(rig.gameObject).transform;
            s.Run("wait 0.1");
            Assert.Equal((rig.localPosition, rig.localScale), (copy.localPosition, copy.localScale));
        }

        [Fact]
        public void DemonEaterSkinGivesTheSpawnedBodyTheArcanaMeshes()
        {
            using var s = new Session();
            // Looks up the Body renderer on whichever body is current, so it follows each respawn.
            SkinnedMeshRenderer Body() => s.Host.Player.modelLocator.modelTransform.Find(ShadowFiendModelLoader.RigName + "/Body")
                .GetComponent<SkinnedMeshRenderer>();

            s.Run("spawn");
            Assert.Equal("ShadowFiendbodyMesh", Body().sharedMesh.name);
            // The chosen skin is applied to the next spawned body, hence the second spawn before
            // the mesh is checked.
            s.Run("skin arcana", "spawn");
            Assert.Equal("ShadowFiendArcanabodyMesh", Body().sharedMesh.name);
            Assert.Equal("ShadowFiendArcanabodyColor", Body().sharedMaterial.mainTexture.name);
            // The loader's summary of the last applied skin must report a single mesh replacement.
            Assert.Equal("1 mesh replacements", ShadowFiendModelLoader.LastSkinSummary);
        }

        [Fact]
        public void IconsComeFromTheEmbeddedArtAndMissingArtIsAFlatPlaceholder()
        {
            using var s = new Session();
            s.Run("spawn");
            // The portrait must be the very texture object held by ShadowFiendAssets, and it is 16
            // pixels wide.
            Assert.Same(ShadowFiendAssets.Portrait, s.Host.Player.portraitIcon);
            Assert.Equal((16, "SHADOWFIEND_portrait"), (ShadowFiendAssets.Portrait.width, ShadowFiendAssets.Portrait.name));
            Assert.Equal("SHADOWFIEND_item_yasha_kaya", ShadowFiendAssets.YashaKayaIcon.texture.name);
            Assert.Same(ShadowFiendAssets.SpeedBuffIcon, ShadowFiendBuffs.SpeedBuff.iconSprite);
            Assert.Same(ShadowFiendAssets.RequiemIcon, s.Host.Player.GetComponent<SkillLocator>().special.skillDef.icon);

            // LoadTexture is private, so reflection calls it with a file name that has no embedded
            // art.
            var missing = (Texture2D)typeof(ShadowFiendAssets).GetMethod("LoadTexture", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { "missing.png" });
            // Missing art yields a 4-pixel-wide flat texture and a log line naming the file,
            // rather than a failure.
            Assert.Equal(4, missing.width);
            Assert.Contains("ShadowFiend art is missing from the DLL: missing.png", s.Output);
        }
    }
}
