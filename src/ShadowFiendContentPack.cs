using System.Collections;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ShadowFiendMod.Content
{
    /// <summary>
    /// Hands the survivor to the game's content loading: the body is cloned from the Commando
    /// body, then given its stats, model, skills, item slot and skins, and registered with the
    /// survivor def, skills, entity states and buffs in one content pack.
    /// </summary>
    internal sealed class ShadowFiendContentPack : IContentPackProvider
    {
        private const string CommandoBodyAddress = "RoR2/Base/Commando/CommandoBody.prefab";

        private GameObject _bodyPrefab;
        private SurvivorDef _survivor;

        public string identifier => ShadowFiendPlugin.PluginGuid;

        internal void Initialize()
        {
            ContentManager.collectContentPackProviders += add => add(this);
        }

        public IEnumerator LoadStaticContentAsync()
        {
            // The buff icons come from ShadowFiendAssets, so it is built first.
            ShadowFiendAssets.Build();
            ShadowFiendBuffs.Build();
            yield return ShadowFiendFx.Build();

            var commando = Addressables.LoadAssetAsync<GameObject>(CommandoBodyAddress).WaitForCompletion();
            _bodyPrefab = commando.InstantiateClone("ShadowFiendBody", true);
            // Items.Build stores the item slot on this controller, so it is added first.
            _bodyPrefab.AddComponent<ShadowFiendBodyController>();

            var cfg = ShadowFiendPlugin.Cfg;
            var body = _bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "SHADOWFIEND_NAME";
            body.subtitleNameToken = "SHADOWFIEND_SUBTITLE";
            body.portraitIcon = ShadowFiendAssets.Portrait;
            body.baseMaxHealth = cfg.BaseHealth.Value;
            body.levelMaxHealth = cfg.LevelHealth.Value;
            body.baseDamage = cfg.BaseDamage.Value;
            body.levelDamage = cfg.LevelDamage.Value;
            body.baseArmor = cfg.BaseArmor.Value;
            body.baseMoveSpeed = cfg.BaseMoveSpeed.Value;

            ShadowFiendModelLoader.Install(_bodyPrefab);
            ShadowFiendSkills.Build(_bodyPrefab);
            ShadowFiendItems.Build(_bodyPrefab);
            var model = body.GetComponent<ModelLocator>().modelTransform;
            AddSkins(model);

            _survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            _survivor.name = "ShadowFiend";
            _survivor.bodyPrefab = _bodyPrefab;
            _survivor.displayPrefab = model.gameObject.InstantiateClone("ShadowFiendDisplay", false);
            _survivor.descriptionToken = "SHADOWFIEND_DESCRIPTION";
            _survivor.outroFlavorToken = "SHADOWFIEND_OUTRO_FLAVOR";
            _survivor.outroFailureToken = "SHADOWFIEND_OUTRO_FAILURE";
        }

        public IEnumerator GenerateContentPackAsync(ContentPack output)
        {
            output.bodyPrefabs.Add(_bodyPrefab);
            output.survivorDefs.Add(_survivor);
            output.skillDefs.AddRange(ShadowFiendSkills.SkillDefs);
            output.skillFamilies.AddRange(ShadowFiendSkills.SkillFamilies);
            output.entityStateTypes.AddRange(ShadowFiendSkills.EntityStateTypes);
            output.buffDefs.AddRange(ShadowFiendBuffs.All);
            yield break;
        }

        /// <summary>
        /// Install removes the Commando's skin controller, so a new one holds the default skin and,
        /// when it could be built, the Demon Eater skin.
        /// </summary>
        private static void AddSkins(Transform model)
        {
            var characterModel = model.GetComponent<CharacterModel>();
            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "ShadowFiendDefaultSkin";
            defaultSkin.nameToken = "SHADOWFIEND_NAME";
            defaultSkin.icon = ShadowFiendAssets.PassiveIcon;
            defaultSkin.rootObject = model.gameObject;
            defaultSkin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            defaultSkin.skinDefParams.rendererInfos = characterModel.baseRendererInfos;

            var arcana = ShadowFiendModelLoader.BuildArcanaSkin(model.gameObject, characterModel,
                model.Find(ShadowFiendModelLoader.RigName));
            model.gameObject.AddComponent<ModelSkinController>().skins =
                arcana ? new[] { defaultSkin, arcana } : new[] { defaultSkin };
            ShadowFiendPlugin.Log.LogInfo("ShadowFiend skins installed; Demon Eater: " +
                                          ShadowFiendModelLoader.LastSkinSummary + ".");
        }
    }
}
