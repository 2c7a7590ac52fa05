// Stand-in for the game's content: buff and survivor defs, content packs loaded from providers into
// catalogs with indices, the language table, and the game's own assets at their addresses (the
// Commando body and the shaders). RoR2Application.Boot is where the host starts the game.
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public sealed class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public EliteDef eliteDef;
        public StackingDisplayMethod stackingDisplayMethod;

        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;

        public enum StackingDisplayMethod { Default, Percentage }
    }

    public sealed class EliteDef : ScriptableObject
    {
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string descriptionToken;
        public string outroFlavorToken;
        public string outroFailureToken;
    }

    /// <summary>What one provider hands to the game.</summary>
    public sealed class ContentPack
    {
        /// <summary>
        /// Unlike the game's ContentPack, which keeps many more asset kinds in named asset
        /// collections, this pack holds plain lists of only these six kinds, so content of any
        /// other kind has nowhere to go.
        /// </summary>
        public readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public readonly List<Type> entityStateTypes = new List<Type>();
        public readonly List<BuffDef> buffDefs = new List<BuffDef>();
    }

    public static class BuffCatalog
    {
        private static BuffDef[] _buffDefs = new BuffDef[0];

        public static int buffCount => _buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < _buffDefs.Length ? _buffDefs[(int)index] : null;

        internal static void SetBuffDefs(List<BuffDef> defs)
        {
            _buffDefs = defs.ToArray();
            for (var i = 0; i < _buffDefs.Length; i++)
                _buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] allSurvivorDefs { get; internal set; } = new SurvivorDef[0];
    }

    public static class BodyCatalog
    {
        public static GameObject[] allBodyPrefabs { get; internal set; } = new GameObject[0];
    }

    public static class SkillCatalog
    {
        public static SkillDef[] allSkillDefs { get; internal set; } = new SkillDef[0];
        public static SkillFamily[] allSkillFamilies { get; internal set; } = new SkillFamily[0];
    }

    /// <summary>Only registered state types can be started, as the game's networking requires.</summary>
    public static class EntityStateCatalog
    {
        private static readonly HashSet<Type> Types = new HashSet<Type>();

        internal static void SetTypes(List<Type> types)
        {
            Types.Clear();
            Types.UnionWith(types);
        }

        public static EntityState Instantiate(SerializableEntityStateType type)
        {
            if (type.stateType == null)
                return null;
            if (Types.Contains(type.stateType))
                return (EntityState)Activator.CreateInstance(type.stateType);
            Console.Error.WriteLine("Entity state " + type.stateType.FullName + " is not registered; it cannot start.");
            return null;
        }
    }

    public static class Language
    {
        private static readonly Dictionary<(string, string), string> Strings = new Dictionary<(string, string), string>();

        internal static void SetString(string language, string token, string text) => Strings[(language, token)] = text;

        /// <summary>The token itself when no text is known for it in that language.</summary>
        public static string GetString(string token, string language) =>
            Strings.TryGetValue((language, token), out var text) ? text : token;
    }

    public static class RoR2Application
    {
        public const string CommandoBodyAddress = "RoR2/Base/Commando/CommandoBody.prefab";

        /// <summary>
        /// Starts the game as its own host: the server flag, the event manager, the game's assets at
        /// their addresses, then content loading from every provider.
        /// </summary>
        public static void Boot()
        {
            NetworkServer.active = true;
            new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            var holder = new GameObject("GameAssets");
            holder.SetActive(false);
            Addressables.Register("RoR2/Base/Shaders/ParticleSimpleAdditive_switch.shader",
                new Shader("Hopoo Games/FX/Particle Simple Additive", 3000, "_TintColor", "_MainTex", "_Cull", "_Fade"));
            Addressables.Register("RoR2/Base/Shaders/ParticleSimpleAlpha_switch.shader",
                new Shader("Hopoo Games/FX/Particle Simple Alpha", 3000, "_TintColor", "_MainTex", "_Cull", "_Fade"));
            Addressables.Register(CommandoBodyAddress, CommandoBody.Build(holder.transform));
            ContentManager.LoadContent();
            EngineHost.EndFrame();
        }
    }

    /// <summary>The game's survivor body that mods clone: parts as the game's body has them.</summary>
    internal static class CommandoBody
    {
        private static readonly Shader Standard = new Shader("Hopoo Games/Deferred/Standard", 2000, "_Color", "_MainTex",
            "_NormalTex", "_NormalStrength", "_EmTex", "_EmPower", "_EnableCutout", "_Cutoff", "_SrcBlend", "_DstBlend",
            "_ZWrite", "_Cull", "_ColorsOn", "_FlowmapOn", "_PrintOn", "_DitherOn", "_EliteOn");

        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static EntityStateMachine Machine(GameObject body, string name)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            return machine;
        }

        /// <summary>
        /// The game's Commando body has many more components and child objects than are built here,
        /// such as a CharacterDirection and a HurtBoxGroup, so a mod that looks for one of those on
        /// a clone finds nothing.
        /// </summary>
        internal static GameObject Build(Transform holder)
        {
            var root = Child("CommandoBody", holder);
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<CharacterMotor>();
            var bodyMachine = Machine(root, "Body");
            Machine(root, "Weapon");
            var skills = root.AddComponent<SkillLocator>();
            skills.primary = root.AddComponent<GenericSkill>();
            skills.secondary = root.AddComponent<GenericSkill>();
            skills.utility = root.AddComponent<GenericSkill>();
            skills.special = root.AddComponent<GenericSkill>();
            root.AddComponent<SetStateOnHurt>().targetStateMachine = bodyMachine;
            root.AddComponent<AimAnimator>();

            var model = Child("mdlCommandoDualies", Child("ModelBase", root.transform).transform);
            root.AddComponent<ModelLocator>().modelTransform = model.transform;
            var pelvis = Child("pelvis", Child("ROOT", model.transform).transform);
            var chest = Child("chest", Child("stomach", pelvis.transform).transform);
            var head = Child("head", chest.transform);
            var handL = Child("hand.l", chest.transform);
            var handR = Child("hand.r", chest.transform);

            // The mesh is one triangle and the texture a blank 4 by 4, so clones carry none of the
            // game's geometry or art.
            var mesh = new Mesh { name = "CommandoMesh" };
            mesh.vertices = new[] { new Vector3(-0.4f, 0f, 0f), new Vector3(0.4f, 0f, 0f), new Vector3(0f, 1.8f, 0f) };
            mesh.triangles = new[] { 0, 2, 1 };
            mesh.RecalculateBounds();
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "texCommandoDiffuse" };
            var material = new Material(Standard) { name = "matCommandoDualies" };
            material.SetTexture("_MainTex", texture);
            var renderer = Child("CommandoMesh", model.transform).AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
            renderer.bones = new[] { pelvis.transform, chest.transform, head.transform };

            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            var locator = model.AddComponent<ChildLocator>();
            locator.Add("Chest", chest.transform);
            locator.Add("Pelvis", pelvis.transform);
            locator.Add("Head", head.transform);
            locator.Add("HandL", handL.transform);
            locator.Add("MuzzleRight", handR.transform);
            locator.Add("Backpack", chest.transform);
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinCommandoDefault";
            skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = characterModel.baseRendererInfos;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            model.AddComponent<Animator>();

            var hurtBox = Child("MainHurtbox", model.transform);
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            var sphere = hurtBox.AddComponent<SphereCollider>();
            sphere.center = Vector3.up;
            sphere.radius = 1f;
            sphere.isTrigger = true;
            hurtBox.AddComponent<HurtBox>().healthComponent = health;
            return root;
        }
    }
}

namespace RoR2.ContentManagement
{
    /// <summary>
    /// The game's interface passes an args object to each step and adds a third step,
    /// FinalizeAsync; this interface has neither, so a provider here runs only these two steps.
    /// </summary>
    public interface IContentPackProvider
    {
        string identifier { get; }

        /// <summary>Builds the provider's content; an IEnumerator it yields is run to its end in place.</summary>
        IEnumerator LoadStaticContentAsync();

        IEnumerator GenerateContentPackAsync(ContentPack output);
    }

    public static class ContentManager
    {
        /// <summary>Raised once per content load; each handler adds its providers.</summary>
        public static event Action<Action<IContentPackProvider>> collectContentPackProviders;

        /// <summary>
        /// The game's loader spreads provider work over frames and reports progress, while this
        /// method runs every provider's steps to their end within this one call and skips any
        /// yielded value that is not a nested IEnumerator.
        /// </summary>
        internal static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            collectContentPackProviders = null;
            var packs = new List<ContentPack> { GamePack() };
            foreach (var provider in providers)
            {
                Run(provider.LoadStaticContentAsync());
                var pack = new ContentPack();
                Run(provider.GenerateContentPackAsync(pack));
                packs.Add(pack);
                Console.Out.WriteLine("[Info   :RoR2] Loaded content pack " + provider.identifier + ".");
            }
            var merged = new ContentPack();
            foreach (var pack in packs)
            {
                merged.bodyPrefabs.AddRange(pack.bodyPrefabs);
                merged.survivorDefs.AddRange(pack.survivorDefs);
                merged.skillDefs.AddRange(pack.skillDefs);
                merged.skillFamilies.AddRange(pack.skillFamilies);
                merged.entityStateTypes.AddRange(pack.entityStateTypes);
                merged.buffDefs.AddRange(pack.buffDefs);
            }
            BodyCatalog.allBodyPrefabs = merged.bodyPrefabs.ToArray();
            SurvivorCatalog.allSurvivorDefs = merged.survivorDefs.ToArray();
            SkillCatalog.allSkillDefs = merged.skillDefs.ToArray();
            SkillCatalog.allSkillFamilies = merged.skillFamilies.ToArray();
            EntityStateCatalog.SetTypes(merged.entityStateTypes);
            BuffCatalog.SetBuffDefs(merged.buffDefs);
        }

        private static ContentPack GamePack()
        {
            var pack = new ContentPack();
            var commando = Addressables.LoadAssetAsync<GameObject>(RoR2Application.CommandoBodyAddress).Result;
            pack.bodyPrefabs.Add(commando);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Commando";
            survivor.bodyPrefab = commando;
            pack.survivorDefs.Add(survivor);
            pack.entityStateTypes.Add(typeof(Idle));
            pack.entityStateTypes.Add(typeof(StunState));
            return pack;
        }

        private static void Run(IEnumerator steps)
        {
            while (steps.MoveNext())
                if (steps.Current is IEnumerator nested)
                    Run(nested);
        }
    }
}
