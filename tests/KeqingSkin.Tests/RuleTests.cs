using System;
using System.Reflection;
using Brateria.Shared;
using Brateria.Shared.Skins;
using Example;
using RoR2.Orbs;
using UnityEngine;
using Xunit;
using static KeqingSkin.Tests.Game;

namespace KeqingSkin.Tests;

/// <summary>The rules the jobs rest on, each able to fail on its own.</summary>
public class RuleTests
{
    [Fact]
    public void IK_reaches_a_target_in_reach_bends_towards_the_pole_and_stretches_towards_one_out_of_reach()
    {
        Transform upper = null, lower = null, end = null;
        var root = new GameObject("root").transform;
        root.position = new Vector3(2, 0, 1);
        void Chain()
        {
            upper = new GameObject("upper").transform;
            upper.SetParent(root, false);
            upper.localPosition = new Vector3(0, 1, 0);
            lower = new GameObject("lower").transform;
            lower.SetParent(upper, false);
            lower.localPosition = new Vector3(0, -0.5f, 0);
            end = new GameObject("end").transform;
            end.SetParent(lower, false);
            end.localPosition = new Vector3(0, -0.4f, 0);
        }
        var ms = new ModelSpace(root);

        Chain();
        var target = new Vector3(0.3f, 0.4f, 0.2f);
        ms.IK(upper, lower, end, target, new Vector3(0, 0.7f, 1));
        Near(target, ms.P(end), 1e-3f);
        Assert.True(ms.P(lower).z > 0.2f, "the knee bends towards a pole in front");

        Chain();
        ms.IK(upper, lower, end, target, new Vector3(0, 0.7f, -1));
        Near(target, ms.P(end), 1e-3f);
        Assert.True(ms.P(lower).z < 0.2f, "the knee bends towards a pole behind");

        Chain();
        ms.IK(upper, lower, end, new Vector3(0, 1, -5), new Vector3(0, 0, 0));
        Near(new Vector3(0, 1, -0.9f), ms.P(end), 1e-3f);
    }

    [Fact]
    public void OutOfSkirt_pushes_a_point_onto_the_skirts_ellipse() => Run(OutOfSkirt);

    static void OutOfSkirt(string folder)
    {
        Start(folder);
        var body = Host.Spawn(Keqing);
        Host.RunFrames(1);
        var state = Host.Model(body).GetComponent<KeqingState>();
        var method = typeof(KeqingState).GetMethod("OutOfSkirt", BindingFlags.Instance | BindingFlags.NonPublic);
        Vector3 Push(float x, float y, float z) =>
            (Vector3)method.Invoke(state, new object[] { new Vector3(x, 1 + y, z) }) - new Vector3(0, 1, 0);

        // halfway down, the front half-width is 0.25 and the margin 0.05: z = 0.15 doubles
        Near(new Vector3(0, -0.05f, 0.3f), Push(0, -0.05f, 0.15f), 1e-4f);
        // the back is narrower: 0.12 and the margin
        Near(new Vector3(0, -0.05f, -0.17f), Push(0, -0.05f, -0.05f), 1e-4f);
        // above the band, outside the ellipse, at its centre: left as they are
        Near(new Vector3(0, 0.2f, 0.1f), Push(0, 0.2f, 0.1f), 1e-4f);
        Near(new Vector3(0.4f, -0.05f, 0), Push(0.4f, -0.05f, 0), 1e-4f);
        Near(new Vector3(0, -0.05f, 0), Push(0, -0.05f, 0), 1e-4f);

        // his left forearm swung in across his belly: her forearm ends out of the skirt, not only her wrist
        Host.RunFrames(1, () =>
        {
            Host.Bone(body, "upper_arm.l").localRotation = Quaternion.AngleAxis(20, Vector3.forward);
            Host.Bone(body, "lower_arm.l").localRotation = Quaternion.AngleAxis(60, Vector3.forward);
        });
        var elbow = P(body, "kq_lower_arm.l");
        var wrist = P(body, "kq_hand.l");
        for (var n = 1; n <= 4; n++)
        {
            var p = Vector3.Lerp(elbow, wrist, n / 4f) - new Vector3(0, 1, 0);
            Near(p, Push(p.x, p.y, p.z), 0.01f);
        }
    }

    [Fact]
    public void Grip_weight_follows_the_hands_gap_to_its_marker_and_eases_after_the_first_frame() => Run(GripWeight);

    static void GripWeight(string folder)
    {
        Start(folder);
        var body = Host.Spawn(Keqing);
        var hand = Host.Bone(body, "hand.l");
        var marker = Host.Bone(body, "SwordHandPlacement.l");
        var weights = (float[])typeof(KeqingState).GetField("gripWeight", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(Host.Model(body).GetComponent<KeqingState>());

        // a gap of 0.235 gives 0.5, taken as it comes on the first frame
        Host.RunFrames(1, () => hand.position = marker.position + new Vector3(0.235f, 0, 0));
        Assert.Equal(0.5f, weights[0], 3);
        // then at most 6 a second towards the gap's weight: at the marker, 0.1 more a frame at 60 fps
        Host.RunFrames(1, () => hand.position = marker.position);
        Assert.Equal(0.6f, weights[0], 3);
        Host.RunFrames(2, () => hand.position = marker.position + new Vector3(0, 0.5f, 0));
        Assert.Equal(0.4f, weights[0], 3);
        // his right hand rests at its marker
        Assert.Equal(1f, weights[1], 3);
    }

    class TwoIndexers
    {
        public int this[int i] => i;
        public int this[string s] => 0;
    }

    [Fact]
    public void Game_member_look_ups_fail_soft()
    {
        Assert.NotNull(SharedGameMembers.DynamicBone_UpdateDynamicBones.Find());
        Assert.NotNull(SharedGameMembers.DynamicBone_SetupParticles.Find());
        Assert.NotNull(SharedGameMembers.PickupTransferOrb_orbEffectPrefab.Find());
        // another overload, another name, no type, an ambiguous name: null, never a throw
        Assert.Null(new GameMethod(typeof(DynamicBone), "UpdateDynamicBones", typeof(string)).Find());
        Assert.Null(new GameField(typeof(PickupTransferOrb), "orbEffect").Find());
        var missing = new GameMethod(null, "UpdateDynamicBones");
        Assert.Null(missing.FindMember());
        Assert.Equal("<missing type>.UpdateDynamicBones", missing.ToString());
        Assert.Null(new GameProperty(typeof(TwoIndexers), "Item").Find());
        // a missing game method turns the physics off rather than binding nothing
        Assert.Throws<MissingMethodException>(() =>
            SkinPhysics.Bind<Action<DynamicBone>>(new GameMethod(typeof(DynamicBone), "InitParticles")));
    }
}
