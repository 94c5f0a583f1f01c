using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The two-handed hold of a staff, which the one-handed weapons never give one.
    ///
    /// The Bo's clips are sampled onto a mirror of the Bo's bones, built once from its prefab.
    /// No weapon mesh comes off the donor. The staff's arms, mount and model are then carried
    /// along the mirror's bones each frame by <see cref="StaffPoseDriver"/>.
    /// </summary>
    internal static class StaffPose
    {
        /// <summary>
        /// The name of the arms' root bone among the Bo's bones.
        /// </summary>
        internal const string ArmsRoot = "RootBone";

        private static readonly Dictionary<string, Transform> MirrorBones = new Dictionary<string, Transform>();
        private static bool _attempted;

        private static GameObject _mirror;
        private static PlayableGraph _graph;
        private static AnimationClipPlayable _playing;
        private static AnimationClip _playingClip;
        private static string _overrideName;
        private static AnimationClip _override;

        internal static AnimationClip Idle { get; private set; }
        internal static AnimationClip Equip { get; private set; }
        internal static AnimationClip Cast { get; private set; }

        /// <summary>The mirror's root, holding a copy of the Bo animator's bone tree.</summary>
        internal static Transform Root { get; private set; }

        /// <summary>
        /// The mirror bone the Bo's shaft lies on: the first one whose name ends in "RootBone"
        /// without being the arms' root itself.
        /// </summary>
        internal static Transform StaffBone { get; private set; }
        internal static Vector3 BoCenter { get; private set; }
        internal static Vector3 BoAxis { get; private set; } = Vector3.right;
        internal static Vector3 BoUp { get; private set; } = Vector3.up;
        internal static float BoLength { get; private set; }

        /// <summary>
        /// The weapon offset of the Bo's Holdable, straight off its prefab, applied when bones
        /// of the mirror are carried onto a staff.
        /// </summary>
        internal static Vector3 BoOffset { get; private set; }
        internal static Quaternion BoOffsetRotation { get; private set; } = Quaternion.identity;

        /// <summary>
        /// True once the Bo's hold has been sampled onto the mirror; the staff arms are mounted
        /// onto the mirror's bones, so without this there is no arm bone to carry it.
        /// </summary>
        internal static bool Ready => Root != null && Idle != null;

        private static readonly List<AnimationClip> AllClips = new List<AnimationClip>();

        /// <summary>
        /// The clip a staff is held in now. The config names one; leaving it blank, or naming a
        /// clip the Bo does not have, holds the idle, so a typo cannot leave the hands empty.
        /// </summary>
        internal static AnimationClip Hold
        {
            get
            {
                // This is read on every call, so a change to the setting applies on the next
                // frame.
                string wanted = Plugin.StaffPoseClip.Value;
                if (string.IsNullOrEmpty(wanted))
                {
                    return Idle;
                }
                // The lookup reruns only when the name changes. Its result, found or not, is kept
                // for that name. A match is the first clip, in controller order, whose name ends
                // in the setting.
                if (wanted != _overrideName)
                {
                    _overrideName = wanted;
                    _override = AllClips.Find(c => c.name.EndsWith(wanted));
                    Plugin.Log.LogInfo("Staff pose: holding in '" + (_override != null ? _override.name : "nothing by that name")
                        + "'. Clips: [" + string.Join(", ", AllClips.ConvertAll(c => c.name)) + "].");
                }
                return _override != null ? _override : Idle;
            }
        }

        /// <summary>
        /// Resolves the Bo's hold once, from the prefab rather than a scene instance, so it is
        /// available the instant a staff is built and is the same hold every staff uses.
        /// </summary>
        internal static bool TryBuild()
        {
            // The Bo is read only once. _attempted is set before any check, so a failed build is
            // never retried, and every later call just reports Ready.
            if (_attempted)
            {
                return Ready;
            }
            _attempted = true;
            ItemDefinition bo = AssetAccess.GetAsset(ItemIds.Weapon_Bo);
            GameObject prefab = bo != null ? bo.prefab : null;
            Animator animator = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                Plugin.Log.LogWarning("The Bo staff's animation was not found, so staves keep the arms of the gun they borrow.");
                return false;
            }

            // Clips are taken in the controller's order. The first match for each role wins, and a
            // clip taken for one role is not tested for the others.
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null)
                {
                    continue;
                }
                AllClips.Add(clip);
                if (Idle == null && clip.name.EndsWith("aIdle2Handed"))
                {
                    Idle = clip;
                }
                else if (Equip == null && clip.name.EndsWith("Equip2Handed"))
                {
                    Equip = clip;
                }
                else if (Cast == null && clip.name.EndsWith("Thrust2Handed"))
                {
                    Cast = clip;
                }
            }
            // Without an idle there is nothing to hold, so the mirror is never built and Ready
            // stays false. Equip and Cast may still have been set.
            if (Idle == null)
            {
                List<string> have = new List<string>();
                foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                {
                    have.Add(clip != null ? clip.name : "null");
                }
                Plugin.Log.LogWarning("The Bo staff has no two-handed idle; its clips are [" + string.Join(", ", have) + "].");
                return false;
            }

            Holdable holdable = prefab.GetComponentInChildren<Holdable>(true);
            if (holdable != null)
            {
                BoOffset = holdable.weaponOffset;
                BoOffsetRotation = Quaternion.Euler(holdable.weaponOffsetRotation);
            }

            // The mirror lives a long way off and is hidden: nothing is drawn from it, so it
            // costs nothing but a transform per bone being sampled.
            _mirror = new GameObject("UnholyRites_BoPose");
            _mirror.hideFlags = HideFlags.HideAndDontSave;
            // The mirror is kept across scene loads, because it is built only once.
            Object.DontDestroyOnLoad(_mirror);
            _mirror.transform.position = new Vector3(0f, -10000f, 0f);
            Root = _mirror.transform;
            // Clip bindings are paths relative to the Animator. The tree under the Bo's animator
            // is therefore copied with the same names and local layout, so that the clips bind to
            // the mirror.
            Copy(animator.transform, Root);

            Animator drive = _mirror.AddComponent<Animator>();
            // The mirror has no renderer, so a culling mode that waits for visibility could leave
            // its bones unsampled.
            drive.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _graph = PlayableGraph.Create("UnholyRites_BoPose");
            // In manual mode the graph moves only when Sample evaluates it, so each caller sets
            // the exact time it wants.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "pose", drive);
            _playing = AnimationClipPlayable.Create(_graph, Idle);
            _playingClip = Idle;
            output.SetSourcePlayable(_playing);

            // The bone a staff lies on: the first mirror bone whose name ends in "RootBone"
            // without being the arms' root itself.
            foreach (KeyValuePair<string, Transform> candidate in MirrorBones)
            {
                // A bone named exactly "RootBone" is the arms' root and is skipped.
                if (candidate.Key != ArmsRoot && candidate.Key.EndsWith(ArmsRoot))
                {
                    StaffBone = candidate.Value;
                    break;
                }
            }
            // A static read of the prefab: the first non-body skinned mesh, its binding of the
            // staff bone, and the centre and axis of that mesh in the bone's space.
            foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = renderer.sharedMesh;
                if (mesh == null || StaffBone == null || renderer.name.StartsWith("Arm.") || renderer.name.StartsWith("Hand."))
                {
                    continue;
                }
                Transform[] bones = renderer.bones;
                // Bones and bindposes are paired by index, and the loop stops at the end of the
                // shorter array.
                for (int i = 0; i < bones.Length && i < mesh.bindposes.Length; i++)
                {
                    if (bones[i] != null && bones[i].name == StaffBone.name)
                    {
                        // A bindpose maps mesh space into the bone's space, so the mesh's bounds
                        // centre and its x and y axes are read here in bone units. BoAxis is left
                        // unnormalized: its length is the scale from mesh units to bone units.
                        Matrix4x4 inverseBind = mesh.bindposes[i];
                        BoCenter = inverseBind.MultiplyPoint3x4(mesh.bounds.center);
                        BoAxis = inverseBind.MultiplyVector(Vector3.right);
                        BoUp = inverseBind.MultiplyVector(Vector3.up);
                        // This is the mesh's x extent in bone units. For example, a bounds width
                        // of 2 with an axis of length 0.5 gives 1.
                        BoLength = BoAxis.magnitude * mesh.bounds.size.x;
                        Plugin.Log.LogInfo("Staff pose: the Bo lies on '" + StaffBone.name + "' through " + BoCenter.ToString("F3")
                            + ", along " + BoAxis.normalized.ToString("F3") + ", "
                            + BoLength.ToString("0.###") + " long in bone units.");
                        break;
                    }
                }
                // Only the first skinned mesh that is not an arm or hand is read. If it is not
                // bound to the staff bone, BoCenter, BoAxis, BoUp and BoLength keep their
                // defaults.
                break;
            }
            Plugin.Log.LogInfo("Staff pose taken from '" + prefab.name + "': " + MirrorBones.Count + " bones, idle '" + Idle.name
                + "' (" + Idle.length.ToString("0.##") + " s), equip '" + (Equip != null ? Equip.name : "none")
                + "', cast '" + (Cast != null ? Cast.name : "none") + "', staff bone '"
                + (StaffBone != null ? StaffBone.name : "none") + "'.");
            return true;
        }

        /// <summary>
        /// Copies depth-first, carrying local position, rotation and scale, so the mirror keeps the
        /// prefab's layout until a clip is sampled onto it. Only children are copied; the mirror
        /// root takes the place of the animator's own transform.
        /// </summary>
        private static void Copy(Transform source, Transform target)
        {
            for (int i = 0; i < source.childCount; i++)
            {
                Transform child = source.GetChild(i);
                GameObject copy = new GameObject(child.name);
                copy.hideFlags = HideFlags.HideAndDontSave;
                copy.transform.SetParent(target, false);
                copy.transform.localPosition = child.localPosition;
                copy.transform.localRotation = child.localRotation;
                copy.transform.localScale = child.localScale;
                // Bones can share a name; the first one found is the one kept.
                if (!MirrorBones.ContainsKey(child.name))
                {
                    MirrorBones[child.name] = copy.transform;
                }
                Copy(child, copy.transform);
            }
        }

        /// <summary>
        /// Puts the mirror's bones in the given clip at the given time, switching the graph to
        /// that clip first when another one was playing.
        /// </summary>
        internal static void Sample(AnimationClip clip, float time)
        {
            if (clip == null || _mirror == null || !_graph.IsValid())
            {
                return;
            }
            // Switching clips destroys the old playable and connects a new one to output 0, the
            // only output the graph has.
            if (clip != _playingClip)
            {
                AnimationPlayableOutput output = (AnimationPlayableOutput)_graph.GetOutput(0);
                _playing.Destroy();
                _playing = AnimationClipPlayable.Create(_graph, clip);
                _playingClip = clip;
                output.SetSourcePlayable(_playing);
            }
            _playing.SetTime(time);
            // The graph is evaluated at once, so the bones hold this pose when the caller reads
            // them right after. Every staff shares the mirror, so each driver samples it and reads
            // it with nothing in between.
            _graph.Evaluate();
        }

        /// <summary>A bone of the sampled hold by name, or null.</summary>
        internal static Transform Bone(string name)
        {
            // Duplicate names resolve to the first bone copied.
            return MirrorBones.TryGetValue(name, out Transform bone) ? bone : null;
        }

        /// <summary>
        /// Every bone under the mirror's arm root, the root included.
        /// </summary>
        internal static IEnumerable<Transform> ArmBones()
        {
            Transform root = Bone(ArmsRoot);
            if (root == null)
            {
                yield break;
            }
            // Inactive bones are included as well.
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                yield return bone;
            }
        }
    }

    /// <summary>
    /// Rides a staff's arms through the Bo's hold, every frame.
    ///
    /// The staff's bones are paired with the mirror's by name, once, on the first frame; a bone
    /// without a counterpart is left alone.
    /// </summary>
    internal sealed class StaffPoseDriver : MonoBehaviour
    {
        public Transform Root;
        public Transform Mount;
        public Transform Model;
        public float Along;

        /// <summary>
        /// Every driver still alive, so a cast can be played on whichever one is held.
        /// </summary>
        private static readonly List<StaffPoseDriver> Live = new List<StaffPoseDriver>();

        /// <summary>
        /// _ours holds the staff's bones and _theirs holds the mirror's. They are paired by index
        /// and filled once by Map.
        /// </summary>
        private Transform[] _ours;
        private Transform[] _theirs;
        /// <summary>
        /// A value of -1 means no cast has been thrown yet.
        /// </summary>
        private float _castAt = -1f;
        /// <summary>
        /// The cast runs at 80% speed, so a 1 s clip lasts 1.25 s.
        /// </summary>
        private const float CastSpeed = 0.8f;
        private float _drawnAt;

        private void OnEnable()
        {
            // A holstered weapon is disabled, and the draw restarts the clip then.
            _drawnAt = Time.time;
        }

        internal void PlayCast()
        {
            _castAt = Time.time;
        }

        internal static void PlayCastOnHeld()
        {
            // Only drivers that are active and enabled play the cast, so a holstered staff ignores
            // it.
            foreach (StaffPoseDriver driver in Live)
            {
                if (driver != null && driver.isActiveAndEnabled)
                {
                    driver.PlayCast();
                }
            }
        }

        private void Awake()
        {
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        private void Map()
        {
            Dictionary<string, Transform> posed = new Dictionary<string, Transform>();
            // The staff's arm bones are looked up under its own "RootBone". Without one, nothing
            // is matched and the staff's arms are left where they are.
            Transform posedRoot = Find(Root, StaffPose.ArmsRoot);
            if (posedRoot != null)
            {
                foreach (Transform bone in posedRoot.GetComponentsInChildren<Transform>(true))
                {
                    // For duplicate names, the first bone found is kept.
                    if (!posed.ContainsKey(bone.name))
                    {
                        posed[bone.name] = bone;
                    }
                }
            }

            List<Transform> ours = new List<Transform>();
            List<Transform> theirs = new List<Transform>();
            int missed = 0;
            // Pairing runs from the Bo's side. A Bo bone with no staff bone of that name is
            // counted as missed, and staff bones the Bo lacks are never moved.
            foreach (Transform theirBone in StaffPose.ArmBones())
            {
                if (posed.TryGetValue(theirBone.name, out Transform ourBone))
                {
                    ours.Add(ourBone);
                    theirs.Add(theirBone);
                }
                else
                {
                    missed++;
                }
            }
            _ours = ours.ToArray();
            _theirs = theirs.ToArray();
            Plugin.Log.LogInfo($"Staff pose: {_ours.Length} arm bones matched, {missed} of the Bo's without a match.");
        }

        private static Transform Find(Transform root, string name)
        {
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name == name)
                {
                    return candidate;
                }
            }
            return null;
        }

        private void LateUpdate()
        {
            if (Root == null || !StaffPose.Ready)
            {
                return;
            }
            // Bones are mapped once, lazily, on the first frame the pose is Ready. Bones added to
            // the staff later are not picked up.
            if (_ours == null)
            {
                Map();
            }

            // The draw, then the cast when one is thrown, then the hold.
            float drawn = Time.time - _drawnAt;
            // With no cast yet, the elapsed time is float.MaxValue, so the cast branch is skipped.
            float cast = _castAt < 0f ? float.MaxValue : Time.time - _castAt;
            // The draw wins over the cast. A cast thrown mid-draw shows only for whatever part of
            // its length is left when the draw ends.
            if (StaffPose.Equip != null && drawn < StaffPose.Equip.length)
            {
                StaffPose.Sample(StaffPose.Equip, drawn);
            }
            else if (StaffPose.Cast != null && cast * CastSpeed < StaffPose.Cast.length)
            {
                StaffPose.Sample(StaffPose.Cast, cast * CastSpeed);
            }
            else
            {
                AnimationClip hold = StaffPose.Hold;
                // The hold loops on global time, not from the draw. For example, at 7 s a 2.5 s
                // clip is sampled at 2 s.
                StaffPose.Sample(hold, Mathf.Repeat(Time.time, hold.length));
            }

            Transform theirRoot = StaffPose.Root;
            for (int i = 0; i < _ours.Length; i++)
            {
                Carry(theirRoot, _theirs[i], _ours[i]);
            }
            // The mount is laid onto the Bo's own shaft bone.
            if (Mount != null && StaffPose.StaffBone != null)
            {
                Carry(theirRoot, StaffPose.StaffBone, Mount);
            }

            if (Model != null && StaffPose.StaffBone != null)
            {
                Transform bone = StaffPose.StaffBone;
                // BoAxis and BoUp are stored unnormalized, so they are normalized here once they
                // leave the bone.
                Vector3 axis = bone.TransformDirection(StaffPose.BoAxis).normalized;
                Vector3 up = bone.TransformDirection(StaffPose.BoUp).normalized;
                Vector3 centre = bone.TransformPoint(StaffPose.BoCenter);
                // Directions carry no scale, so Along moves the model that many world units along
                // the shaft from the Bo mesh's centre.
                Vector3 position = ToWorldPoint(theirRoot, centre) + ToWorldDirection(theirRoot, axis) * Along;

                Vector3 worldAxis = ToWorldDirection(theirRoot, axis);
                Vector3 worldUp = ToWorldDirection(theirRoot, up);
                // The model's forward runs along the shaft and its up follows the mesh's y axis.
                Quaternion rotation = Quaternion.LookRotation(worldAxis, worldUp);
                // The configured offset is in the model's own frame, so it turns with the shaft.
                Vector3 local = StaffModelTransform.ParseVector(Plugin.StaffModelPosition.Value);
                Model.SetPositionAndRotation(position + rotation * local, rotation);
                Vector3 parent = Model.parent != null ? Model.parent.lossyScale : Vector3.one;
                // This undoes the parent's scale so the model keeps a world scale of one. For
                // example, a parent scale of 0.5 gives a local scale of 2.
                Model.localScale = new Vector3(1f / parent.x, 1f / parent.y, 1f / parent.z);
            }
        }

        /// <summary>
        /// The hierarchy the bones hang under, or the root itself when it has none.
        /// </summary>
        private Transform Anchor => Root.parent != null ? Root.parent : Root;

        private Vector3 ToWorldPoint(Transform mirror, Vector3 mirrorWorld)
        {
            // The prefab's own weapon offset, expressed in the mirror's space, then out into the
            // anchor's. TransformPoint composes scale, so the anchor's scale carries through.
            return Anchor.TransformPoint(StaffPose.BoOffset + StaffPose.BoOffsetRotation * mirror.InverseTransformPoint(mirrorWorld));
        }

        private Vector3 ToWorldDirection(Transform mirror, Vector3 mirrorWorld)
        {
            // Directions take the offset rotation but not the offset itself, and no scale.
            return Anchor.TransformDirection(StaffPose.BoOffsetRotation * mirror.InverseTransformDirection(mirrorWorld));
        }

        private void Carry(Transform mirror, Transform source, Transform target)
        {
            Vector3 position = ToWorldPoint(mirror, source.position);
            // Rotation follows the same chain as ToWorldPoint but without scale. The target's
            // scale is never touched.
            Quaternion rotation = Anchor.rotation * StaffPose.BoOffsetRotation
                                  * (Quaternion.Inverse(mirror.rotation) * source.rotation);
            target.SetPositionAndRotation(position, rotation);
        }
    }
}
