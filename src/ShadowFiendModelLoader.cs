/*
 * Replaces a survivor prefab's visible model with a skinned mesh built from a model file embedded
 * in the assembly, and can build an alternate skin from a second embedded model. The Data and
 * Arcana properties load and parse both resources once, on first access. Install takes a template
 * material from the existing model and builds a rig of bone transforms with one
 * SkinnedMeshRenderer per part under the CharacterModel. It then hides the old renderers, strips
 * the old animators and skin controllers, registers the new renderers and points ChildLocator
 * entries at rig bones. BuildArcanaSkin depends on that rig, finding bones and renderers by the
 * names BuildRig gave them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace ShadowFiendMod
{
    /// <summary>
    /// All state lives in static fields, so the loaded model data is shared by every prefab the
    /// model is installed on.
    /// </summary>
    internal static class ShadowFiendModelLoader
    {
        /// <summary>
        /// Manifest resource names of the embedded model files; a name with no matching resource
        /// yields a null stream, which LoadData and LoadArcana treat as a missing model.
        /// </summary>
        private const string ModelResource = "ShadowFiend.Assets.ShadowFiend.model";
        private const string ArcanaModelResource = "ShadowFiend.Assets.ShadowFiendArcana.model";
        /// <summary>
        /// InstallInternal looks for this child name to detect an earlier install, Rollback to
        /// remove the rig, and RemapChildLocator adds it as a lookup target for the rig root.
        /// </summary>
        internal const string RigName = "ShadowFiendRig";
        /// <summary>
        /// Height, in the model transform's local units, that the body part's vertical span is
        /// scaled to; e.g. a span of 1.2 gives a rig scale of 2.40 / 1.2 = 2.0.
        /// </summary>
        private const float TargetHeight = 2.40f;
        /// <summary>
        /// Fraction of the source height the rig is lifted by; at 0 the lift computed in BuildRig
        /// is always 0.
        /// </summary>
        private const float HoverFraction = 0.00f;
        /// <summary>
        /// Local z offset of the rig inside the model transform; it is the rig's own position, so
        /// the rig scale does not apply to it.
        /// </summary>
        private const float BackOffset = -1.15f;
        /// <summary>
        /// GetField returns null when a field of that name is absent, and RemapChildLocator and
        /// RegisterRenderers then skip the step that needs it.
        /// </summary>
        private static readonly FieldInfo TransformPairsField = typeof(ChildLocator).GetField(
            "transformPairs",
            BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo MainSkinnedMeshRendererField = typeof(CharacterModel).GetField(
            "mainSkinnedMeshRenderer",
            BindingFlags.NonPublic | BindingFlags.Instance);
        // Locator names map to the bone names of the bundled rig.
        // Names without a match keep their original transform.
        private static readonly Dictionary<string, string> ChildLocatorMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Chest", "Spine2_JNT" },
                { "Stomach", "Spine1_JNT" },
                { "Pelvis", "Spine0_JNT" },
                { "Base", "Spine0_JNT" },
                { "Root", "Root0_JNT" },
                { "Head", "Head0_JNT" },
                { "HeadCenter", "Head0_JNT" },
                { "ThighL", "LeftArm0_JNT" },
                { "ThighR", "RightArm0_JNT" },
                { "CalfL", "LeftArm1_JNT" },
                { "CalfR", "RightArm1_JNT" },
                { "FootL", "LeftArm2_JNT" },
                { "FootR", "RightArm2_JNT" },
                { "UpperArmL", "LeftArm0_JNT" },
                { "UpperArmR", "RightArm0_JNT" },
                { "LowerArmL", "LeftArm1_JNT" },
                { "LowerArmR", "RightArm1_JNT" },
                { "HandL", "LeftWrist0_JNT" },
                { "HandR", "RightWrist0_JNT" },
                { "GunL", "LeftWrist0_JNT" },
                { "GunR", "RightWrist0_JNT" },
                { "MuzzleLeft", "LeftWrist0_JNT" },
                { "MuzzleRight", "RightWrist0_JNT" },
                { "MuzzleCenter", "Head0_JNT" }
            };

        /// <summary>
        /// Parsed default and alternate models; each stays null when its resource is missing or
        /// fails to parse.
        /// </summary>
        private static ShadowFiendModelData _data;
        private static ShadowFiendModelData _arcana;
        /// <summary>
        /// Set at the very start of LoadData, so a failed load is not retried on later accesses.
        /// </summary>
        private static bool _loadAttempted;

        /// <summary>
        /// The first access to either Data or Arcana runs LoadData, which fills both fields in one
        /// pass.
        /// </summary>
        internal static ShadowFiendModelData Data
        {
            get
            {
                if (!_loadAttempted)
                {
                    LoadData();
                }
                return _data;
            }
        }

        internal static ShadowFiendModelData Arcana
        {
            get
            {
                if (!_loadAttempted)
                {
                    LoadData();
                }
                return _arcana;
            }
        }

        /// <summary>
        /// Reads the default model into _data and then calls LoadArcana. When the default resource
        /// is absent, the early return leaves LoadArcana uncalled, so Arcana stays null as well. A
        /// parse exception instead falls through to the arcana load.
        /// </summary>
        private static void LoadData()
        {
            _loadAttempted = true;
            try
            {
                // GetManifestResourceStream returns null when the assembly has no resource of this
                // name.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ModelResource))
                {
                    if (stream == null)
                    {
                        ShadowFiendPlugin.Log.LogError(
                            "ShadowFiend model is missing from the DLL; the survivor keeps the Commando model.");
                        return;
                    }
                    // The buffer is sized from the stream length and filled in a loop because Read
                    // may return fewer bytes than asked for; a zero or negative read ends the loop
                    // and leaves the rest of the buffer zeroed.
                    byte[] bytes = new byte[stream.Length];
                    int total = 0;
                    while (total < bytes.Length)
                    {
                        int read = stream.Read(bytes, total, bytes.Length - total);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                    }
                    _data = ShadowFiendModelData.Parse(bytes);
                    // Part names are collected only for the log line below.
                    List<string> partNames = new List<string>();
                    for (int i = 0; i < _data.Parts.Length; i++)
                    {
                        partNames.Add(_data.Parts[i].Name);
                    }
                    ShadowFiendPlugin.Log.LogInfo(
                        "ShadowFiend model loaded: " + _data.Bones.Length + " bones, " +
                        _data.TotalVertexCount + " verts, " +
                        _data.Parts.Length + " parts (" + string.Join(", ", partNames.ToArray()) + "), " +
                        _data.Clips.Length + " clips.");
                }
            }
            catch (Exception ex)
            {
                // With _data null, InstallInternal sees no model and leaves the prefab unchanged.
                _data = null;
                ShadowFiendPlugin.Log.LogError("Could not load the ShadowFiend model: " + ex);
            }
            LoadArcana();
        }

        /// <summary>
        /// Same read-and-parse steps as LoadData, but for the alternate model. Failures are logged
        /// as warnings with only the exception message and leave _arcana null, which
        /// BuildArcanaSkin reports as "arcana model not loaded".
        /// </summary>
        private static void LoadArcana()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ArcanaModelResource))
                {
                    if (stream == null)
                    {
                        ShadowFiendPlugin.Log.LogWarning(
                            "ShadowFiend arcana model is missing from the DLL; only the default skin is available.");
                        return;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int total = 0;
                    while (total < bytes.Length)
                    {
                        int read = stream.Read(bytes, total, bytes.Length - total);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                    }
                    _arcana = ShadowFiendModelData.Parse(bytes);
                    ShadowFiendPlugin.Log.LogInfo(
                        "ShadowFiend arcana loaded: " + _arcana.Bones.Length + " bones, " +
                        _arcana.TotalVertexCount + " verts, " + _arcana.Parts.Length + " parts.");
                }
            }
            catch (Exception ex)
            {
                _arcana = null;
                ShadowFiendPlugin.Log.LogWarning("Could not load the ShadowFiend arcana model: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the rig was installed or already present, and false otherwise; any
        /// exception from InstallInternal is logged and followed by Rollback, so the prefab is not
        /// left half-converted.
        /// </summary>
        internal static bool Install(GameObject prefab)
        {
            try
            {
                return InstallInternal(prefab);
            }
            catch (Exception ex)
            {
                ShadowFiendPlugin.Log.LogError(
                    "ShadowFiend model installation failed; the survivor keeps the Commando model: " + ex);
                Rollback(prefab);
                return false;
            }
        }

        /// <summary>
        /// Destroys the rig object if present and re-enables every renderer under the
        /// CharacterModel; renderers are only re-enabled when a rig was found.
        /// </summary>
        private static void Rollback(GameObject prefab)
        {
            if (!prefab)
            {
                return;
            }
            try
            {
                CharacterModel characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
                if (characterModel)
                {
                    // Transform.Find with a plain name checks only direct children, matching how
                    // BuildRig parents the rig directly under the model transform.
                    Transform rig = characterModel.transform.Find(RigName);
                    if (rig)
                    {
                        // Destroy takes effect at the end of the frame, so the rig's own renderers
                        // still appear in the list below and are enabled along with the rest.
                        UnityEngine.Object.Destroy(rig.gameObject);
                        Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
                        for (int i = 0; i < renderers.Length; i++)
                        {
                            if (renderers[i])
                            {
                                renderers[i].enabled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShadowFiendPlugin.Log.LogError("ShadowFiend model rollback failed: " + ex);
            }
        }

        /// <summary>
        /// Order matters here. The template material is chosen before RemoveCommandoDrivers
        /// destroys the ModelSkinController whose skin defs FindTemplateMaterial also scores. The
        /// rig must exist before renderers are hidden, registered and the locator remapped, since
        /// each of those steps is handed the rig.
        /// </summary>
        private static bool InstallInternal(GameObject prefab)
        {
            if (!prefab)
            {
                return false;
            }
            CharacterModel characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
            if (!characterModel)
            {
                ShadowFiendPlugin.Log.LogWarning("No CharacterModel found on " + prefab.name +
                                                 "; ShadowFiend model not installed.");
                return false;
            }
            Transform modelTransform = characterModel.transform;
            // An existing rig means the prefab was already converted, so repeated calls change
            // nothing and still report success.
            if (modelTransform.Find(RigName))
            {
                return true;
            }
            ShadowFiendModelData data = Data;
            // Reading Data triggers the one-time load; a missing model, or one with no bones or no
            // vertices, leaves the prefab untouched.
            if (data == null || data.Bones.Length == 0 || data.TotalVertexCount == 0)
            {
                return false;
            }

            ModelSkinController skinController = characterModel.GetComponent<ModelSkinController>();
            Material template = FindTemplateMaterial(characterModel, skinController);
            if (!template)
            {
                // FindTemplateMaterial already tries these shader names, so this branch only
                // matters when it returned nothing at all.
                Shader fallbackShader = Shader.Find("Hopoo Games/Deferred/Standard") ??
                                        Shader.Find("Standard");
                if (fallbackShader)
                {
                    template = new Material(fallbackShader);
                    ShadowFiendPlugin.Log.LogWarning(
                        "Commando material was not available; using a fallback shader.");
                }
            }
            if (!template)
            {
                ShadowFiendPlugin.Log.LogError("No material was available for the ShadowFiend model.");
                return false;
            }
            LogMaterialInfo(template);

            // BuildRig parents the rig under the model transform, so from here on the
            // CharacterModel's child renderers include the new parts.
            Transform rig = BuildRig(modelTransform, data, template);
            if (!rig)
            {
                return false;
            }
            rig.gameObject.AddComponent<ShadowFiendModelAnimator>().InitializeForPrefab();
            // Hides every renderer outside the rig, removes the old animation and skin components,
            // and then makes the rig's renderers the CharacterModel's base renderers.
            HideCommandoVisuals(characterModel, rig);
            RemoveCommandoDrivers(characterModel, prefab);
            RegisterRenderers(characterModel, rig);
            RemapChildLocator(characterModel.GetComponent<ChildLocator>(), rig, data);
            LogRigPlacement(prefab, characterModel, rig, data);
            ShadowFiendPlugin.Log.LogInfo(
                "ShadowFiend model installed on " + prefab.name + ": template=" + template.name +
                ", shader=" + template.shader.name + ", " +
                "scale=" + rig.localScale.x.ToString("0.0000") + ".");
            return true;
        }

        /// <summary>
        /// Picks the highest-scoring material, first among the shared materials of the model's
        /// renderers and then among the default materials of every skin def. A result is accepted
        /// only with a positive score. Otherwise a new material on a fallback shader is made. If no
        /// such shader is found, the best candidate is returned as it stands, which may have a
        /// non-positive score or be null.
        /// </summary>
        private static Material FindTemplateMaterial(CharacterModel characterModel, ModelSkinController skins)
        {
            // Score every source so animated texture/light effects can never replace the solid
            // Commando material merely because an effect appears earlier.
            Material best = null;
            // Starting at int.MinValue with a strict comparison means a missing material, which
            // also scores int.MinValue, is never chosen, and ties keep the earlier candidate.
            int bestScore = int.MinValue;
            Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // A null renderer entry gives a null candidate, which scores int.MinValue and is
                // passed over.
                Material candidate = renderers[i] ? renderers[i].sharedMaterial : null;
                int score = ScoreMaterial(candidate, renderers[i] is SkinnedMeshRenderer);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            if (best != null && bestScore > 0)
            {
                return best;
            }

            // The skin-def pass keeps the best score from the renderer pass, so a skin material
            // wins only by scoring strictly higher. Skin materials are scored as non-skinned,
            // without the 30-point bonus.
            SkinDef[] skinDefs = skins ? skins.skins : null;
            if (skinDefs != null)
            {
                for (int i = 0; i < skinDefs.Length; i++)
                {
                    SkinDef skinDef = skinDefs[i];
                    if (!skinDef)
                    {
                        continue;
                    }
                    // Skin defs without params or renderer infos contribute nothing.
                    SkinDefParams parameters = skinDef.skinDefParams;
                    if (parameters == null || parameters.rendererInfos == null)
                    {
                        continue;
                    }
                    for (int r = 0; r < parameters.rendererInfos.Length; r++)
                    {
                        Material candidate = parameters.rendererInfos[r].defaultMaterial;
                        int score = ScoreMaterial(candidate, false);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }
                }
            }
            if (best != null && bestScore > 0)
            {
                return best;
            }

            // SafeFindShader turns a throw into null, so the ?? chain moves on to the next shader
            // name.
            Shader fallback = SafeFindShader("Hopoo Games/Deferred/Standard") ??
                              SafeFindShader("Standard");
            if (fallback)
            {
                ShadowFiendPlugin.Log.LogWarning("No solid character material was found; falling back to " +
                                                 fallback.name + ".");
                Material material = new Material(fallback);
                material.name = "ShadowFiendFallbackMaterial";
                return material;
            }
            return best;
        }

        private static Shader SafeFindShader(string name)
        {
            try
            {
                return Shader.Find(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Scores how likely a material is to be a solid character surface. A null material or
        /// shader scores int.MinValue. Shader names containing Distortion score -100, and /FX/ or
        /// CloudRemap -90, whatever else is true. Otherwise points add up. For example, a skinned
        /// renderer's material on a shader named with both Deferred and Standard, with a main
        /// texture, scores 30 + 50 + 10 + 5 = 95. The same material with renderQueue 3000 and
        /// _SrcBlend 5 scores 95 - 40 - 10 = 45.
        /// </summary>
        private static int ScoreMaterial(Material material, bool skinned)
        {
            if (!material || !material.shader)
            {
                return int.MinValue;
            }
            string name = material.shader.name ?? string.Empty;
            int score = skinned ? 30 : 0;
            // The tests run in order, so Distortion wins over the FX tests when a name matches
            // both.
            if (name.IndexOf("Distortion", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return -100;
            }
            if (name.IndexOf("/FX/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("CloudRemap", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return -90;
            }
            if (name.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 50;
            }
            if (name.IndexOf("Deferred", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 10;
            }
            if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex"))
            {
                score += 5;
            }
            // Queues of 3000 and above are the transparent range.
            if (material.renderQueue >= 3000)
            {
                score -= 40;
            }
            // A source blend factor above 1.5 means something other than Zero (0) or One (1), i.e.
            // a blended material.
            if (material.HasProperty("_SrcBlend") && material.GetFloat("_SrcBlend") > 1.5f)
            {
                score -= 10;
            }
            return score;
        }

        /// <summary>
        /// Logs the template shader's property names and keywords; any failure becomes a warning,
        /// so this logging cannot stop the install.
        /// </summary>
        private static void LogMaterialInfo(Material template)
        {
            try
            {
                int count = template.shader ? template.shader.GetPropertyCount() : 0;
                List<string> names = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    names.Add(template.shader.GetPropertyName(i));
                }
                ShadowFiendPlugin.Log.LogInfo("ShadowFiend material template shader=" +
                    (template.shader ? template.shader.name : "null") +
                    "; properties=" + string.Join(", ", names.ToArray()) +
                    "; keywords=" + string.Join(", ", template.shaderKeywords));
            }
            catch (Exception ex)
            {
                ShadowFiendPlugin.Log.LogWarning("Could not inspect the ShadowFiend material template: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the world-space vertical extent of all rig renderers together with the body, model
        /// and rig heights, for checking where the model stands. It returns quietly when the rig
        /// has no skinned mesh, and any exception becomes a warning.
        /// </summary>
        private static void LogRigPlacement(GameObject prefab, CharacterModel characterModel,
            Transform rig, ShadowFiendModelData data)
        {
            try
            {
                SkinnedMeshRenderer primary = rig.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (!primary || primary.sharedMesh == null)
                {
                    return;
                }
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                SkinnedMeshRenderer[] renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (!renderers[i] || renderers[i].sharedMesh == null)
                    {
                        continue;
                    }
                    Bounds bounds = renderers[i].bounds;
                    if (bounds.min.y < minY)
                    {
                        minY = bounds.min.y;
                    }
                    if (bounds.max.y > maxY)
                    {
                        maxY = bounds.max.y;
                    }
                }
                Transform body = prefab.transform;
                ShadowFiendPlugin.Log.LogInfo(
                    "ShadowFiend rig placement: localY=" + rig.localPosition.y.ToString("0.000") +
                    ", worldFeet=" + minY.ToString("0.000") +
                    ", worldHead=" + maxY.ToString("0.000") +
                    ", bodyY=" + body.position.y.ToString("0.000") +
                    ", modelLocalY=" + characterModel.transform.localPosition.y.ToString("0.000") +
                    ", meshHeight=" + (maxY - minY).ToString("0.000") + ".");
            }
            catch (Exception ex)
            {
                ShadowFiendPlugin.Log.LogWarning("Could not log the ShadowFiend rig placement: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first skinned renderer under the model that has a mesh, or null when there
        /// is none.
        /// </summary>
        private static SkinnedMeshRenderer FindCommandoRenderer(CharacterModel characterModel)
        {
            SkinnedMeshRenderer[] renderers = characterModel.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] && renderers[i].sharedMesh)
                {
                    return renderers[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the template into a new material, so the template itself is never changed,
        /// applies the part's embedded textures and then forces plain opaque rendering. Every
        /// property write is guarded by HasProperty, so a template lacking a property simply skips
        /// it. Names follow "ShadowFiend" + partName + "Material".
        /// </summary>
        private static Material BuildMaterial(Material template, ShadowFiendModelData.Part part, string partName)
        {
            Material material = new Material(template);
            material.name = "ShadowFiend" + partName + "Material";
            if (part != null && part.ColorPng != null && part.ColorPng.Length > 0)
            {
                // If decoding fails, LoadTexture returns null and the main texture slot is set to
                // null.
                Texture2D color = LoadTexture(part.ColorPng, "ShadowFiend" + partName + "Color", false);
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", color);
                }
                if (material.HasProperty("_MainTex_ST"))
                {
                    // Tiling 1,1 and offset 0,0 replace any scale or offset carried over from the
                    // template.
                    material.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));
                }
            }
            if (part != null && part.NormalPng != null && part.NormalPng.Length > 0)
            {
                // The normal map is loaded as linear so its values are not treated as sRGB colour.
                Texture2D normal = LoadTexture(part.NormalPng, "ShadowFiend" + partName + "Normal", true);
                if (material.HasProperty("_NormalTex"))
                {
                    material.SetTexture("_NormalTex", normal);
                }
                if (material.HasProperty("_NormalTex_ST"))
                {
                    material.SetVector("_NormalTex_ST", new Vector4(1f, 1f, 0f, 0f));
                }
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_BumpScale"))
            {
                material.SetFloat("_BumpScale", 1f);
            }
            if (material.HasProperty("_NormalStrength"))
            {
                material.SetFloat("_NormalStrength", 1f);
            }
            // The toggle properties _EnableCutout, _ColorsOn, _FlowmapOn, _PrintOn, _DitherOn and
            // _EliteOn are switched off, and emission is cleared with _EmPower 0 and a null
            // _EmTex, so only the part textures drive the surface.
            if (material.HasProperty("_EnableCutout"))
            {
                material.SetFloat("_EnableCutout", 0f);
            }
            if (material.HasProperty("_Cutoff"))
            {
                material.SetFloat("_Cutoff", 0.5f);
            }
            if (material.HasProperty("_ColorsOn"))
            {
                material.SetFloat("_ColorsOn", 0f);
            }
            if (material.HasProperty("_FlowmapOn"))
            {
                material.SetFloat("_FlowmapOn", 0f);
            }
            if (material.HasProperty("_PrintOn"))
            {
                material.SetFloat("_PrintOn", 0f);
            }
            if (material.HasProperty("_DitherOn"))
            {
                material.SetFloat("_DitherOn", 0f);
            }
            if (material.HasProperty("_EliteOn"))
            {
                material.SetFloat("_EliteOn", 0f);
            }
            if (material.HasProperty("_EmPower"))
            {
                material.SetFloat("_EmPower", 0f);
            }
            if (material.HasProperty("_EmTex"))
            {
                material.SetTexture("_EmTex", null);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.35f);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }
            // The blend setup is reset to opaque: alpha keywords off, _Mode 0, blend One/Zero and
            // depth writes on, so a template set up for transparency still yields an opaque
            // material.
            material.enableInstancing = false;
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            if (material.HasProperty("_Mode"))
            {
                material.SetFloat("_Mode", 0f);
            }
            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            }
            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
            }
            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 1f);
            }
            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 0f);
            }
            // A render queue of -1 makes the material use its shader's own queue instead of one
            // inherited from the template.
            material.renderQueue = -1;
            material.SetOverrideTag("RenderType", "Opaque");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            return material;
        }

        /// <summary>
        /// Decodes PNG bytes into an RGBA32 texture without mipmaps, and LoadImage resizes the 2x2
        /// placeholder to the image's size. On failure the texture is destroyed and null is
        /// returned, which BuildMaterial passes on to SetTexture.
        /// </summary>
        private static Texture2D LoadTexture(byte[] png, string name, bool linear)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            if (!texture.LoadImage(png))
            {
                ShadowFiendPlugin.Log.LogError("Could not decode embedded ShadowFiend texture " + name + ".");
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 4;
            return texture;
        }

        /// <summary>
        /// Builds a root object scaled so the body part is TargetHeight tall, one child transform
        /// per bone arranged into the source hierarchy, and one SkinnedMeshRenderer per non-empty
        /// part, all sharing those bones and one bind-pose array.
        /// </summary>
        private static Transform BuildRig(Transform modelTransform, ShadowFiendModelData data, Material template)
        {
            ShadowFiendModelData.Part body = FindBodyPart(data);
            float min = float.MaxValue;
            float max = float.MinValue;
            Vector3[] positions = body.Positions;
            for (int i = 0; i < positions.Length; i++)
            {
                float y = positions[i].y;
                if (y < min)
                {
                    min = y;
                }
                if (y > max)
                {
                    max = y;
                }
            }
            // Example: body vertices from y = -0.1 to y = 1.1 give sourceHeight 1.2 and scale 2.40
            // / 1.2 = 2.0. A span of 0.001 or less keeps a scale of 1 rather than dividing by
            // almost zero.
            float sourceHeight = max - min;
            float scale = sourceHeight > 0.001f ? TargetHeight / sourceHeight : 1f;
            int layer = modelTransform.gameObject.layer;

            // With HoverFraction at 0.00 this is always 0, so only BackOffset moves the rig away
            // from the model origin.
            float liftToCenter = (max - min) * HoverFraction * scale;
            GameObject rigObject = new GameObject(RigName);
            rigObject.layer = layer;
            // SetParent with worldPositionStays false keeps the local position, rotation and scale
            // set below as given, relative to the model transform.
            rigObject.transform.SetParent(modelTransform, false);
            rigObject.transform.localPosition = new Vector3(0f, liftToCenter, BackOffset);
            rigObject.transform.localRotation = Quaternion.identity;
            rigObject.transform.localScale = Vector3.one * scale;

            // Bones are created in one pass and parented in a second, so a parent index may point
            // to a bone later in the list; a bone whose parent index is negative or out of range
            // stays directly under the rig.
            Transform[] boneTransforms = new Transform[data.Bones.Length];
            for (int i = 0; i < data.Bones.Length; i++)
            {
                GameObject boneObject = new GameObject(data.Bones[i].Name);
                boneObject.layer = layer;
                boneObject.transform.SetParent(rigObject.transform, false);
                boneTransforms[i] = boneObject.transform;
            }
            Matrix4x4[] bindPoses = new Matrix4x4[data.Bones.Length];
            for (int i = 0; i < data.Bones.Length; i++)
            {
                ShadowFiendModelData.Bone sourceBone = data.Bones[i];
                Transform target = boneTransforms[i];
                if (sourceBone.Parent >= 0 && sourceBone.Parent < boneTransforms.Length)
                {
                    target.SetParent(boneTransforms[sourceBone.Parent], false);
                }
                // The local pose is set after reparenting, so BasePosition, BaseRotation and
                // BaseScale are taken relative to the bone's parent, or to the rig for root bones.
                target.localPosition = sourceBone.BasePosition;
                target.localRotation = sourceBone.BaseRotation;
                target.localScale = sourceBone.BaseScale;
                // Bind pose i pairs with renderer.bones[i], since both arrays follow the order of
                // data.Bones.
                bindPoses[i] = sourceBone.InverseBind;
            }
            for (int i = 0; i < data.Parts.Length; i++)
            {
                ShadowFiendModelData.Part part = data.Parts[i];
                // Null or vertex-less parts get no object or renderer.
                if (part == null || part.Positions == null || part.Positions.Length == 0)
                {
                    continue;
                }
                Mesh mesh = new Mesh();
                mesh.name = "ShadowFiend" + part.Name + "Mesh";
                // A new mesh uses 16-bit indices, which cannot reference a vertex past index
                // 65535, so larger parts switch to 32-bit before any triangles are assigned.
                if (part.Positions.Length > 65535)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                // Vertices go in before triangles because Unity checks triangle indices against
                // the vertex count, and tangents are computed from the normals and UVs set here.
                mesh.vertices = part.Positions;
                mesh.normals = part.Normals;
                mesh.uv = part.Uvs;
                mesh.boneWeights = part.Weights;
                mesh.bindposes = bindPoses;
                mesh.triangles = part.Indices;
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();

                GameObject partObject = new GameObject(PartObjectName(part.Name));
                partObject.layer = layer;
                partObject.transform.SetParent(rigObject.transform, false);
                SkinnedMeshRenderer renderer = partObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.bones = boneTransforms;
                // The first bone serves as root bone. updateWhenOffscreen keeps the renderer
                // skinned and its bounds current even when it is judged out of view.
                renderer.rootBone = boneTransforms.Length > 0 ? boneTransforms[0] : null;
                renderer.sharedMaterial = BuildMaterial(template, part, part.Name);
                renderer.localBounds = mesh.bounds;
                renderer.updateWhenOffscreen = true;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.skinnedMotionVectors = false;
            }
            return rigObject.transform;
        }

        /// <summary>
        /// Capitalises the first letter of a part name to get its object name, e.g. "body" becomes
        /// "Body"; null or empty also gives "Body". BuildArcanaSkin uses the same function to find
        /// the renderer for each arcana part.
        /// </summary>
        internal static string PartObjectName(string partName)
        {
            if (string.IsNullOrEmpty(partName))
            {
                return "Body";
            }
            return char.ToUpperInvariant(partName[0]) + partName.Substring(1);
        }

        /// <summary>
        /// Text describing the outcome of the latest BuildArcanaSkin call, e.g. "arcana model not
        /// loaded" or "3 mesh replacements", overwritten on each call.
        /// </summary>
        internal static string LastSkinSummary = "not attempted";

        /// <summary>
        /// Builds a SkinDef whose mesh replacements put each arcana part's mesh on the rig renderer
        /// with the same object name, with materials rebuilt from the template and the arcana
        /// textures. It needs an installed rig and non-empty baseRendererInfos. Any failed check or
        /// exception returns null and records the reason in LastSkinSummary. Parts with no matching
        /// renderer are skipped with a warning, and the build fails only when none match.
        /// </summary>
        internal static SkinDef BuildArcanaSkin(GameObject modelRoot, CharacterModel characterModel,
            Transform rig)
        {
            LastSkinSummary = "started";
            try
            {
                ShadowFiendModelData arcana = Arcana;
                if (arcana == null)
                {
                    LastSkinSummary = "arcana model not loaded";
                    return null;
                }
                if (!rig || !characterModel || !modelRoot)
                {
                    LastSkinSummary = "missing rig/characterModel/modelRoot";
                    return null;
                }
                if (arcana.Parts == null || arcana.Parts.Length == 0)
                {
                    LastSkinSummary = "arcana has no parts";
                    return null;
                }

                // Bones are looked up by name on the existing rig; the arcana shares its skeleton.
                Transform[] bones = new Transform[arcana.Bones.Length];
                // GetComponentsInChildren includes the rig itself and lists depth first, so
                // Array.Find returns the first transform with the bone's name; a single arcana
                // bone missing from the rig abandons the skin.
                Transform[] rigTransforms = rig.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < arcana.Bones.Length; i++)
                {
                    Transform bone = Array.Find(rigTransforms, t => t.name == arcana.Bones[i].Name);
                    if (!bone)
                    {
                        LastSkinSummary = "missing bone " + arcana.Bones[i].Name;
                        ShadowFiendPlugin.Log.LogWarning("ShadowFiend arcana bone is missing on the rig: " +
                                                         arcana.Bones[i].Name);
                        return null;
                    }
                    bones[i] = bone;
                }
                Matrix4x4[] bindPoses = new Matrix4x4[arcana.Bones.Length];
                for (int i = 0; i < arcana.Bones.Length; i++)
                {
                    bindPoses[i] = arcana.Bones[i].InverseBind;
                }

                // RegisterRenderers fills baseRendererInfos during Install; without entries there
                // is nothing to clone for the skin's renderer infos.
                if (characterModel.baseRendererInfos == null || characterModel.baseRendererInfos.Length == 0)
                {
                    LastSkinSummary = "CharacterModel has no baseRendererInfos";
                    return null;
                }
                // With the rig in place, the renderers scored here include the rig's parts, whose
                // materials were copied from the template chosen at install time.
                Material template = FindTemplateMaterial(characterModel,
                    characterModel.GetComponent<ModelSkinController>());
                if (!template)
                {
                    Shader fallbackShader = Shader.Find("Hopoo Games/Deferred/Standard");
                    if (fallbackShader)
                    {
                        template = new Material(fallbackShader);
                    }
                }
                if (!template)
                {
                    LastSkinSummary = "no material template";
                    return null;
                }

                // All skinned renderers under the model are searched, hidden original ones
                // included; the match below is by object name only.
                SkinnedMeshRenderer[] renderers = characterModel.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (renderers == null || renderers.Length == 0)
                {
                    LastSkinSummary = "no SkinnedMeshRenderer on the model";
                    return null;
                }

                List<SkinDefParams.MeshReplacement> replacements = new List<SkinDefParams.MeshReplacement>();
                // The skin's renderer infos are the model's own, with each replaced part's
                // material rebuilt from the template and the arcana textures.
                CharacterModel.RendererInfo[] rendererInfos =
                    (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
                for (int p = 0; p < arcana.Parts.Length; p++)
                {
                    ShadowFiendModelData.Part part = arcana.Parts[p];
                    if (part == null || part.Positions == null || part.Positions.Length == 0)
                    {
                        continue;
                    }
                    // E.g. an arcana part named "body" is matched to the "Body" object that
                    // BuildRig created.
                    string partObjectName = PartObjectName(part.Name);
                    SkinnedMeshRenderer target = null;
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        if (renderers[r] && renderers[r].gameObject.name == partObjectName)
                        {
                            target = renderers[r];
                            break;
                        }
                    }
                    if (!target)
                    {
                        ShadowFiendPlugin.Log.LogWarning("ShadowFiend arcana could not find renderer '" +
                                                         partObjectName + "'.");
                        continue;
                    }

                    // The mesh is built the same way as in BuildRig, but with the arcana's own
                    // bind poses.
                    Mesh mesh = new Mesh();
                    mesh.name = "ShadowFiendArcana" + part.Name + "Mesh";
                    if (part.Positions.Length > 65535)
                    {
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    }
                    mesh.vertices = part.Positions;
                    mesh.normals = part.Normals;
                    mesh.uv = part.Uvs;
                    mesh.boneWeights = part.Weights;
                    mesh.bindposes = bindPoses;
                    mesh.triangles = part.Indices;
                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();

                    SkinDefParams.MeshReplacement replacement = new SkinDefParams.MeshReplacement();
                    replacement.renderer = target;
                    replacement.mesh = mesh;
                    replacements.Add(replacement);
                    // Every renderer info pointing at the target gets a newly built material,
                    // named with the "Arcana" prefix to keep it apart from the default part
                    // materials.
                    for (int r = 0; r < rendererInfos.Length; r++)
                    {
                        if (rendererInfos[r].renderer == target)
                        {
                            rendererInfos[r].defaultMaterial = BuildMaterial(template, part, "Arcana" + part.Name);
                        }
                    }
                }
                // Only reached when every part was empty or lacked a matching renderer.
                if (replacements.Count == 0)
                {
                    LastSkinSummary = "no renderer matched any arcana part";
                    return null;
                }

                // The skin's renderer infos are the cloned model infos with the replaced
                // materials, and rootObject is the model root passed in.
                SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
                skinDef.name = "ShadowFiendArcanaSkin";
                skinDef.nameToken = "SHADOWFIEND_SKIN_ARCANA";
                skinDef.icon = MakeArcanaSkinIcon();
                skinDef.rootObject = modelRoot;
                // No list is left null; those the skin does not use are empty arrays.
                skinDef.baseSkins = new SkinDef[0];
                skinDef.unlockableDef = null;
                skinDef.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinDef.skinDefParams.name = "ShadowFiendArcanaSkinParams";
                skinDef.skinDefParams.rendererInfos = rendererInfos;
                skinDef.skinDefParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[0];
                skinDef.skinDefParams.meshReplacements = replacements.ToArray();
                skinDef.skinDefParams.projectileGhostReplacements =
                    new SkinDefParams.ProjectileGhostReplacement[0];
                skinDef.skinDefParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[0];
                LastSkinSummary = replacements.Count + " mesh replacements";
                return skinDef;
            }
            catch (Exception ex)
            {
                LastSkinSummary = "exception: " + ex.Message;
                ShadowFiendPlugin.Log.LogWarning("Arcana skin build failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the whole portrait texture as a centre-pivoted sprite, or the passive icon sprite
        /// when no portrait is loaded.
        /// </summary>
        private static Sprite MakeArcanaSkinIcon()
        {
            Texture2D portrait = ShadowFiendAssets.Portrait;
            if (!portrait)
            {
                return ShadowFiendAssets.PassiveIcon;
            }
            Sprite sprite = Sprite.Create(portrait,
                new Rect(0f, 0f, portrait.width, portrait.height), new Vector2(0.5f, 0.5f));
            sprite.name = "ShadowFiendArcanaSkinIcon";
            return sprite;
        }

        /// <summary>
        /// Returns the part named "body", compared without regard to case, or else the first part;
        /// BuildRig bases the rig scale on this part's height.
        /// </summary>
        private static ShadowFiendModelData.Part FindBodyPart(ShadowFiendModelData data)
        {
            for (int i = 0; i < data.Parts.Length; i++)
            {
                if (data.Parts[i] != null && string.Equals(data.Parts[i].Name, "body",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return data.Parts[i];
                }
            }
            return data.Parts[0];
        }

        /// <summary>
        /// IsChildOf is true for the rig and all its descendants, so only renderers outside the rig
        /// are disabled; they stay in the hierarchy, which lets Rollback re-enable them.
        /// </summary>
        private static void HideCommandoVisuals(CharacterModel characterModel, Transform rig)
        {
            Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer && !renderer.transform.IsChildOf(rig))
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Destroys every AimAnimator under the prefab root, or under the model when no root is
        /// given, plus every Animator and ModelSkinController under the model. Destroy takes effect
        /// at the end of the frame.
        /// </summary>
        private static void RemoveCommandoDrivers(CharacterModel characterModel, GameObject prefabRoot)
        {
            AimAnimator[] aimAnimators = (prefabRoot ? prefabRoot : characterModel.gameObject)
                .GetComponentsInChildren<AimAnimator>(true);
            for (int i = 0; i < aimAnimators.Length; i++)
            {
                if (aimAnimators[i])
                {
                    UnityEngine.Object.Destroy(aimAnimators[i]);
                }
            }
            Animator[] animators = characterModel.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i])
                {
                    UnityEngine.Object.Destroy(animators[i]);
                }
            }
            ModelSkinController[] skinControllers = characterModel.GetComponentsInChildren<ModelSkinController>(true);
            for (int i = 0; i < skinControllers.Length; i++)
            {
                if (skinControllers[i])
                {
                    UnityEngine.Object.Destroy(skinControllers[i]);
                }
            }
        }

        /// <summary>
        /// Replaces the CharacterModel's base renderer infos with one entry per rig renderer,
        /// taking each renderer's current material as its default and turning shadows on, then sets
        /// forceUpdate. The first renderer found becomes mainSkinnedMeshRenderer through
        /// reflection, when that field exists.
        /// </summary>
        private static void RegisterRenderers(CharacterModel characterModel, Transform rig)
        {
            SkinnedMeshRenderer[] renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return;
            }
            CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer renderer = renderers[i];
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer ? renderer.sharedMaterial : null,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false,
                    ignoresMaterialOverrides = false
                };
            }
            characterModel.baseRendererInfos = infos;
            characterModel.forceUpdate = true;
            if (MainSkinnedMeshRendererField != null)
            {
                MainSkinnedMeshRendererField.SetValue(characterModel, renderers[0]);
            }
        }

        /// <summary>
        /// Points ChildLocator entries named in ChildLocatorMap at the matching rig transforms.
        /// Names are compared without regard to case. When several rig transforms share a name, the
        /// first found depth-first wins, and RigName is always mapped to the rig root.
        /// </summary>
        private static void RemapChildLocator(ChildLocator locator, Transform rig, ShadowFiendModelData data)
        {
            if (!locator || TransformPairsField == null)
            {
                return;
            }
            Dictionary<string, Transform> transforms = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            Transform[] rigTransforms = rig.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < rigTransforms.Length; i++)
            {
                if (!transforms.ContainsKey(rigTransforms[i].name))
                {
                    transforms[rigTransforms[i].name] = rigTransforms[i];
                }
            }
            transforms[RigName] = rig;

            // The field is non-public, so the array is read and written through reflection; each
            // changed pair is stored back with SetValue, and the whole array is written back to
            // the locator at the end.
            Array pairs = TransformPairsField.GetValue(locator) as Array;
            if (pairs == null)
            {
                return;
            }
            for (int i = 0; i < pairs.Length; i++)
            {
                ChildLocator.NameTransformPair pair = (ChildLocator.NameTransformPair)pairs.GetValue(i);
                string targetName;
                Transform target;
                // A pair changes only when its name is mapped, the mapped bone exists on the rig,
                // and that transform has not been destroyed.
                if (pair.name != null &&
                    ChildLocatorMap.TryGetValue(pair.name, out targetName) &&
                    transforms.TryGetValue(targetName, out target) &&
                    target)
                {
                    pair.transform = target;
                    pairs.SetValue(pair, i);
                }
            }
            TransformPairsField.SetValue(locator, pairs);
        }
    }
}
