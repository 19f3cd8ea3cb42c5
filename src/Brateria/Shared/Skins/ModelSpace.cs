using UnityEngine;

namespace Brateria.Shared.Skins;

/// <summary>Positions, rotations and scale in one model root's space, plus a two-bone IK solver.</summary>
internal sealed class ModelSpace
{
    private readonly Transform root;

    internal ModelSpace(Transform root) { this.root = root; }

    /// <summary>Model-space position.</summary>
    internal Vector3 P(Transform t) => root.InverseTransformPoint(t.position);

    /// <summary>Rotation composed from the transform up to the model root.</summary>
    internal Quaternion R(Transform t)
    {
        var q = Quaternion.identity;
        // Excludes the root's own rotation; a transform outside the root composes up to the scene
        // top.
        for (var n = t; n != null && n != root; n = n.parent) q = n.localRotation * q;
        return q;
    }

    /// <summary>Sets the transform's model-space rotation.</summary>
    internal void SetR(Transform t, Quaternion q) => t.localRotation = Quaternion.Inverse(R(t.parent)) * q;

    /// <summary>
    /// X axis only; uniform scale assumed.
    /// </summary>
    internal float Scale(Transform t) => Mathf.Abs(t.lossyScale.x / root.lossyScale.x);

    /// <summary>Two-bone IK: turns the upper and lower bone so the end reaches the target (within
    /// reach), bending toward the pole.</summary>
    internal void IK(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
    {
        var start = P(upper);
        var joint = P(lower);
        var tip = P(end);
        var upperLength = (joint - start).magnitude;
        var lowerLength = (tip - joint).magnitude;
        var toTarget = target - start;
        // A target on the start point or a near-zero bone leaves the pose unchanged.
        if (toTarget.sqrMagnitude < 1e-10f || upperLength < 1e-5f || lowerLength < 1e-5f) return;

        // Keeps the triangle solvable. Example: bones 3 and 2 with the target 10 away give reach
        // 4.9999; 0.5 away gives 1.0001.
        var reach = Mathf.Clamp(toTarget.magnitude,
            Mathf.Abs(upperLength - lowerLength) + 1e-4f, upperLength + lowerLength - 1e-4f);
        var direction = toTarget.normalized;
        var bend = Vector3.ProjectOnPlane(pole - start, direction);
        // A pole on the reach line falls back to the current bend plane. If the joint is on it
        // too, bend stays zero and the limb solves straight.
        if (bend.sqrMagnitude < 1e-10f) bend = Vector3.ProjectOnPlane(joint - start, direction);
        bend.Normalize();

        // law of cosines at the upper bone
        var cos = Mathf.Clamp(
            (upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2f * upperLength * reach),
            -1f, 1f);
        var sin = Mathf.Sqrt(1f - cos * cos);
        var newJoint = start + direction * (cos * upperLength) + bend * (sin * upperLength);

        SetR(upper, Quaternion.FromToRotation(joint - start, newJoint - start) * R(upper));
        // Re-read because turning the upper bone moved the lower bone and the end.
        joint = P(lower);
        tip = P(end);
        // Aims at the clamped point, so an out-of-reach target gets the nearest point along its
        // direction.
        SetR(lower, Quaternion.FromToRotation(tip - joint, start + direction * reach - joint) * R(lower));
    }
}
