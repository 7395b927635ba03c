/*
 * Supplies textures and the character data from the plugin's asset folder, caching both so that
 * each file is read once while its object survives. Texture always returns a texture object, even
 * when the file cannot be read. Data reloads miyabi.bin when the cached body mesh has been
 * destroyed, but stops trying for good after the first failed load.
 */
using System;
using System.IO;
using UnityEngine;
namespace MiyabiMercenary
{
    // texture cache and the character data, both loaded from the plugin's
    // asset folder
    internal static class MiyabiAssets
    {
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> textures = new System.Collections.Generic.Dictionary<string, Texture2D>();

        internal static Texture2D Texture(string file)
        {
            // Unity's truth test treats a destroyed texture as false, so a cached entry that was
            // destroyed is rebuilt from disk.
            if (textures.TryGetValue(file, out Texture2D t) && t)
                return t;
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to match the
            // image. If loading fails, this placeholder is cached and returned anyway, so the
            // error is logged once per file.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = file, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4, hideFlags = HideFlags.DontUnloadUnusedAsset };
            try
            {
                // Passing true for markNonReadable drops the CPU-side copy after upload, so the
                // pixels cannot be read back from script.
                _ = ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(Plugin.AssetsDir, file)), true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not load texture " + file + ": " + e.Message);
            }
            textures[file] = t;
            return t;
        }

        private static MiyabiData data;

        internal static bool Failed;

        // reloads when the body mesh was destroyed; a failed load is not retried
        internal static MiyabiData Data
        {
            get
            {
                // Unity's truth test on Body drops the cached data when its mesh has been
                // destroyed, which forces a fresh load below.
                if (data != null && !data.Body)
                {
                    data = null;
                }
                if (data == null && !Failed)
                {
                    try
                    {
                        data = MiyabiData.Load(Path.Combine(Plugin.AssetsDir, "miyabi.bin"));
                    }
                    catch (Exception e)
                    {
                        // Once set, the load is never attempted again, and Data keeps returning
                        // null.
                        Failed = true;
                        Plugin.Log.LogError("Could not load miyabi.bin: " + e);
                    }
                }
                return data;
            }
        }
    }
}
