using System;
using System.Globalization;
using UnityEngine;

namespace UnholyRites.Staves;

/// <summary>
/// Holds the prefab's configured pose instead of letting it inherit the mount's.
///
/// A child under the mount rides the mount's transform, including any scale on
/// it. Nested scales multiply, so the mount's own lossy scale is undone here.
///
/// Rotation is unwound the same way: unless FollowMount is set, the mount's
/// turn is replaced by the root's, so the configured offsets stay where the
/// owner set them.
///
/// It is applied rather than set once because other code may re-pose the item,
/// which would otherwise restore the authored transform. Nothing here reparents
/// the model, so the mount is untouched.
/// </summary>
internal sealed class StaffModelTransform : MonoBehaviour
{
    internal Transform Root;

    public Vector3 Offset;

    /// <summary>
    /// A turn in degrees about the root's forward axis, as seen from the mount.
    /// </summary>
    public float Tilt;

    /// <summary>
    /// When set, the staff keeps the mount's rotation instead of having it
    /// unwound.
    /// </summary>
    public bool FollowMount;

    private string _appliedPosition;

    private string _appliedRotation;

    /// <summary>
    /// Starts as NaN so the first comparison fails for any real configured scale, and the pose is
    /// built on the first Apply.
    /// </summary>
    private float _appliedScale = float.NaN;

    private Vector3 _appliedParentScale = Vector3.zero;

    private Quaternion _appliedCorrection;

    /// <summary>
    /// The local pose Apply set last, so a re-pose by other code is seen and undone.
    /// </summary>
    private Vector3 _posedPosition;

    private Quaternion _posedRotation;

    private Vector3 _posedScale;

    private bool _reported;

    private void OnEnable() => Apply();

    /// <summary>
    /// LateUpdate rather than Update, so the pose is applied after the hand's
    /// transform has been driven for the frame.
    /// </summary>
    private void LateUpdate() => Apply();

    internal void Apply()
    {
        string position = Plugin.StaffModelPosition.Value;
        string rotation = Plugin.StaffModelRotation.Value;
        float scale = Plugin.StaffModelScale.Value;
        // The parent's scale is read rather than assumed. A child under a
        // scaled mount picks it up, and inverting only the offsets would leave
        // the mesh a factor too big.
        Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
        // The inverse turn is applied before the authored offsets, and the
        // offsets pass through it as well. It is read every frame, since the
        // mount turns between frames.
        Quaternion correction = Root != null && !FollowMount
            ? Quaternion.Inverse(transform.parent.rotation) * Root.rotation
            : Quaternion.identity;
        // The three config values, the parent's scale, the correction and the pose last set, which
        // other code may have changed, are compared. Offset, Tilt and FollowMount are not, so
        // changing one of those alone re-poses nothing until a compared value also changes.
        if (position == _appliedPosition && rotation == _appliedRotation && scale.Equals(_appliedScale) && parentScale == _appliedParentScale
            && correction.Equals(_appliedCorrection) && transform.localPosition == _posedPosition
            && transform.localRotation.Equals(_posedRotation) && transform.localScale == _posedScale)
            return;

        // Recorded before anything can throw, so a failing pose is not rebuilt
        // every frame.
        _appliedPosition = position;
        _appliedRotation = rotation;
        _appliedScale = scale;
        _appliedParentScale = parentScale;
        _appliedCorrection = correction;

        // The scale that undoes the uniform scale riding on the parent.
        Vector3 inverse = InverseScale(parentScale);

        // A turn about the root's own forward, through the same correction as
        // the pose, composed outermost. A tilt of zero leaves the rotation
        // untouched.
        Quaternion tilt = Quaternion.AngleAxis(Tilt, correction * Vector3.forward);
        transform.localPosition = Vector3.Scale(tilt * (correction * (ParseVector(position) + Offset)), inverse);

        // A scale of zero or less falls back to 1. With a parent lossy scale of 2 and a configured
        // scale of 1.5, the inverse is 0.5 and the local scale comes out at 0.75 per axis.
        transform.localScale = inverse * (scale > 0f ? scale : 1f);
        transform.localRotation = tilt * correction * Quaternion.Euler(ParseVector(rotation));
        _posedPosition = transform.localPosition;
        _posedRotation = transform.localRotation;
        _posedScale = transform.localScale;
        Report(parentScale, inverse);
    }

    /// <summary>
    /// Logged once, the first time the pose applies.
    /// </summary>
    private void Report(Vector3 parentScale, Vector3 inverse)
    {
        // Set before logging, so a throw while reporting still leaves this at one attempt.
        if (_reported)
            return;
        _reported = true;

        MeshFilter filter = GetComponent<MeshFilter>();
        // Without a mesh the logged size is zero, which reads as "nothing drawn" rather than
        // failing.
        Vector3 local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds.size : Vector3.zero;
        Vector3 world = transform.lossyScale;
        // A record rather than anything used to steer: it answers whether the
        // model is really being drawn and at what size.
        Plugin.Log.LogInfo(
            $"Staff model placed on '{transform.parent.name}': " +
            $"parentScale={parentScale:F3} localScale={transform.localScale:F4} " +
            $"worldScale={world:F3} meshSize={local:F3} " +
            $"drawnAs={Vector3.Scale(local, world):F3} m, " +
            $"layer={LayerMask.LayerToName(gameObject.layer)}({gameObject.layer}) " +
            $"renderingLayerMask={GetComponent<Renderer>()?.renderingLayerMask}");
    }

    /// <summary>
    /// An axis at or near zero maps to 1 instead of dividing by zero, so (2, 4, 0) gives (0.5,
    /// 0.25, 1).
    /// </summary>
    private static Vector3 InverseScale(Vector3 scale) => new(
        Mathf.Approximately(scale.x, 0f) ? 1f : 1f / scale.x,
        Mathf.Approximately(scale.y, 0f) ? 1f : 1f / scale.y,
        Mathf.Approximately(scale.z, 0f) ? 1f : 1f / scale.z);

    /// <summary>
    /// Expects exactly "x,y,z". Any wrong count or unparsable part gives the zero vector rather
    /// than a partial one, so "1,2" and "1,a,3" both yield (0,0,0).
    /// </summary>
    internal static Vector3 ParseVector(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Vector3.zero;
        string[] parts = text.Split(',');
        if (parts.Length != 3)
            return Vector3.zero;
        Vector3 value = new();
        for (int i = 0; i < 3; i++)
        {
            // Invariant culture, so "0.5" parses the same where the system decimal separator is a
            // comma.
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float p))
                return Vector3.zero;
            value[i] = p;
        }
        return value;
    }
}
