/*
 * Builds client-side spell visuals from plain mesh renderers. Setup loads two particle shaders
 * through Addressables, decodes embedded PNGs into textures, wraps them in additive or
 * alpha-blended materials, generates three unit meshes and then sets _ready. Each public effect
 * method checks Ready, works out positions, rotations, lifetimes and delays, and calls Spawn once
 * per piece. Spawn creates a GameObject with a MeshFilter, a MeshRenderer and a ShadowFiendMeshVfx
 * that receives all timing and motion data. The static materials and meshes are shared by every
 * spawned object, so Build has to run before any effect, or every call is skipped.
 */
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace ShadowFiendMod
{
    // Custom mesh VFX for Shadow Fiend: billowing fire quads, a glowing soul orb, bolt trails and ground rings.
    // Everything is client-side mesh renderer work; missing textures/shaders are logged and skipped.
    internal static class ShadowFiendFx
    {
        /// <summary>
        /// Sound file names handed to ShadowFiendAudio. RazeImpactSound, RequiemSound and
        /// RequiemImpactSound are played in this class, and the two primary names are returned by
        /// NextPrimarySound.
        /// </summary>
        internal const string PrimarySound = "attack1.wav";
        internal const string PrimarySound2 = "attack2.wav";
        internal const string RazeSound = "shadowraze.wav";
        internal const string RazeImpactSound = "raze_flames.wav";
        internal const string FrenzySound = "frenzy.wav";
        internal const string RequiemSound = "requiem_cast.wav";
        internal const string RequiemImpactSound = "requiem.wav";
        internal const string SoulSound = "impact.wav";

        /// <summary>
        /// Addressables keys for the game's particle shaders; when a key fails, LoadShader falls
        /// back as described there.
        /// </summary>
        private const string AdditiveShaderKey = "RoR2/Base/Shaders/ParticleSimpleAdditive_switch.shader";
        private const string AlphaShaderKey = "RoR2/Base/Shaders/ParticleSimpleAlpha_switch.shader";
        /// <summary>
        /// Prefix of the embedded resource names. Manifest resource names join the namespace and
        /// folder path with dots, so "fire_red.png" is looked up as this prefix followed by the
        /// file name.
        /// </summary>
        private const string ArtPrefix = "ShadowFiend.Assets.dota.";

        /// <summary>
        /// Setup creates the shared materials and meshes once, and every spawned object reuses
        /// them. A material stays null when its shader was unavailable, so effects test the ones
        /// they need before spawning.
        /// </summary>
        private static Material _fire;       // fire_red
        private static Material _fireCore;   // fire_core
        private static Material _fireDark;   // fire_dark
        private static Material _orb;        // soul_orb
        private static Material _trail;      // soul_trail
        private static Material _ring;       // ring_fire
        private static Material _ringSoft;
        private static Mesh _quadMesh;
        private static Mesh _ringMesh;
        private static Mesh _trailMesh;
        /// <summary>
        /// Set only after Setup finishes without throwing. Ready requires it, so a failed setup
        /// silences every effect while the skills themselves still run.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Counter behind NextPrimarySound, incremented on every call so the two primary sounds
        /// alternate.
        /// </summary>
        private static int _primaryIndex;

        /// <summary>
        /// Coroutine wrapper so the build can be yielded by a loader. Setup runs synchronously on
        /// the first MoveNext, and nothing else is awaited.
        /// </summary>
        internal static System.Collections.IEnumerator Build()
        {
            Setup();
            yield break;
        }

        private static void Setup()
        {
            try
            {
                var additiveShader = LoadShader(AdditiveShaderKey, "ParticleSimpleAdditive");
                // The alpha shader passes false for the built-in fallback. If its key fails, the
                // ring materials reuse the additive shader instead of a built-in one such as
                // Standard.
                var alphaShader = LoadShader(AlphaShaderKey, "ParticleSimpleAlpha", false) ?? additiveShader;
                // Every material needs a shader. When even the additive shader is missing, all
                // seven stay null and Ready returns false for every effect.
                if (additiveShader)
                {
                    _fire = CreateMaterial(additiveShader, LoadArt("fire_red.png"), Color.white, "ShadowFiendFireFX", true);
                    _fireCore = CreateMaterial(additiveShader, LoadArt("fire_core.png"), Color.white, "ShadowFiendFireCoreFX", true);
                    _fireDark = CreateMaterial(additiveShader, LoadArt("fire_dark.png"), Color.white, "ShadowFiendFireDarkFX", true);
                    _orb = CreateMaterial(additiveShader, LoadArt("soul_orb.png"), Color.white, "ShadowFiendOrbFX", true);
                    _trail = CreateMaterial(additiveShader, LoadArt("soul_trail.png"), Color.white, "ShadowFiendTrailFX", true);
                    // Rings use alpha blending (additive false), while fire, orb and trail are
                    // additive.
                    _ring = CreateMaterial(alphaShader, LoadArt("ring_fire.png"), Color.white, "ShadowFiendRingFX", false);
                    _ringSoft = CreateMaterial(alphaShader, LoadArt("glow_radial.png"), Color.white, "ShadowFiendRingSoftFX", false);
                }
                else ShadowFiendPlugin.Log.LogError("ShadowFiend FX: no usable particle shader was found.");

                // Meshes are built whatever the shader outcome, since they depend only on code.
                _quadMesh = BuildQuadMesh();
                _ringMesh = BuildDiscMesh();
                _trailMesh = BuildTrailMesh();
                _ready = true;
                // TexName reports each texture name, "null" or "noTex", which shows at a glance
                // which art files failed to load.
                ShadowFiendPlugin.Log.LogInfo("ShadowFiend FX ready: fire=" + TexName(_fire) + ", orb=" + TexName(_orb)
                    + ", trail=" + TexName(_trail) + ", shader=" + (_fire ? _fire.shader.name : "none") + ", "
                    + $"quad={_quadMesh != null}, ring={_ringMesh != null}, trail={_trailMesh != null}.");
            }
            catch (System.Exception e)
            {
                // Any exception above, including one from mesh building, leaves _ready false.
                // Materials already created are kept but go unused because Ready checks the flag.
                _ready = false;
                ShadowFiendPlugin.Log.LogError("ShadowFiend FX setup failed (skills still work): " + e);
            }
        }

        /// <summary>
        /// A null material gives "null" and a material without a main texture gives "noTex".
        /// Otherwise the result is the texture name set by LoadArt.
        /// </summary>
        private static string TexName(Material material) =>
            !material ? "null" : !material.mainTexture ? "noTex" : material.mainTexture.name;

        private static Shader LoadShader(string key, string label, bool builtInFallback = true)
        {
            try
            {
                // WaitForCompletion blocks until the asset is loaded, so Setup continues with
                // shaders in hand. Success needs both a Succeeded status and a non-null result.
                var load = Addressables.LoadAssetAsync<Shader>(key);
                load.WaitForCompletion();
                if (load.Status == AsyncOperationStatus.Succeeded && load.Result) return load.Result;
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend shader key was not found: " + key);
            }
            catch (System.Exception e)
            {
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend " + label + " shader load failed: " + e.Message);
            }

            // Used both when the key is missing and when loading throws, unless the caller has its
            // own fallback. Each name is tried in turn and the result is null only if none exist.
            if (!builtInFallback) return null;
            return TryFind("Standard") ?? TryFind("Unlit/Color") ?? TryFind("Sprites/Default");
        }

        /// <summary>
        /// Shader.Find returns null for a missing name. The catch also turns any exception into
        /// null, so the fallback chain keeps going.
        /// </summary>
        private static Shader TryFind(string name)
        {
            try { return Shader.Find(name); } catch (System.Exception) { return null; }
        }

        private static Texture2D LoadArt(string fileName)
        {
            try
            {
                // The using block disposes the resource stream on every path, including the early
                // returns.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ArtPrefix + fileName))
                {
                    if (stream == null)
                    {
                        ShadowFiendPlugin.Log.LogWarning("ShadowFiend effect art is missing: " + fileName);
                        return null;
                    }

                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full. A return of zero ends it early, so a short stream
                    // cannot keep it spinning.
                    byte[] encoded = new byte[stream.Length];
                    int offset = 0;
                    while (offset < encoded.Length)
                    {
                        int read = stream.Read(encoded, offset, encoded.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }

                    // 2x2 is only a placeholder size; LoadImage replaces both the size and the
                    // pixel data with the decoded PNG.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!texture.LoadImage(encoded))
                    {
                        ShadowFiendPlugin.Log.LogWarning("Could not decode ShadowFiend effect art: " + fileName);
                        // The texture is destroyed so the undecoded placeholder does not linger as
                        // an unused object.
                        Object.Destroy(texture);
                        return null;
                    }
                    texture.name = "SHADOWFIEND_" + Path.GetFileNameWithoutExtension(fileName);
                    // Clamp keeps the opposite edge from bleeding in at the borders of each
                    // sprite, since these meshes show the whole texture exactly once.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.anisoLevel = 2;
                    return texture;
                }
            }
            catch (System.Exception e)
            {
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend effect art load failed (" + fileName + "): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets each property only when the shader declares it, so the same routine works on the
        /// RoR2 particle shaders and on the built-in fallbacks, which name their slots differently.
        /// The tint goes to every known color slot.
        /// </summary>
        private static Material CreateMaterial(Shader shader, Texture2D texture, Color tint, string name, bool additive)
        {
            Material material = new Material(shader);
            material.name = name;
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint);
            if (material.HasProperty("_MainColor")) material.SetColor("_MainColor", tint);
            if (texture)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }
            // Additive maps to 1 and alpha blending to 0 on both blend switches, and the _ADDITIVE
            // keyword below follows the same flag, so all three stay consistent.
            if (material.HasProperty("_Additive")) material.SetFloat("_Additive", additive ? 1f : 0f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", additive ? 1f : 0f);
            // Keep particle textures soft instead of snapping each channel to 0/1.
            if (material.HasProperty("_EnableCutout")) material.SetFloat("_EnableCutout", 0f);
            // A value of 0 matches CullMode.Off, drawing both faces so quads and discs stay
            // visible from behind.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            if (additive) material.EnableKeyword("_ADDITIVE");
            else material.DisableKeyword("_ADDITIVE");
            material.SetOverrideTag("RenderType", "Transparent");
            // 3000 is Unity's Transparent queue, so these draw after opaque geometry, in line with
            // the Transparent RenderType tag.
            material.renderQueue = 3000;
            material.enableInstancing = false;
            return material;
        }

        /// <summary>
        /// Postfix increment: call 0 gives PrimarySound, call 1 gives PrimarySound2, call 2 gives
        /// PrimarySound again, and so on.
        /// </summary>
        internal static string NextPrimarySound() => (_primaryIndex++ % 2 != 1) ? PrimarySound : PrimarySound2;

        /// <summary>
        /// Fires an orb, a trail and three fire sprites along the aim line. For example, range 100
        /// gives length 70 and a life of 70/55 ≈ 1.27 s, while range 10 gives 0.18 s, clamped up to
        /// 0.25.
        /// </summary>
        internal static void SoulBolt(CharacterBody body, Vector3 origin, Vector3 direction, float range)
        {
            if (!Ready(body)) return;
            Vector3 dir = AimDirection(direction, body.transform.forward);
            // The effect starts 0.8 units ahead of the origin along the aim.
            Vector3 center = origin + dir * 0.8f;
            // UpVector avoids a degenerate LookRotation when aiming straight up or down.
            Quaternion rot = Quaternion.LookRotation(dir, UpVector(dir));
            float length = Mathf.Min(range, 70f);
            float life = Mathf.Clamp(length / 55f, 0.25f, 1.6f);
            if (_quadMesh && _orb) Spawn(ShadowFiendMeshVfx.Shape.Bolt, _quadMesh, _orb, body, center, rot, life, 1.5f, 1.5f, 0f, length, dir);
            if (_trailMesh && _trail) Spawn(ShadowFiendMeshVfx.Shape.Trail, _trailMesh, _trail, body, center, rot, life, 1f, 1f, 0f, length, dir);
            if (_quadMesh && _fire)
            {
                // Sprites sit at 25, 45 and 65 percent of the length, with delays of 0.2, 0.38 and
                // 0.56 of life, so the farther ones appear later.
                for (int i = 0; i < 3; i++)
                    Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fire, body, center + dir * (length * (0.25f + i * 0.2f)), rot, 0.22f, 0.9f, 0.9f, 0f, 0f, Vector3.up, life * (0.2f + i * 0.18f));
            }
        }

        internal static void Shadowraze(CharacterBody body, Vector3 point, float radius)
        {
            if (!Ready(body)) return;
            if (_ringMesh && _ring)
            {
                // The soft ring is 0.65 of the radius, is lifted 0.03 higher so the two flat discs
                // do not share a plane, and is delayed 0.06 s.
                SpawnGroundRing(body, point + Vector3.up * 0.05f, radius, 0.7f, _ring, 1f);
                SpawnGroundRing(body, point + Vector3.up * 0.08f, radius * 0.65f, 0.55f, _ringSoft, 0.8f, 0.06f);
            }
            // Ready has already confirmed _fire, so only the quad mesh is checked here. A null
            // _fireCore or _fireDark is dropped inside Spawn.
            if (!_quadMesh) return;
            // Flame columns at the blast zone, staggered across the impact window.
            for (int i = 0; i < 7; i++)
            {
                // t runs from 0 to 1 over the seven columns. i=0 sits at 0.12·radius with full
                // width and no delay; i=6 sits at 1.17·radius with 0.45 width and a 0.168 s delay,
                // so the flames narrow as they rise.
                float t = i / 6f;
                float height = radius * (0.12f + t * 1.05f);
                float width = radius * Mathf.Lerp(1f, 0.45f, t);
                float delay = i * 0.028f;
                Vector3 position = point + Vector3.up * height;
                Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fire, body, position, rot, 0.5f + t * 0.25f, width * 1.5f, width * 1.7f, 0f, 0f, Vector3.up, delay);
                // Core flames appear only where t < 0.6, which is the lowest four columns (t = 0,
                // 0.17, 0.33, 0.5).
                if (t < 0.6f) Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireCore, body, position + Vector3.up * 0.2f, rot, 0.35f + t * 0.2f, width * 0.7f, width * 0.9f, 0f, 0f, Vector3.up, delay + 0.02f);
            }
            // Ten randomly placed puffs fall between 15 and 90 percent of the radius. i % 3 == 0
            // picks dark fire for i = 0, 3, 6 and 9, four of the ten.
            for (int i = 0; i < 10; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float dist = radius * Random.Range(0.15f, 0.9f);
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                float height = radius * Random.Range(0.1f, 0.55f);
                Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, i % 3 == 0 ? _fireDark : _fire, body, point + offset + Vector3.up * height,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), 0.45f + Random.Range(0f, 0.3f), radius * Random.Range(0.4f, 0.8f), radius * Random.Range(0.5f, 1f), 0f, 0f, Vector3.up, Random.Range(0.02f, 0.16f));
            }
            // The impact sound is scheduled through ShadowFiendAudio half a unit above the blast
            // point.
            ShadowFiendAudio.PlayDelayed(RazeImpactSound, point + Vector3.up * 0.5f, 0.05f, 0.9f, ShadowFiendAudio.Channel.Skill);
        }

        internal static void Frenzy(CharacterBody body)
        {
            if (!Ready(body)) return;
            Vector3 center = body.corePosition;
            Quaternion facing = Quaternion.LookRotation(body.transform.forward, Vector3.up);
            // Dual-hand cast flame: two billow bursts swept forward + a shadow core.
            if (_quadMesh && _fire)
            {
                for (int s = 0; s < 2; s++)
                {
                    // s=0 gives the left side (-1) and s=1 the right (+1). Each burst sits one
                    // unit to that side, faces forward bent 0.9 toward it (about 42 degrees
                    // outward), and travels 1.6 along perp.
                    float side = (s == 0) ? -1f : 1f;
                    Vector3 perp = body.transform.right * side;
                    Vector3 forward = body.transform.forward + perp * 0.9f;
                    Quaternion rot = Quaternion.LookRotation(forward.normalized, Vector3.up);
                    Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fire, body, center + perp * 1.0f, rot, 0.55f, 3f, 2.6f, 0f, 1.6f, perp);
                }
                // The shadow core uses facing, the body's own forward, and has no travel.
                Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireCore, body, center, facing, 0.4f, 2.6f, 2.6f, 0f, 0f, Vector3.up);
            }
            // The ring sits at the feet (transform.position), not at corePosition.
            if (_ringMesh && _ring)
                SpawnGroundRing(body, body.transform.position + Vector3.up * 0.05f, 4.5f, 0.55f, _ring, 1f);
            // Shadow tendrils radiating around the caster.
            if (_quadMesh && _fireDark)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Eight tendrils at 45-degree steps, 1.2 units out and 0.5 up. Each travels
                    // 1.3 along its own direction, with delays from 0 to 0.14 s.
                    float angle = i * Mathf.PI * 2f / 8f;
                    Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireDark, body, body.transform.position + dir * 1.2f + Vector3.up * 0.5f,
                        Quaternion.LookRotation(dir, Vector3.up), 0.5f, 1.6f, 1.6f, 0f, 1.3f, dir, i * 0.02f);
                }
            }
        }

        internal static void RequiemCharge(CharacterBody body, int souls, float duration)
        {
            if (!Ready(body) || !_quadMesh || !_fire) return;
            Vector3 center = body.corePosition;
            // Souls are clamped to between 6 and 24 sprites, so 3 souls still give 6 and 30 give
            // 24.
            int count = Mathf.Clamp(souls, 6, 24);
            // Spawns are spread evenly over the charge. For example, a duration of 1.2 with 6
            // sprites gives an interval of 0.2, so delays run from 0 to 1.0 s.
            float interval = duration / Mathf.Max(1, count);
            for (int i = 0; i < count; i++)
            {
                float angle = i * (Mathf.PI * 2f / count);
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Each sprite starts 3.2 units out on a horizontal circle around corePosition.
                Vector3 start = center + radial * 3.2f;
                // Drive inward (-radial) over the charge window: a converging ring of souls.
                Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireCore, body, start, Quaternion.LookRotation(-radial, Vector3.up), 0.45f, 0.8f, 0.8f, 0f, -2.6f, radial, i * interval);
            }
            // The cast sound plays at once, unlike the delayed impact sounds.
            ShadowFiendAudio.Play(RequiemSound, center, 1f, ShadowFiendAudio.Channel.Skill);
        }

        internal static void RequiemBlast(CharacterBody body, int souls)
        {
            if (!Ready(body)) return;
            ShadowFiendConfig cfg = ShadowFiendPlugin.Cfg;
            // The radius comes from config and is never below 5, so a configured 3 becomes 5.
            float radius = Mathf.Max(5f, cfg.RequiemRadius.Value);
            Vector3 center = body.corePosition;
            if (_ringMesh && _ring)
            {
                SpawnGroundRing(body, body.transform.position + Vector3.up * 0.05f, radius, 0.95f, _ring, 1f);
                SpawnGroundRing(body, body.transform.position + Vector3.up * 0.1f, radius * 0.72f, 0.75f, _ringSoft, 0.8f, 0.1f);
            }
            if (!_quadMesh) return;
            // One large central flash, 5 units wide, with no travel.
            if (_fireCore) Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireCore, body, center, Quaternion.identity, 0.5f, 5f, 5f, 0f, 0f, Vector3.up);
            // Numerous souls bursting outward across the blast.
            int count = Mathf.Clamp(souls, 6, 24);
            for (int i = 0; i < count; i++)
            {
                // Angles are evenly spaced, with up to ±0.08 rad (about 4.6 degrees) of random
                // jitter.
                float angle = i * (Mathf.PI * 2f / count) + Random.Range(-0.08f, 0.08f);
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Each soul starts 0.8 out and travels 0.9·radius. Delays cycle 0.03, 0.055, 0.08,
                // 0.105 and 0.13 by i % 5.
                Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fire, body, center + radial * 0.8f, Quaternion.LookRotation(radial, Vector3.up),
                    0.75f, 1.7f, 1.7f, 0f, radius * 0.9f, radial, 0.03f + (i % 5) * 0.025f);
            }
            // Dark smoke wrapping the wave edge.
            if (_fireDark)
                for (int i = 0; i < 16; i++)
                {
                    // The sixteen puffs close the full circle at 0.55 of the radius.
                    float angle = i * (Mathf.PI * 2f / 16f);
                    Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Puffs start 0.6 above the feet and travel another 0.4·radius outward, with
                    // delays from 0 to 0.18 s.
                    Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireDark, body, body.transform.position + radial * radius * 0.55f + Vector3.up * 0.6f,
                        Quaternion.LookRotation(radial, Vector3.up), 0.6f, 2.4f, 2.8f, 0f, radius * 0.4f, radial, i * 0.012f);
                }
            // The impact sound is scheduled through ShadowFiendAudio at corePosition.
            ShadowFiendAudio.PlayDelayed(RequiemImpactSound, center, 0.05f, 1f, ShadowFiendAudio.Channel.Skill);
        }

        internal static void SoulGain(CharacterBody body, int souls)
        {
            if (!Ready(body) || !_quadMesh || !_fireCore) return;
            Vector3 position = body.corePosition + Vector3.up * 0.9f;
            // Scale grows by 0.07 per soul from 0.7 and is capped at 2.2. 10 souls give 1.4, 22 or
            // more give the cap, and zero or negative counts give 0.7.
            float scale = Mathf.Clamp(0.7f + souls * 0.07f, 0.7f, 2.2f);
            // A single core flare that rises 1.1 along world up.
            Spawn(ShadowFiendMeshVfx.Shape.Sprite, _quadMesh, _fireCore, body, position, Quaternion.identity, 0.55f, scale, scale, 0f, 1.1f, Vector3.up);
        }

        /// <summary>
        /// Passes width 1 and the given radius to the component, with the body's forward as
        /// direction. The unit disc mesh is not scaled here; radius goes to the component.
        /// </summary>
        private static void SpawnGroundRing(CharacterBody body, Vector3 position, float radius, float life, Material material, float heightScale, float delay = 0f)
        {
            if (!material || !_ringMesh) return;
            Spawn(ShadowFiendMeshVfx.Shape.Ring, _ringMesh, material, body, position, Quaternion.identity, life, 1f, heightScale, radius, 0f, body.transform.forward, delay);
        }

        /// <summary>
        /// True only with a live body, a completed Setup and the main fire material. Every public
        /// effect begins with this check.
        /// </summary>
        private static bool Ready(CharacterBody body) => body && _ready && _fire;

        private static void Spawn(ShadowFiendMeshVfx.Shape shape, Mesh mesh, Material material, CharacterBody body, Vector3 position,
            Quaternion rotation, float life, float width, float height, float radius, float travel, Vector3 direction, float delay = 0f, Vector3 velocity = default)
        {
            if (!mesh || !material) return;
            try
            {
                // The object name carries the shape, for example "ShadowFiendRingFX".
                GameObject go = new GameObject("ShadowFiend" + shape + "FX");
                go.transform.SetPositionAndRotation(position, rotation);
                // Width, height and radius are not applied here; they go to the component, and
                // until it changes the scale the object renders at zero size.
                go.transform.localScale = Vector3.zero;
                var filter = go.AddComponent<MeshFilter>();
                // sharedMesh and sharedMaterial point at the one static asset rather than a
                // per-object copy, so all spawned objects share it.
                filter.sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                var component = go.AddComponent<ShadowFiendMeshVfx>();
                // All timing and motion values, including the start position and rotation, go to
                // Configure. Nothing here moves or destroys the object.
                component.Configure(shape, life, width, height, radius, travel, direction, position, delay, velocity, rotation);
            }
            catch (System.Exception e)
            {
                // A failed spawn is logged, and the calling effect carries on with its remaining
                // pieces.
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend FX spawn failed: " + e.Message);
            }
        }

        private static Vector3 AimDirection(Vector3 direction, Vector3 fallback)
        {
            // A near-zero direction (squared length under 0.001) is replaced by the fallback. If
            // that is also near zero the result is world forward; otherwise it is normalized.
            if (direction.sqrMagnitude < 0.001f) direction = fallback;
            return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
        }

        private static Vector3 UpVector(Vector3 forward)
            => Mathf.Abs(forward.y) > 0.985f ? Vector3.forward : Vector3.up;

        // Unit meshes: an upright quad (u across, v rises from the origin,
        // so callers pass width/height directly), a flat XZ disc of radius 1,
        // and a flat ribbon lying in its local XZ plane (used with LookRotation for bolt trails).

        private static Mesh BuildQuadMesh()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            vertices.Add(new Vector3(-0.5f, 0f, 0f)); vertices.Add(new Vector3(0.5f, 0f, 0f));
            vertices.Add(new Vector3(-0.5f, 1f, 0f)); vertices.Add(new Vector3(0.5f, 1f, 0f));
            var uvs = new System.Collections.Generic.List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // Triangles 0,3,1 and 0,2,3 are wound clockwise as seen from local -Z, which is
            // Unity's front-face order.
            var triangles = new System.Collections.Generic.List<int> { 0, 3, 1, 0, 2, 3 };
            return Finish(vertices, uvs, triangles, "ShadowFiendQuadFX");
        }

        private static Mesh BuildDiscMesh()
        {
            // 48 segments give a centre vertex plus 49 rim vertices, 50 in total, and 48·3 = 144
            // indices. The last rim vertex repeats the first so the fan closes without wrapping
            // the index.
            var vertices = new System.Collections.Generic.List<Vector3>(50);
            var uvs = new System.Collections.Generic.List<Vector2>(50);
            var triangles = new System.Collections.Generic.List<int>(144);
            const int segments = 48;
            vertices.Add(new Vector3(0f, 0f, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= segments; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                vertices.Add(new Vector3(cos, 0f, sin));
                // UVs map the unit circle onto the texture square, with the centre at (0.5, 0.5).
                uvs.Add(new Vector2(cos * 0.5f + 0.5f, sin * 0.5f + 0.5f));
            }
            // Each triangle (0, i+1, i) is clockwise when viewed from above, so the disc faces +Y.
            for (int i = 1; i <= segments; i++) { triangles.Add(0); triangles.Add(i + 1); triangles.Add(i); }
            return Finish(vertices, uvs, triangles, "ShadowFiendRingFX");
        }

        private static Mesh BuildTrailMesh()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            // The ribbon spans -1 to 1 on X and ±0.12 on Z, flat at Y=0.
            vertices.Add(new Vector3(-1f, 0f, -0.12f)); vertices.Add(new Vector3(1f, 0f, -0.12f));
            vertices.Add(new Vector3(-1f, 0f, 0.12f)); vertices.Add(new Vector3(1f, 0f, 0.12f));
            var uvs = new System.Collections.Generic.List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            var triangles = new System.Collections.Generic.List<int> { 0, 3, 1, 0, 2, 3 };
            return Finish(vertices, uvs, triangles, "ShadowFiendTrailFX");
        }

        private static Mesh Finish(System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<Vector2> uvs,
            System.Collections.Generic.List<int> triangles, string name)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            // Only meshes above 65535 vertices need 32-bit indices; these have 4 or 50, so they
            // stay 16-bit.
            if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Normals and bounds are derived after the geometry is set, and the bounds are what
            // renderer culling uses.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
