/*
 * Entry point loaded by BepInEx, which requires R2API. Awake sets the shared Log and Cfg before
 * any other setup, because the audio code reads both. It then calls ShadowFiendTokens.Init and
 * ShadowFiendHooks.Init and initializes the content pack; OnDestroy shuts the hooks down.
 */
using BepInEx;
using HarmonyLib;
using ShadowFiendMod.Content;

namespace ShadowFiendMod
{
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class ShadowFiendPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.ShadowFiend.mod";
        public const string PluginName = "ShadowFiend";
        public const string PluginVersion = "0.1.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ShadowFiendConfig Cfg;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Cfg = new ShadowFiendConfig(Config);
            Log.LogInfo(
                "ShadowFiend " + PluginVersion + " loading (Dota 2 survivor with the original model and animations).");

            ShadowFiendTokens.Init();
            ShadowFiendHooks.Init();

            var pack = new ShadowFiendContentPack();
            pack.Initialize();

            Log.LogInfo("ShadowFiend bootstrap complete.");
        }

        private void OnDestroy()
        {
            ShadowFiendHooks.Shutdown();

            if (_harmony != null)
            {
                // Removes only the patches registered under this instance's Harmony id.
                _harmony.UnpatchAll(_harmony.Id);
                _harmony = null;
            }
        }
    }
}
