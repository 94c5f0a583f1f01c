// Stand-in for the content library plug-in: copies of the game's items and sprites read from a mod's folder.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace Branedor.Sulfur.ContentLib
{
    /// <summary>Helpers for building content from the game's own definitions.</summary>
    public static class ItemTemplates
    {
        /// <summary>
        /// An independent copy of a definition: the stock asset is never edited through it, and every
        /// serialized list of the copy is its own and never null.
        /// </summary>
        public static T Clone<T>(T donor) where T : ItemDefinition
        {
            if (donor is null)
            {
                throw new ArgumentNullException(nameof(donor));
            }
            T copy = UnityEngine.Object.Instantiate(donor);
            for (Type type = copy.GetType(); type != null && type != typeof(ScriptableObject); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                                                          | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type fieldType = field.FieldType;
                    if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(System.Collections.Generic.List<>))
                    {
                        continue;
                    }
                    var own = (IList)Activator.CreateInstance(fieldType);
                    if (field.GetValue(donor) is IList stock)
                    {
                        foreach (object element in stock)
                        {
                            own.Add(element);
                        }
                    }
                    field.SetValue(copy, own);
                }
            }
            return copy;
        }

        /// <summary>
        /// A sprite from a PNG (or other image) in the owner's plug-in folder; null when the file is
        /// missing or cannot be decoded.
        /// </summary>
        public static Sprite LoadSprite(BaseUnityPlugin owner, string relativePath)
        {
            if (owner is null || string.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            string location = owner.Info != null ? owner.Info.Location : owner.GetType().Assembly.Location;
            string folder = string.IsNullOrEmpty(location) ? AppContext.BaseDirectory : Path.GetDirectoryName(location);
            string path = Path.Combine(folder, relativePath);
            if (!File.Exists(path))
            {
                ContentLog.Warning($"No image at '{relativePath}' for {owner.GetType().Name}.");
                return null;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ContentLog.Warning($"The image '{relativePath}' could not be read: {ex.Message}");
                return null;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                UnityEngine.Object.Destroy(texture);
                ContentLog.Warning($"The image '{relativePath}' could not be decoded.");
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(relativePath);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            return sprite;
        }
    }
}
