/*
 * Loads an image file from the plugin assembly's folder into a texture, returning null with a
 * logged warning when the file is missing or will not decode.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace LanleVo.CustomContent
{
    internal static class ThumbnailLoader
    {
        // Bundled picture for a builtin, named after the resource it covers. Null - art is
        // optional - when there is no file or it will not decode.
        internal static Texture2D Load(string fileName)
        {
            string path = Path.Combine(PluginFolder, fileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Thumbnail: {fileName} not found next to the plugin, keeping the carrier's art");
                return null;
            }

            // LoadImage replaces the 2x2 placeholder size with the image's real dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                Plugin.Log.LogWarning($"Thumbnail: {fileName} isn't a valid PNG/JPG, keeping the carrier's art");
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            texture.name = Path.GetFileNameWithoutExtension(fileName);
            // Keeps the texture from being freed as unused while nothing references it.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Plugin.Log.LogInfo($"Thumbnail: loaded {fileName} ({texture.width}x{texture.height})");
            return texture;
        }

        /// <summary>
        /// Worked out once from the location of the assembly that contains Plugin.
        /// </summary>
        static readonly string PluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    }
}
