// The host's part and no more: it plays BepInEx (creates the plug-in's object with its config
// file and logger) and the game (boots content loading, spawns the survivor and enemies, feeds the
// player's aim, moves and presses, steps time and prints what happened).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using ShadowFiendMod;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ShadowFiend.Example
{
    /// <summary>
    /// Commands passed to Execute drive one player master and a growing list of enemy bodies. Time
    /// advances only through Step, which writes the stored aim and move into the player's input
    /// bank before each fixed frame. An aim or move command therefore takes effect at the next
    /// press, spawn or wait. Start must create the host before any command runs, and Quit ends the
    /// run.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Each Step advances the engine by this many seconds, so "wait 1" runs 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;
        /// <summary>
        /// The order must match the array built in the press case (primary, secondary, utility,
        /// special), because a slot name's index here selects from that array.
        /// </summary>
        private static readonly string[] SkillSlots = { "primary", "secondary", "utility", "special" };
        /// <summary>
        /// An item name's position in this array is the variant index written into the item skill
        /// slot, so "daedalus" selects variant 1.
        /// </summary>
        private static readonly string[] Items = { "none", "daedalus", "yasha" };
        /// <summary>
        /// A skin name's position is the skin index that Loadout.Apply passes to the model's skin
        /// controller at spawn, so "arcana" is skin 1.
        /// </summary>
        private static readonly string[] Skins = { "default", "arcana" };

        public GameObject Plugin { get; private set; }
        private Camera _camera;
        private SurvivorDef _survivor;
        /// <summary>
        /// Aim starts along +z and is kept between frames, so Feed writes it back every frame until
        /// another aim command replaces it.
        /// </summary>
        private Vector3 _aim = Vector3.forward;
        private Vector3 _move;

        public CharacterMaster Master { get; private set; }
        /// <summary>
        /// This is null until the first spawn command, because GetBody returns whatever SpawnBody
        /// last stored. Feed and PrintStatus test it with Unity's bool conversion before using it.
        /// </summary>
        public CharacterBody Player => Master.GetBody();
        public List<CharacterBody> Enemies { get; } = new List<CharacterBody>();

        /// <summary>Loads the plug-in with its config file in the folder, boots the game and makes the player's master.</summary>
        public static GameHost Start(string configFolder)
        {
            var host = new GameHost();
            // This must be set before the component is added, because BaseUnityPlugin's
            // constructor builds the config file path from Paths.ConfigPath at that moment.
            Paths.ConfigPath = configFolder;
            // The printed path is built the same way as the plug-in's own file: the folder, then
            // the GUID, then ".cfg".
            Console.WriteLine("Config file: " + Path.GetFullPath(Path.Combine(configFolder, ShadowFiendPlugin.PluginGuid + ".cfg")));
            host.Plugin = new GameObject("BepInEx_Manager");
            // Adding the component constructs the plug-in with its logger and config file. Boot
            // runs only after this, so the plug-in already exists when content loading starts.
            host.Plugin.AddComponent<ShadowFiendPlugin>();
            RoR2Application.Boot();
            // The handler is static and receives every damage report from every body, not only the
            // player's. Quit detaches it again.
            GlobalEventManager.onServerDamageDealt += OnDamage;
            host._camera = new GameObject("Main Camera").AddComponent<Camera>();
            // First throws if boot registered no survivor whose name is exactly "ShadowFiend".
            host._survivor = SurvivorCatalog.allSurvivorDefs.First(s => s.name == "ShadowFiend");
            host.Master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            // The master only records the prefab here. No body exists until a spawn command calls
            // SpawnBody.
            host.Master.bodyPrefab = host._survivor.bodyPrefab;
            return host;
        }

        private static void OnDamage(DamageReport report)
        {
            // The crit tag comes from the DamageInfo, and the death note appears once health has
            // reached 0. For example, 90.909 damage prints as "took 90.91".
            Console.WriteLine("  " + report.victimBody.name + " took " + F(report.damageDealt) + (report.damageInfo.crit ? " (crit)" : "") +
                              (report.victimBody.healthComponent.alive ? "" : " and died"));
        }

        /// <summary>Runs one command; false once the host has quit.</summary>
        public bool Execute(string line)
        {
            // Empty entries are dropped, so repeated spaces do not shift argument positions. Blank
            // lines and lines starting with "#" do nothing and keep the host running.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                return true;
            // Argument i is parsed with the invariant culture, so "0.5" reads the same on every
            // machine. A missing argument throws IndexOutOfRangeException, and text that is not a
            // number throws FormatException.
            float N(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "item":
                    // The slot index is found by skill name among the prefab's GenericSkill
                    // components. Loadout.Apply uses that same index against the spawned body's
                    // components, so the item only shows on the next spawn.
                    var slot = Array.FindIndex(Master.bodyPrefab.GetComponents<GenericSkill>(), s => s.skillName == "ShadowFiendItem");
                    Master.loadout.SetSkillVariant(slot, (uint)Array.IndexOf(Items, words[1]));
                    break;
                case "skin":
                    // Like the item, the skin index is stored in the loadout and only applied when
                    // SpawnBody runs.
                    Master.loadout.skinIndex = (uint)Array.IndexOf(Skins, words[1]);
                    break;
                case "spawn":
                    // Two coordinates give x and z on the ground plane, so "spawn 3 4" places the
                    // body at (3, 0, 4). With fewer arguments the body spawns at the origin.
                    var at = words.Length > 2 ? new Vector3(N(1), 0f, N(2)) : Vector3.zero;
                    // SpawnBody destroys any earlier body first, so only one player body ever
                    // exists.
                    Master.SpawnBody(at, Quaternion.identity).name = "Player";
                    // One frame is stepped immediately so the new body's start-up runs, with the
                    // current input already fed, before anything is printed.
                    Step();
                    Console.WriteLine("Spawned " + Language.GetString(Player.baseNameToken, "en") + " at " + at + ".");
                    break;
                case "enemy":
                    // Every enemy is a copy of the Commando body prefab. Reading Result waits
                    // until the asset has finished loading.
                    var prefab = Addressables.LoadAssetAsync<GameObject>(RoR2Application.CommandoBodyAddress).Result;
                    var enemy = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterBody>();
                    // Names count up from Enemy1. The list never shrinks, so dead or destroyed
                    // enemies keep their numbers.
                    enemy.name = "Enemy" + (Enemies.Count + 1);
                    enemy.transform.position = new Vector3(N(1), 0f, N(2));
                    enemy.teamComponent.teamIndex = TeamIndex.Monster;
                    // The arguments are x, z, max health and armor. For example, "enemy 5 0 200
                    // 10" makes a 200-health, 10-armor enemy at (5, 0, 0).
                    enemy.baseMaxHealth = N(3);
                    enemy.baseArmor = N(4);
                    // Awake already ran during Instantiate and filled health from the prefab's
                    // default maximum. The stats are therefore recalculated with the new base
                    // values, and health is then refilled to the new maxHealth.
                    enemy.RecalculateStats();
                    enemy.healthComponent.health = enemy.maxHealth;
                    Enemies.Add(enemy);
                    break;
                case "wall":
                    // The wall is placed on the world layer so that queries using
                    // LayerIndex.world's mask include it. The arguments are the centre x, y and z,
                    // then the box size x, y and z.
                    var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
                    wall.transform.position = new Vector3(N(1), N(2), N(3));
                    wall.AddComponent<BoxCollider>().size = new Vector3(N(4), N(5), N(6));
                    break;
                case "aim":
                    _aim = new Vector3(N(1), N(2), N(3));
                    break;
                case "move":
                    _move = new Vector3(N(1), 0f, N(2));
                    break;
                case "press":
                    // Input is fed first so the skill reads the current aim and move rather than
                    // the values from the last stepped frame.
                    Feed();
                    var skill = Player.GetComponent<SkillLocator>();
                    // The slot name is mapped through SkillSlots to one of the SkillLocator's four
                    // skills.
                    var pressed = new[] { skill.primary, skill.secondary, skill.utility, skill.special }[Array.IndexOf(SkillSlots, words[1])];
                    Console.WriteLine("Pressed " + words[1] + ": " + (pressed.ExecuteIfReady() ? "cast" : "not ready"));
                    break;
                case "stun":
                    // SetStateOnHurt puts a StunState lasting this many seconds onto its target
                    // state machine, if it has one.
                    Player.GetComponent<SetStateOnHurt>().SetStun(N(1));
                    break;
                case "hurt":
                    // The damage has no attacker and no crit, but armor still scales it in
                    // TakeDamage. For example, "hurt 100" at 10 armor removes 100 × 100 / 110 ≈
                    // 90.91 health.
                    Player.healthComponent.TakeDamage(new DamageInfo { damage = N(1), position = Player.corePosition });
                    break;
                case "wait":
                    // The 0.0001 tolerance stops float drift in t from adding an extra frame. For
                    // example, "wait 0.1" steps at t = 0, 0.02, 0.04, 0.06 and 0.08, which is five
                    // frames, even if t then sums to just under 0.1.
                    for (var t = 0f; t < N(1) - 0.0001f; t += FrameTime)
                        Step();
                    break;
                case "status":
                    PrintStatus();
                    break;
                case "text":
                    PrintText(words[1]);
                    break;
                case "quit":
                    // Returning false tells the caller to stop sending commands.
                    Quit();
                    return false;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    break;
            }
            return true;
        }

        /// <summary>The player's input goes in, the camera stays by the player, and one frame passes.</summary>
        private void Step()
        {
            Feed();
            EngineHost.Step(FrameTime);
        }

        private void Feed()
        {
            // Before the first spawn there is no body to feed, so aim and move just wait in the
            // fields.
            if (!Player)
                return;
            Player.inputBank.aimDirection = _aim;
            Player.inputBank.moveVector = _move;
            // The camera follows at 1.5 above and 4 behind (−z) the body's core point on every fed
            // frame.
            _camera.transform.position = Player.corePosition + new Vector3(0f, 1.5f, -4f);
        }

        /// <summary>The plug-in's object is destroyed first, then the application closes.</summary>
        public void Quit()
        {
            // Unity defers Destroy until the end of the frame. EndFrame is called before Quit so
            // the plug-in's object is actually gone while the engine is still running.
            UnityEngine.Object.Destroy(Plugin);
            EngineHost.EndFrame();
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            EngineHost.Quit();
            Console.WriteLine("Quit.");
        }

        private void PrintStatus()
        {
            var body = Player;
            if (body)
            {
                // Souls and kills come from the master's controller, and 0 is printed for both
                // when the master has none.
                var souls = Master.GetComponent<ShadowFiendMasterController>();
                Console.WriteLine("Player: health " + F(body.healthComponent.health) + "/" + F(body.maxHealth) + ", damage " + F(body.damage) +
                                  ", armor " + F(body.armor) + ", move speed " + F(body.moveSpeed) + ", attack speed " + F(body.attackSpeed) +
                                  ", souls " + (souls ? souls.souls : 0) + " (kills " + (souls ? souls.killCount : 0) + "), at " + body.transform.position);
                // Every index in the buff catalog is checked, and only buffs with at least one
                // stack on the body are listed, each with its stack count.
                var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i))
                    .Where(b => body.GetBuffCount(b) > 0).Select(b => b.name + " x" + body.GetBuffCount(b));
                Console.WriteLine("  buffs: " + string.Join(", ", buffs));
                // Each skill slot prints as "skillName stock/maxStock", or "none" for a slot
                // without a skill def.
                var skills = body.GetComponents<GenericSkill>().Select(s => (s.skillDef ? s.skillDef.skillName : "none") + " " + s.stock + "/" + s.maxStock);
                Console.WriteLine("  skills: " + string.Join(", ", skills));
                var model = body.modelLocator.modelTransform;
                // Renderers on inactive children are included because of the true argument, but
                // disabled renderers are skipped. A missing material or texture leaves the
                // brackets empty instead of throwing.
                var meshes = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled).Select(r => r.name + "=" + r.sharedMesh.name + " (" + r.sharedMaterial?.mainTexture?.name + ")");
                Console.WriteLine("  model: clip " + ClipName(body) + ", meshes " + string.Join(", ", meshes));
            }
            // Destroyed enemies are skipped by Unity's null check. Dead enemies that still exist
            // print with ", dead".
            foreach (var enemy in Enemies.Where(e => e))
            {
                var machine = enemy.GetComponent<SetStateOnHurt>().targetStateMachine;
                Console.WriteLine(enemy.name + ": health " + F(enemy.healthComponent.health) + "/" + F(enemy.maxHealth) + ", armor " + F(enemy.armor) +
                                  (machine.state is EntityStates.StunState ? ", stunned" : "") + (enemy.healthComponent.alive ? "" : ", dead"));
            }
            // Every scene object whose name starts with "ShadowFiend" and ends with "FX" is
            // counted, and objects with the same name are grouped into one "name xN" entry.
            var effects = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.name).Where(n => n.StartsWith("ShadowFiend") && n.EndsWith("FX"))
                .GroupBy(n => n).Select(g => g.Key + " x" + g.Count());
            Console.WriteLine("Effects: " + string.Join(", ", effects));
        }

        /// <summary>The clip the model animator is playing, read from its private state.</summary>
        public static string ClipName(CharacterBody body)
        {
            var animator = ShadowFiendModelAnimator.Find(body);
            // Both field names are looked up by string, so renaming _active or Name makes GetField
            // return null and this method throw. A null _active value prints as "none".
            var clip = animator ? typeof(ShadowFiendModelAnimator).GetField("_active", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(animator) : null;
            return clip == null ? "none" : (string)clip.GetType().GetField("Name").GetValue(clip);
        }

        private void PrintText(string language)
        {
            // Tokens are read from the survivor's prefab, not the spawned body, so this works
            // before any spawn.
            var body = _survivor.bodyPrefab.GetComponent<CharacterBody>();
            var passive = body.GetComponent<SkillLocator>().passiveSkill;
            var tokens = new List<string> { body.baseNameToken, body.subtitleNameToken, _survivor.descriptionToken, passive.skillNameToken, passive.skillDescriptionToken };
            foreach (var slot in body.GetComponents<GenericSkill>())
                tokens.AddRange(slot.skillFamily.variants.SelectMany(v => new[] { v.skillDef.skillNameToken, v.skillDef.skillDescriptionToken }));
            foreach (var token in tokens)
                Console.WriteLine(token + ": " + Language.GetString(token, language));
        }

        /// <summary>
        /// Up to two decimals are kept and trailing zeros are dropped, so 90.909 prints as "90.91"
        /// and 12.0 as "12".
        /// </summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
