/*
 * Loads the character's portrait and icon art from PNG files embedded in the assembly and exposes
 * them as static properties. Build fills every property once. LoadSprite wraps LoadTexture, which
 * reads the manifest resource and decodes it with Texture2D.LoadImage. When the resource is absent
 * or fails to decode, LoadTexture logs an error and returns a small solid-colored texture, so
 * callers still receive a usable object.
 */
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ShadowFiendMod
{
    internal static class ShadowFiendAssets
    {
        internal static Texture2D Portrait { get; private set; }
        internal static Sprite PrimaryIcon { get; private set; }
        internal static Sprite RazeIcon { get; private set; }
        internal static Sprite FrenzyIcon { get; private set; }
        internal static Sprite RequiemIcon { get; private set; }
        internal static Sprite PassiveIcon { get; private set; }
        internal static Sprite SpeedBuffIcon { get; private set; }
        internal static Sprite ShredBuffIcon { get; private set; }
        internal static Sprite DaedalusIcon { get; private set; }
        internal static Sprite YashaKayaIcon { get; private set; }

        /// <summary>
        /// Prepended to each file name to form the manifest resource name, so "raze.png" is looked
        /// up as "ShadowFiend.Assets.raze.png".
        /// </summary>
        private const string ResourcePrefix = "ShadowFiend.Assets.";

        internal static void Build()
        {
            // Portrait is assigned first, so a non-null portrait means an earlier call already
            // loaded everything and repeat calls do nothing.
            if (Portrait)
                return;

            Portrait = LoadTexture("portrait.png");
            PrimaryIcon = LoadSprite("primary.png");
            RazeIcon = LoadSprite("raze.png");
            FrenzyIcon = LoadSprite("frenzy.png");
            RequiemIcon = LoadSprite("requiem.png");
            PassiveIcon = LoadSprite("passive.png");
            // The buff icons reuse the frenzy and passive art, but each call decodes the resource
            // again, producing separate texture and sprite objects.
            SpeedBuffIcon = LoadSprite("frenzy.png");
            ShredBuffIcon = LoadSprite("passive.png");
            DaedalusIcon = LoadSprite("item_daedalus.png");
            YashaKayaIcon = LoadSprite("item_yasha_kaya.png");
        }

        private static bool Valid<T>(AsyncOperationHandle<T> handle) where T : Object
        {
            return handle.Status == AsyncOperationStatus.Succeeded && handle.Result;
        }

        private static Texture2D LoadTexture(string fileName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + fileName))
            {
                if (stream == null)
                {
                    ShadowFiendPlugin.Log.LogError("ShadowFiend art is missing from the DLL: " + fileName);
                    return SolidTexture(new Color(0.08f, 0.35f, 0.38f));
                }

                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or the stream reports no more data.
                var bytes = new byte[stream.Length];
                var total = 0;
                while (total < bytes.Length)
                {
                    var read = stream.Read(bytes, total, bytes.Length - total);
                    if (read <= 0)
                        break;
                    total += read;
                }

                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image's dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes))
                {
                    ShadowFiendPlugin.Log.LogError("Could not decode ShadowFiend art: " + fileName);
                    Object.Destroy(texture);
                    return SolidTexture(new Color(0.08f, 0.35f, 0.38f));
                }

                texture.name = "SHADOWFIEND_" + Path.GetFileNameWithoutExtension(fileName);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                return texture;
            }
        }

        private static Sprite LoadSprite(string fileName)
        {
            var texture = LoadTexture(fileName);
            // The sprite covers the whole texture with a centered pivot at 100 pixels per unit; a
            // fallback texture yields a 4x4 sprite.
            var sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0u,
                SpriteMeshType.FullRect);
            sprite.name = texture.name;
            return sprite;
        }

        private static Texture2D SolidTexture(Color color)
        {
            // Fills all 16 pixels of a 4x4 texture with one color; Apply uploads the pixels so the
            // texture can be drawn.
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var pixels = new Color32[16];
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = color;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
