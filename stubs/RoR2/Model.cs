// Stand-in for the game's character model parts (CharacterModel, ChildLocator, skins, aim
// animator). Skins apply their renderer infos and mesh replacements to a spawned model by the
// path each renderer has under the skin's root object.
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// This class only holds data, whereas the game's CharacterModel also updates its renderers
    /// each frame for overlays, visibility and material overrides.
    /// </summary>
    public sealed class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool forceUpdate;
        [SerializeField] private SkinnedMeshRenderer mainSkinnedMeshRenderer;

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
            public bool ignoresMaterialOverrides;
        }
    }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex >= 0 && skinIndex < skins.Length && skins[skinIndex])
                skins[skinIndex].Apply(gameObject);
        }
    }

    public sealed class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public UnlockableDef unlockableDef;

        /// <summary>Applies the base skins first, then this skin's renderer infos and meshes.</summary>
        public void Apply(GameObject model)
        {
            foreach (var baseSkin in baseSkins)
                if (baseSkin)
                    baseSkin.Apply(model);
            if (skinDefParams == null)
                return;
            var characterModel = model.GetComponent<CharacterModel>();
            if (characterModel && skinDefParams.rendererInfos.Length > 0)
            {
                var infos = (CharacterModel.RendererInfo[])skinDefParams.rendererInfos.Clone();
                for (var i = 0; i < infos.Length; i++)
                {
                    infos[i].renderer = Resolve(model, infos[i].renderer);
                    if (infos[i].renderer && infos[i].defaultMaterial)
                        infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
                }
                characterModel.baseRendererInfos = infos;
            }
            // Unlike the game's skins, this method never applies game-object activations,
            // projectile-ghost replacements or minion replacements.
            foreach (var replacement in skinDefParams.meshReplacements)
                if (Resolve(model, replacement.renderer) is SkinnedMeshRenderer target)
                    target.sharedMesh = replacement.mesh;
        }

        private Renderer Resolve(GameObject model, Renderer renderer)
        {
            if (!renderer || !rootObject)
                return null;
            var path = string.Empty;
            for (var t = renderer.transform; t != rootObject.transform; t = t.parent)
            {
                if (t == null)
                    return null;
                path = path.Length == 0 ? t.name : t.name + "/" + path;
            }
            var target = path.Length == 0 ? model.transform : model.transform.Find(path);
            return target ? target.GetComponent<Renderer>() : null;
        }
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct GameObjectActivation
        {
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
        }
    }

    public sealed class AimAnimator : MonoBehaviour
    {
    }
}

namespace RoR2.Projectile
{
    /// <summary>Present only so that the namespace the plug-in imports exists; the plug-in uses no projectile type.</summary>
    public sealed class ProjectileController : MonoBehaviour
    {
    }
}

/// <summary>
/// This class has no lookup methods such as FindChild, which the game's ChildLocator offers; pairs
/// can only be added here.
/// </summary>
public sealed class ChildLocator : MonoBehaviour
{
    [SerializeField] private NameTransformPair[] transformPairs = new NameTransformPair[0];

    [Serializable]
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    internal void Add(string name, Transform transform)
    {
        Array.Resize(ref transformPairs, transformPairs.Length + 1);
        transformPairs[transformPairs.Length - 1] = new NameTransformPair { name = name, transform = transform };
    }
}
