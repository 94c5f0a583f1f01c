// Stand-in for the content library plug-in: copies of the game's items and sprites read from a mod's folder.
using System;
using System.IO;
using BepInEx;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>Helpers for building content from the game's own definitions.</summary>
    public static class ItemTemplates
    {
        /// <summary>
        /// An independent copy of a definition, as the engine copies an asset: every serialized
        /// list of the copy is its own, so the stock asset is never edited through it.
        /// </summary>
        public static T Clone<T>(T donor) where T : ItemDefinition
        {
            if (donor is null)
            {
                throw new ArgumentNullException(nameof(donor));
            }
            return UnityEngine.Object.Instantiate(donor);
        }

        /// <summary>
        /// A sprite from an image file under the owner's plug-in folder; null when the file is
        /// missing or is not an image.
        /// </summary>
        public static Sprite LoadSprite(BaseUnityPlugin owner, string relativePath)
        {
            if (owner is null || string.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            string path = Path.Combine(Path.GetDirectoryName(owner.Info.Location) ?? string.Empty, relativePath);
            if (!File.Exists(path))
            {
                ContentLog.Warning($"No image at '{relativePath}' for {owner.Info.Metadata.GUID}.");
                return null;
            }
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                ContentLog.Warning($"'{relativePath}' of {owner.Info.Metadata.GUID} is not an image.");
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(relativePath);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            return sprite;
        }
    }
}
