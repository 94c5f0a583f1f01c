using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnholyRites.Staves
{
    /// <summary>
    /// Dresses a copy of a donor weapon prefab as a staff.
    ///
    /// The donor supplies the arms and the weapon's rig; this supplies the staff model and
    /// empties the donor's own weapon meshes. When the Bo's hold is available the staff is
    /// carried through it by a <see cref="StaffPoseDriver"/>; otherwise the model is parented to
    /// a mount bone of the donor and placed by a <see cref="StaffModelTransform"/>.
    /// </summary>
    internal static class StaffPrefab
    {
        private static GameObject _holder;

        // First-person hands are wrists and down: no forearm, shoulder or neck.
        private static readonly string[] BodyRenderers = { "Arm.", "Hand." };

        /// <summary>
        /// Builds the staff as a disabled, scene-less copy of the donor. Null when either the
        /// donor or the staff's assets are missing, or when the donor has no body renderer.
        /// </summary>
        internal static GameObject Build(GameObject donor, StaffDefinition kind)
        {
            if (donor == null)
            {
                return null;
            }
            if (!StaffAssets.TryLoad())
            {
                Plugin.Log.LogWarning("The staff keeps the model it was cloned from: " + StaffAssets.FailureReason);
                return null;
            }

            // The copy is instantiated under the inactive holder, so it stays inactive and its
            // components' Awake and OnEnable do not run there.
            GameObject template = UnityEngine.Object.Instantiate(donor, Holder().transform);
            template.name = "UnholyRites_Staff_Held";

            // The donor keeps its rig and its body renderers, told apart by name; every other
            // renderer is emptied.
            Material donorMaterial = HideWeaponGeometry(template, out int kept, out int hidden);
            // Nothing kept means there are no arms to show. The copy is destroyed at once so
            // nothing is left under the holder.
            if (kept == 0)
            {
                Plugin.Log.LogError($"None of the {kept + hidden} renderers on '{donor.name}' looked like arms or "
                    + "hands, so the staff model was not fitted. The vanilla weapon prefab layout has probably changed.");
                UnityEngine.Object.DestroyImmediate(template);
                return null;
            }

            // With the Bo's hold the staff gets a mount of its own, carried by the pose driver;
            // without it, the model goes on a bone of the donor.
            bool boHold = StaffPose.TryBuild();
            Transform mount;
            if (boHold)
            {
                mount = new GameObject("UnholyRites_StaffMount").transform;
                mount.SetParent(template.transform, false);
                StaffPoseDriver driver = template.AddComponent<StaffPoseDriver>();
                driver.Root = template.transform;
                driver.Mount = mount;
                driver.Along = kind.PoseAlong;
            }
            else
            {
                // ResolveMount always returns a transform, at worst the template root, so mount is
                // never null below.
                mount = ResolveMount(template, kind.MountBone);
            }
            Attach(template, mount, donorMaterial, BodyRenderer(template), StaffAssets.MeshFor(kind.ItemKey),
                kind.ModelOffset, kind.ModelTilt, followMount: boHold);
            Plugin.Log.LogInfo($"Staff model fitted to a copy of '{donor.name}': kept {kept} body renderer(s), "
                + $"emptied {hidden} weapon renderer(s), mounted on '{mount.name}'.");
            return template;
        }

        private static GameObject Holder()
        {
            if (_holder != null)
            {
                return _holder;
            }
            _holder = new GameObject("UnholyRites Prefabs");
            // The holder is inactive so every template under it stays dormant. It is kept across
            // scene loads together with the templates it holds.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            return _holder;
        }

        /// <summary>
        /// Empties every renderer that is not one of the body's rather than destroying it, so the
        /// rig stays intact. An empty renderer is invisible. Returns the first material found on
        /// such a renderer.
        /// </summary>
        private static Material HideWeaponGeometry(GameObject template, out int kept, out int hidden)
        {
            Renderer[] renderers = template.GetComponentsInChildren<Renderer>(true);
            Material donorMaterial = null;
            kept = 0;
            hidden = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                // Body renderers are told apart by the prefix of their object's name, compared
                // ordinally.
                if (IsBody(renderer.transform.name))
                {
                    kept++;
                    continue;
                }
                // The material comes from the first non-body renderer that has one, even a
                // renderer already empty. That renderer's material is left in place.
                if (donorMaterial == null && renderer.sharedMaterial != null)
                {
                    donorMaterial = renderer.sharedMaterial;
                }
                // Only renderers that still had a mesh are counted as hidden.
                if (Empty(renderer))
                {
                    hidden++;
                }
            }
            return donorMaterial;
        }

        private static bool Empty(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null)
                {
                    // An already empty renderer is not counted.
                    return false;
                }
                skinned.sharedMesh = null;
                return true;
            }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                return false;
            }
            filter.sharedMesh = null;
            return true;
        }

        private static bool IsBody(string name)
        {
            for (int i = 0; i < BodyRenderers.Length; i++)
            {
                if (name.StartsWith(BodyRenderers[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The bone the model is parented to: <see cref="StaffDefinition.MountBone"/> when the
        /// prefab has one by that name, otherwise the first bone whose name ends in "RootBone",
        /// otherwise the prefab root. Names are compared exactly.
        /// </summary>
        private static Transform ResolveMount(GameObject template, string preferred)
        {
            Transform[] bones = template.GetComponentsInChildren<Transform>(true);
            if (!string.IsNullOrEmpty(preferred))
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i].name == preferred)
                    {
                        return bones[i];
                    }
                }
                Plugin.Log.LogWarning($"The bone '{preferred}' a staff is held by was not found; looking for the gun root instead.");
            }
            for (int i = 0; i < bones.Length; i++)
            {
                string name = bones[i].name;
                // The length check skips a bone named exactly "RootBone", the arms' root. The
                // match is the first in hierarchy order, with the template root included.
                if (name.Length > "RootBone".Length && name.EndsWith("RootBone", StringComparison.Ordinal))
                {
                    return bones[i];
                }
            }
            List<string> names = new List<string>();
            // The logged list is capped at 40 names.
            for (int i = 0; i < bones.Length && names.Count < 40; i++)
            {
                string name = bones[i].name;
                if (name.IndexOf("Bone", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    names.Add(name);
                }
            }
            Plugin.Log.LogWarning("No weapon root bone was found on the donor prefab, so the staff is mounted on the "
                + "prefab root and will not follow the hand. Bones and hands it has: ["
                + string.Join(", ", names) + "].");
            return template.transform;
        }

        private static Renderer BodyRenderer(GameObject template)
        {
            Renderer[] renderers = template.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && IsBody(renderers[i].transform.name))
                {
                    return renderers[i];
                }
            }
            return null;
        }

        private static void Attach(GameObject template, Transform mount, Material donorMaterial, Renderer body, Mesh mesh, Vector3 offset, float tilt, bool followMount)
        {
            GameObject model = new GameObject("UnholyRites_Staff_Model");
            model.transform.SetParent(mount, false);
            // The model takes the body's layer, or the template's when there is no body.
            model.layer = body != null ? body.gameObject.layer : template.layer;

            MeshFilter filter = model.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = BuildMaterial(donorMaterial);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The model is drawn in the same rendering layers as the body.
            if (body != null)
            {
                renderer.renderingLayerMask = body.renderingLayerMask;
            }

            // A staff carried by the pose driver hands it the model; otherwise the model is
            // placed by its own transform component.
            if (followMount)
            {
                // The driver is present here because followMount is true only on the branch that
                // added it.
                template.GetComponent<StaffPoseDriver>().Model = model.transform;
                return;
            }
            StaffModelTransform pose = model.AddComponent<StaffModelTransform>();
            pose.Root = template.transform;
            pose.Offset = offset;
            pose.Tilt = tilt;
            pose.FollowMount = followMount;
        }

        /// <summary>
        /// Clones the donor's own material so the staff shares its shading; a plain URP Lit
        /// material is the fallback. Either way the palette from StaffAssets is applied.
        /// </summary>
        private static Material BuildMaterial(Material donorMaterial)
        {
            if (donorMaterial == null)
            {
                Plugin.Log.LogWarning("The donor weapon carried no material, so the staff falls back to a plain "
                    + "one and will not match the game's weapon shading.");
                Material plain = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                ApplyPalette(plain);
                return plain;
            }
            // Copying leaves the donor's shared material untouched.
            Material material = new Material(donorMaterial);
            material.name = "UnholyRites_Staff";
            ApplyPalette(material);
            return material;
        }

        private static void ApplyPalette(Material material)
        {
            // With no palette, the material keeps the donor's textures.
            if (StaffAssets.Palette == null)
            {
                return;
            }
            // Both texture names are tried because a shader may use either one; a property the
            // shader lacks is skipped.
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", StaffAssets.Palette);
            }
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", StaffAssets.Palette);
            }
        }
    }
}
