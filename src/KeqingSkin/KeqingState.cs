/*
 * Drives a second skeleton, whose bones carry the kq_ prefix, from Merc's posed skeleton on every
 * frame. Awake builds the model wrapper, records the sword's rest pose, builds the skirt panels,
 * and checks and caches the bone pairs. LateUpdate switches the skin on or off to match the
 * configured choice and recolours the lights. It then copies each Merc bone's rotation relative to
 * its rest onto the matching kq bone, reshaping the waist, legs and arms along the way. The arms
 * blend between Merc's pose and the sword grip by a smoothed weight and are pushed out of an
 * elliptic skirt band. Skirt panels are driven through FollowThighs by a KeqingSkirtDriver
 * component, and optional dynamic-bone physics is built once, when first wanted, and stepped at
 * the end of LateUpdate.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Shared.Skins;
using RoR2;
using UnityEngine;

namespace KeqingSkin
{
    // Runs after every other LateUpdate, so Merc's body is already posed when this copies it.
    [UnityEngine.DefaultExecutionOrder(10000)]
    public class KeqingState : MonoBehaviour
    {
        /// <summary>
        /// Lift added straight up to Merc's foot position to make the IK target, so Keqing's foot
        /// ends up this far above Merc's.
        /// </summary>
        private const float HEEL_EXTRA = 0.037f;
        /// <summary>
        /// Hand-to-placement distances for the raw grip weight: it is 1 at NEAR or closer, 0 at FAR
        /// or beyond, and linear in between. For example, a gap of 0.235 gives 0.5.
        /// </summary>
        private const float NEAR = 0.12f;
        private const float FAR = 0.35f;
        private const float FOREARM_ROLL = 0.75f;       // how much of the residual wrist roll the forearm keeps
        private const float SKIRT_TOP = 0.12f;          // pelvis-local y of the cloth's top edge
        private const float SKIRT_BOTTOM = -0.22f;      // pelvis-local y of its hem
        /// <summary>
        /// Added to every semi-axis of the skirt ellipse in OutOfSkirt, so pushed points end up
        /// this margin outside the band.
        /// </summary>
        private const float HAND_MARGIN = 0.05f;

        /// <summary>
        /// Half-widths of the skirt at its top edge and at its hem. OutOfSkirt reads x as sideways,
        /// y as the front and z as the back, and lerps between the two by height.
        /// </summary>
        private static readonly Vector3 SkirtTop = new Vector3(0.18f, 0.2f, 0.05f);
        private static readonly Vector3 SkirtHem = new Vector3(0.29f, 0.3f, 0.19f);

        private SkinModel model;
        private ModelSpace ms;
        private CharacterModel characterModel;
        private SkinPhysics physics;
        /// <summary>
        /// Set before BuildPhysics runs, so physics is attempted at most once per component, even
        /// when BuildPhysics returns early and physics stays null.
        /// </summary>
        private bool physicsBuilt;
        private bool active;
        /// <summary>
        /// Set in Awake when CheckBones fails. LateUpdate then returns at once, leaving the skin as
        /// Apply(false) left it.
        /// </summary>
        private bool broken;
        /// <summary>
        /// Static, so the error is logged once for all instances rather than once per instance.
        /// </summary>
        private static bool brokenLogged;

        private readonly List<SkirtPanel> skirts = new();
        /// <summary>
        /// Each light's original defaultColor, captured the first time SetLights sees the light, so
        /// RestoreLights can put it back.
        /// </summary>
        private readonly Dictionary<Light, Color> lightColors = new();

        /// <summary>
        /// Kept between frames, unlike w, so that each side's weight can ease at a bounded rate.
        /// </summary>
        private readonly float[] gripWeight = [-1f, -1f]; // -1 -> not yet set

        /// <summary>
        /// Stays up when the pelvis or chest rest position is missing or the two coincide.
        /// </summary>
        private Vector3 spineAxis = Vector3.up;

        // per side
        private readonly Bone[] thigh = new Bone[2], calf = new Bone[2], foot = new Bone[2], toe = new Bone[2];
        private readonly Bone[] upperArm = new Bone[2], lowerArm = new Bone[2], hand = new Bone[2];
        private readonly Transform[] grip = new Transform[2]; // `kq_grip.l` / `kq_grip.r`
        // Merc's own "where the weapon goes" marker, read by HandGap.
        private readonly Transform[] swordHandPlacement = new Transform[2];
        /// <summary>
        /// Shorthand arrays for the arm bones, filled in CacheBones from the upperArm, lowerArm and
        /// hand pairs.
        /// </summary>
        private readonly Transform[] ku = new Transform[2], kl = new Transform[2], kh = new Transform[2]; // Keqing
        private readonly Transform[] mu = new Transform[2], ml = new Transform[2], mh = new Transform[2]; // Merc

        // ───── Awake results
        private Transform sword;
        /// <summary>
        /// SolveArms resets the sword to this local pose at the start of every pass, so sword moves
        /// never pile up across passes or frames.
        /// </summary>
        private Vector3 swordRestLocal;
        private Quaternion swordRestRot;

        // Merc's spine is five bones; Keqing's is two.
        private Bone neck, head, pelvis, stomach, chest, spine, spine1;

        // ───── per-frame scratch
        private readonly float[] w = new float[2];          // w[i]: 0 = Merc's pose, 1 = the grip
        private readonly Vector3[] extra = new Vector3[2];  // extra[i]: how far the hand must move to get the forearm out of the skirt
        /// <summary>
        /// Lights whose parent is named SwordBase; these keep a glow instead of being set to black.
        /// </summary>
        private readonly HashSet<Light> swordLights = new();
        private Quaternion skirtPelvisDelta;                // Merc's pelvis delta and where that pelvis is, copied once
        private Vector3 skirtPelvisPos;                     //   per frame in Arms for OutOfSkirt

        /// <summary>
        /// The order matters here. The model wrapper must exist before B is used, and the skirt
        /// driver is added after the skirts are built. CacheBones runs only when CheckBones passed.
        /// Apply(false) starts with the skin hidden until LateUpdate finds it wanted.
        /// </summary>
        private void Awake()
        {
            model = new SkinModel(this, KeqingSkinPlugin.OurRenderers,
                KeqingSkinPlugin.HiddenRenderers,
                KeqingSkinPlugin.LobbyMats);
            characterModel = model.characterModel;
            ms = new ModelSpace(transform);

            sword = B("kq_sword");
            if (sword != null)
            {
                swordRestLocal = sword.localPosition;
                swordRestRot = sword.localRotation;
            }

            BuildSkirts();
            gameObject.AddComponent<KeqingSkirtDriver>().state = this;
            broken = !CheckBones();
            if (!broken) CacheBones();
            Apply(false);
        }

        /// <summary>
        /// Pairs each Merc bone with its kq_ twin. mercRestInv is the inverse of Merc's rest
        /// rotation, and kqRest is the optional alignment times Keqing's rest rotation. Delta(b) *
        /// kqRest therefore puts Merc's change from rest onto Keqing's rest. Missing rest data
        /// leaves identity.
        /// </summary>
        private void CacheBones()
        {
            Bone Make(string name)
            {
                var n = new Bone { kq = B("kq_" + name), merc = B(name), mercRestInv = Quaternion.identity, kqRest = Quaternion.identity };
                var rest = KeqingSkinPlugin.RestRot;
                if (n.merc != null && rest.TryGetValue(name, out var r)) n.mercRestInv = Quaternion.Inverse(r);
                if (n.kq != null && rest.TryGetValue("kq_" + name, out var kr))
                    n.kqRest = (KeqingSkinPlugin.Align.TryGetValue("kq_" + name, out var a) ? a : Quaternion.identity) * kr;
                return n;
            }

            neck = Make("neck"); head = Make("head"); pelvis = Make("pelvis");
            stomach = Make("stomach"); chest = Make("chest");
            spine = Make("spine"); spine1 = Make("spine1");

            // The spine's own axis: pelvis rest to chest rest in Merc's own skeleton.
            if (KeqingSkinPlugin.RestPos.TryGetValue("pelvis", out var pd) && KeqingSkinPlugin.RestPos.TryGetValue("chest", out var cd))
            {
                var axis = cd - pd;
                // The threshold avoids normalising a zero vector when both rest positions
                // coincide.
                if (axis.sqrMagnitude > 1e-8f) spineAxis = axis.normalized;
            }

            // Index 0 is the left side and 1 the right, here and in every per-side array.
            for (var i = 0; i < 2; i++)
            {
                var s = i == 0 ? "l" : "r";
                thigh[i] = Make("thigh." + s); calf[i] = Make("calf." + s);
                foot[i] = Make("foot." + s);   toe[i]  = Make("toe." + s);
                upperArm[i] = Make("upper_arm." + s); lowerArm[i] = Make("lower_arm." + s); hand[i] = Make("hand." + s);
                grip[i] = B("kq_grip." + s);
                // Merc's marker is looked up without the kq_ prefix.
                swordHandPlacement[i] = B("SwordHandPlacement." + s);
                ku[i] = upperArm[i].kq; kl[i] = lowerArm[i].kq; kh[i] = hand[i].kq;
                mu[i] = upperArm[i].merc; ml[i] = lowerArm[i].merc; mh[i] = hand[i].merc;
            }
        }

        // Every bone that is on the model must have a rest rotation; otherwise the skin stays off.
        private bool CheckBones()
        {
            // When model.Attached is false, the check passes without looking at any bone.
            if (!model.Attached) return true;

            var missing = new List<string>();
            var names = new List<string> { "neck", "head", "pelvis", "stomach", "chest", "spine", "spine1" };
            foreach (var s in new[] { "l", "r" })
            {
                foreach (var part in new[] { "thigh.", "calf.", "foot.", "toe.", "upper_arm.", "lower_arm.", "hand." })
                    names.Add(part + s);
            }

            // Both the Merc names and their kq_ twins are checked. A bone that B cannot find is
            // not required; only a bone that is found but has no rest rotation counts as missing.
            foreach (var name in names.Concat(names.Select(n => "kq_" + n)))
            {
                if (B(name) != null && !KeqingSkinPlugin.RestRot.ContainsKey(name)) missing.Add(name);
            }

            if (missing.Count == 0) return true;

            if (!brokenLogged)
            {
                brokenLogged = true;
                KeqingSkinPlugin.Log.LogError("Keqing skin turned off: the model in the asset bundle has no bone(s) " + string.Join(", ", missing) + " (bundle out of date or a game update renamed Mercenary bones)");
            }
            return false;
        }

        /// <summary>
        /// Shows or hides the model and switches physics to match. Physics needs the config toggle
        /// on and a transform that SkinPhysics.IsMirrored does not report as mirrored. It is built
        /// lazily the first time it is wanted. Turning the skin off puts Merc's light colours back.
        /// </summary>
        private void Apply(bool on)
        {
            active = on;
            model.Show(on);

            var wantPhysics = on && KeqingSkinPlugin.Physics.Value && !SkinPhysics.IsMirrored(transform);
            if (wantPhysics && !physicsBuilt)
            {
                physicsBuilt = true;
                BuildPhysics();
            }
            physics?.SetOn(wantPhysics);

            if (on && model.InLobby) model.UseLobbyMaterials();
            if (!on) RestoreLights();
        }

        // Sword lights take the skin's glow colour; every other light of Merc's is switched off.
        private void SetLights()
        {
            var infos = characterModel != null ? characterModel.baseLightInfos : null;
            if (infos == null) return;

            // The configured colour, scaled by the factor that Power returns for the glow setting.
            var glow = KeqingSkinPlugin.SwordLightColor * KeqingSkinPlugin.Power(KeqingSkinPlugin.SwordGlow, 1f);
            for (var i = 0; i < infos.Length; i++)
            {
                var light = infos[i].light;
                if (light == null) continue;
                // The original colour is captured only on first sight. Later frames overwrite
                // defaultColor, so capturing again would record the replacement colour.
                if (!lightColors.ContainsKey(light))
                {
                    lightColors[light] = infos[i].defaultColor;
                    if (light.transform.parent != null && light.transform.parent.name == "SwordBase")
                        swordLights.Add(light);
                }
                // Rewritten on every frame, so the current glow value is what gets applied.
                infos[i].defaultColor = swordLights.Contains(light) ? glow : Color.black;
            }
        }

        private void RestoreLights()
        {
            var infos = characterModel != null ? characterModel.baseLightInfos : null;
            if (infos == null) return;

            for (var i = 0; i < infos.Length; i++)
            {
                // Lights that SetLights never saw are left untouched.
                if (infos[i].light != null && lightColors.TryGetValue(infos[i].light, out var color))
                    infos[i].defaultColor = color;
            }
        }

        /// <summary>
        /// Waist runs before the limbs, and physics steps last so that it sees this frame's final
        /// pose.
        /// </summary>
        private void LateUpdate()
        {
            if (broken) return;

            model.Track();
            var wanted = model.IsOn(KeqingSkinPlugin.Skin, "MercBody");
            // Apply runs only when the wanted state changes, so the lazy physics build and the
            // light restore happen once per toggle.
            if (wanted != active) Apply(wanted);
            if (!active) return;

            // Lobby materials are re-applied on every active frame, not only when the skin is
            // switched on.
            if (model.InLobby) model.UseLobbyMaterials();

            SetLights();
            Waist();
            CopyDelta(in neck);
            CopyDelta(in head);
            Leg(0);
            Leg(1);
            Arms();
            physics?.Step(Time.deltaTime);
        }

        private Transform B(string name) => model.B(name);

        private Vector3 P(Transform t) => ms.P(t);
        private Quaternion R(Transform t) => ms.R(t);
        private void SetR(Transform t, Quaternion q) => ms.SetR(t, q);

        // Merc's bone's rotation relative to its rest pose.
        private Quaternion Delta(in Bone b) => R(b.merc) * b.mercRestInv;

        /// <summary>
        /// Applies Merc's delta on top of Keqing's rest rotation. It is skipped when either twin is
        /// missing.
        /// </summary>
        private void CopyDelta(in Bone b)
        {
            if (b.kq == null || b.merc == null) return;
            SetR(b.kq, Delta(b) * b.kqRest);
        }

        private void IK(Transform a /* upper arm */, Transform b /* elbow */, Transform c /* wrist */, Vector3 target, Vector3 pole)
            => ms.IK(a, b, c, target, pole);

        // The part of a rotation that is its axis's own spin, read as swing-then-twist (swing-twist
        // decomposition) and keeping the twist.
        private static Quaternion Twist(Quaternion q, Vector3 axis)
        {
            // Projects the vector part onto the axis and renormalises it with the same w; the axis
            // must be unit length. A pure turn about the axis comes back unchanged, while a pure
            // swing about a perpendicular axis projects to zero and gives identity.
            var p = axis * Vector3.Dot(new Vector3(q.x, q.y, q.z), axis);
            var pr = new Quaternion(p.x, p.y, p.z, q.w);
            var m = Mathf.Sqrt(pr.x * pr.x + pr.y * pr.y + pr.z * pr.z + pr.w * pr.w);
            // m is near zero only when w is near zero and the vector part is perpendicular to the
            // axis, which is a half-turn swing. Identity is returned in that case.
            return m < 1e-6f ? Quaternion.identity : new Quaternion(pr.x / m, pr.y / m, pr.z / m, pr.w / m);
        }

        // The stomach's bend relative to the pelvis (its swing about the spine axis) goes to both of
        // Keqing's spine bones; the chest's turn about that axis is split a third and two thirds.
        private void Waist()
        {
            if (spine.kq == null || spine1.kq == null || pelvis.merc == null || stomach.merc == null || chest.merc == null) return;

            // The stomach and chest are measured against Merc's pelvis delta so that the pelvis's
            // own turn is not counted twice. pd is applied again at the end.
            var pd = Delta(pelvis);
            var ipd = Quaternion.Inverse(pd);
            // The rest spine axis, carried into the pelvis's current orientation.
            var axis = pd * spineAxis;
            var bend = Delta(stomach) * ipd;
            // The stomach's bend with its twist about the spine removed.
            var swing = bend * Quaternion.Inverse(Twist(bend, axis));
            var turn = Twist(Delta(chest) * ipd, axis);
            // Both bones carry the full swing, with a third and two thirds of the chest's twist.
            // For example, a chest turned 90° about the axis gives 30° on spine and 60° on spine1,
            // both in model space.
            SetR(spine.kq, swing * Quaternion.Slerp(Quaternion.identity, turn, 1f / 3f) * pd * spine.kqRest);
            SetR(spine1.kq, swing * Quaternion.Slerp(Quaternion.identity, turn, 2f / 3f) * pd * spine1.kqRest);
        }

        // Thigh and calf copied, the foot placed by IK just above Merc's, then foot and toe copied.
        private void Leg(int i)
        {
            var kt = thigh[i].kq;
            var kc = calf[i].kq;
            var kf = foot[i].kq;
            var mt = thigh[i].merc;
            var mc = calf[i].merc;
            var mf = foot[i].merc;
            if (kt == null || kc == null || kf == null || mt == null || mc == null || mf == null) return;

            CopyDelta(thigh[i]);
            CopyDelta(calf[i]);

            // The knee aims forward of the hip, turned with Merc's thigh.
            var pole = P(kc) + Delta(thigh[i]) * KeqingSkinPlugin.Forward * 0.5f;

            // HEEL_EXTRA lifts the target straight up in model space.
            var footTarget = P(mf) + Vector3.up * HEEL_EXTRA;

            // IK bends the copied thigh and calf so that Keqing's foot reaches the target, with
            // the pole setting the knee direction.
            IK(kt, kc, kf, footTarget, pole);

            // Foot and toe are copied after IK, so their rotations are Merc's however the leg was
            // bent.
            CopyDelta(foot[i]);
            CopyDelta(toe[i]);
        }

        // ───── arms

        // How far Merc's hand is from the game's own sword hand placement.
        private float HandGap(int i)
        {
            var mh = hand[i].merc;
            var gp = swordHandPlacement[i];
            // 99 when either bone is missing. That is far beyond FAR, so the raw grip weight is 0.
            return (mh != null && gp != null) ? (P(mh) - P(gp)).magnitude : 99f;
        }

        private void Arms()
        {
            for (var i = 0; i < 2; i++)
            {
                if (ku[i] == null || kl[i] == null || kh[i] == null || mu[i] == null || ml[i] == null || mh[i] == null) return;
                var c = Mathf.InverseLerp(FAR, NEAR, HandGap(i));
                if (gripWeight[i] < 0) w[i] = c;          // first frame: take it as it comes
                else w[i] = Mathf.MoveTowards(gripWeight[i], c, Time.deltaTime * 6f);
                gripWeight[i] = w[i];
            }
            // Without the sword or either grip marker, nothing further is solved this frame.
            if (sword == null || grip[0] == null || grip[1] == null) return;

            // Merc's own pelvis delta and where that pelvis is, for OutOfSkirt, frozen for the whole resolve.
            if (pelvis.merc != null) { skirtPelvisDelta = Delta(pelvis); skirtPelvisPos = P(pelvis.merc); }
            var hold = 0f;
            // In the lobby the right hand always grips. How far Merc's right hand is off the grip
            // (hold) becomes how far the sword is carried into Keqing's right hand instead. The
            // left weight is scaled by the original right weight: w[1] = 0.25 gives hold = 0.75,
            // and w[0] = 0.8 becomes 0.2.
            if (model.InLobby)
            {
                hold = 1f - w[1];
                w[1] = 1f;
                w[0] *= 1f - hold;
            }
            // extra accumulates across passes, so each pass solves again from Merc's pose with the
            // total push so far.
            extra[0] = extra[1] = Vector3.zero;

            // Up to three passes: solve, then push each forearm out of the skirt where it still overlaps.
            for (var pass = 0; pass < 3; pass++)
            {
                SolveArms(hold);
                var clear = true;
                for (var i = 0; i < 2; i++)
                {
                    var v = ForearmOverlap(kl[i], kh[i]);
                    // A forearm whose largest push is shorter than 1e-3 counts as clear.
                    if (v.sqrMagnitude < 1e-6f) continue;
                    extra[i] += v;
                    clear = false;
                }
                if (clear) break;
            }
        }

        // Moves Keqing's sword by `t` of the way to where its grip sits on `hand`.
        private void PutSwordInHand(Transform hand, Transform grip, float t)
        {
            // gripRot and gripOffset are the grip's pose in the sword's own frame. The target
            // places the sword so that, with the same offset, the grip coincides with the hand. t
            // = 1 snaps the sword fully into place, and t = 0 leaves it where it is.
            var invSword = Quaternion.Inverse(R(sword));
            var gripRot = invSword * R(grip);
            var gripOffset = invSword * (P(grip) - P(sword));
            var targetRotation = R(hand) * Quaternion.Inverse(gripRot);
            var targetPosition = P(hand) - targetRotation * gripOffset;

            var startPosition = P(sword);
            SetR(sword, Quaternion.Slerp(R(sword), targetRotation, t));
            // Position is written in world space by converting the model-space lerp, while
            // rotation goes through SetR.
            sword.position = transform.TransformPoint(Vector3.Lerp(startPosition, targetPosition, t));
        }

        // The largest push out of the skirt over four points from elbow to wrist.
        private Vector3 ForearmOverlap(Transform elbow, Transform wrist)
        {
            var a = P(elbow); var b = P(wrist);
            var v = Vector3.zero;
            // Samples at a quarter, a half and three quarters of the way along, and at the wrist.
            // The elbow itself (n = 0) is not sampled.
            for (var n = 1; n <= 4; n++)
            {
                var p = Vector3.Lerp(a, b, n / 4f);
                var d = OutOfSkirt(p) - p;
                if (d.sqrMagnitude > v.sqrMagnitude) v = d;
            }
            return v;
        }

        /// <summary>
        /// Rebuilds the whole arm pose on each pass from Merc's copy, the sword rest pose and the
        /// current extra, so repeated passes do not stack.
        /// </summary>
        private void SolveArms(float hold)
        {
            // Everything copied from Merc first.
            for (var i = 0; i < 2; i++)
            {
                CopyDelta(upperArm[i]);
                CopyDelta(lowerArm[i]);
                CopyDelta(hand[i]);
            }

            sword.localPosition = swordRestLocal;
            sword.localRotation = swordRestRot;
            // In the lobby, the sword is first carried hold of the way into Keqing's right hand.
            if (hold > 1e-3f) PutSwordInHand(kh[1], grip[1], hold);

            // ───── gripped: move the sword by the weighted miss of both hands
            if (w[0] > 1e-3f || w[1] > 1e-3f)
            {
                var move = Vector3.zero;
                // hi scales the final move, so the sword moves the full distance only when the
                // stronger hand grips fully.
                float acc = 0, hi = Mathf.Max(w[0], w[1]);
                for (var i = 0; i < 2; i++)
                {
                    if (w[i] <= 1e-3f) continue;
                    // Merc's shoulder-to-hand vector, scaled by ArmRatio and added at Keqing's
                    // shoulder, estimates where Keqing's hand would land. The miss is that point,
                    // pushed out of the skirt and plus extra, minus the grip.
                    var reach = (P(mh[i]) - P(mu[i])) * KeqingSkinPlugin.ArmRatio;
                    // Squared weights favour the stronger hand. With w = 1 and 0.5, the shares are
                    // 1 and 0.25, which is 80% and 20% after dividing by acc.
                    var ww = w[i] * w[i];
                    move += (OutOfSkirt(P(ku[i]) + reach) + extra[i] - P(grip[i])) * ww;
                    acc += ww;
                }
                // move is in model space and is turned into a world-space offset here.
                if (acc > 1e-6f) sword.position += transform.TransformVector(move / acc * hi);
            }

            // ───── each arm, by weight
            for (var i = 0; i < 2; i++)
            {
                // The pole lies behind the elbow, opposite the leg's forward pole, and turns with
                // Merc's upper arm.
                var pole = P(kl[i]) - Delta(upperArm[i]) * KeqingSkinPlugin.Forward * 0.5f;

                if (w[i] < 1e-3f)
                {
                    // Merc's pose: only pushed out of the skirt, keeping the hand's rotation.
                    var pg = P(kh[i]);
                    var target = OutOfSkirt(pg) + extra[i];
                    // IK runs only when the hand actually has to move. The hand's rotation is then
                    // put back, since IK may have changed it.
                    if ((target - pg).sqrMagnitude > 1e-6f)
                    {
                        var rot = R(kh[i]);
                        IK(ku[i], kl[i], kh[i], target, pole);
                        SetR(kh[i], rot);
                    }
                }
                else
                {
                    // Pulled towards the grip by its weight; the forearm takes part of the wrist's roll.
                    var want = P(kh[i]) + extra[i];
                    var rot = R(kh[i]);
                    // The target lerps by w from the pushed hand position to the grip.
                    IK(ku[i], kl[i], kh[i], Vector3.Lerp(want, P(grip[i]), w[i]), pole);

                    var h = Quaternion.Slerp(rot, R(grip[i]), w[i]);
                    var fwd = (P(kh[i]) - P(kl[i])).normalized;
                    // roll is the twist about the forearm still needed to turn the hand from its
                    // IK rotation to h. FOREARM_ROLL of it (0.75) goes to the forearm before the
                    // hand is set to h.
                    var roll = Twist(h * Quaternion.Inverse(R(kh[i])), fwd);
                    SetR(kl[i], Quaternion.Slerp(Quaternion.identity, roll, FOREARM_ROLL) * R(kl[i]));
                    SetR(kh[i], h);
                }
            }
        }

        // Pushes a point out of the skirt's elliptic band around Merc's pelvis.
        private Vector3 OutOfSkirt(Vector3 p)
        {
            if (pelvis.merc == null) return p;
            // Works in Merc's pelvis frame as frozen in Arms. Points above SKIRT_TOP or below
            // SKIRT_BOTTOM are returned unchanged.
            var local = Quaternion.Inverse(skirtPelvisDelta) * (p - skirtPelvisPos);
            if (local.y > SKIRT_TOP || local.y < SKIRT_BOTTOM) return p;

            // half is SkirtTop at the top edge and SkirtHem at the hem. Halfway down it is (0.235,
            // 0.25, 0.12).
            var half = Vector3.Lerp(SkirtTop, SkirtHem, Mathf.InverseLerp(SKIRT_TOP, SKIRT_BOTTOM, local.y));

            var outward = KeqingSkinPlugin.Forward;
            var across = Vector3.Cross(Vector3.up, outward).normalized;
            var a = Vector3.Dot(local, across);
            var z = Vector3.Dot(local, outward);
            var h = half.x + HAND_MARGIN;
            // The front semi-axis is used when z ≥ 0, and the back one otherwise.
            var d = (z >= 0 ? half.y : half.z) + HAND_MARGIN;
            var q = a / h * (a / h) + z / d * (z / d);
            // q ≥ 1 means the point is already on or outside the ellipse. A near-zero q lies on
            // the centre line and has no direction to push along.
            if (q >= 1 || q < 1e-8f)
            {
                return p;
            }

            // Scaling the sideways and forward parts by 1/√q lands the point on the ellipse, while
            // the height is kept. For example, q = 0.25 doubles both parts.
            var push = 1f / Mathf.Sqrt(q) - 1;
            return skirtPelvisPos + skirtPelvisDelta * (local + across * (a * push) + outward * (z * push));
        }

        // ───── the skirts
        //
        // One panel per top-level `dyn_Skirt*` bone, weighted towards the thigh(s) it sits near.
        private void BuildSkirts()
        {
            var rp = KeqingSkinPlugin.RestPos;
            // Without both Keqing thigh rest positions, no panels are built and FollowThighs does
            // nothing.
            if (!rp.TryGetValue("kq_thigh.l", out var tl) || !rp.TryGetValue("kq_thigh.r", out var tr)) return;
            var mid = (tl + tr) * 0.5f;
            float[] thighX = [tl.x, tr.x];

            // Only the topmost bone of each dyn_Skirt chain starts a panel; bones whose parent
            // name also starts with dyn_ are skipped.
            foreach (var bone in model.bones.Values.Where(t => t.name.StartsWith("dyn_Skirt") && !t.parent.name.StartsWith("dyn_")))
            {
                var chain = bone.GetComponentsInChildren<Transform>(true).Where(t => rp.ContainsKey(t.name)).ToList();
                // chain includes the root itself. Its last entry in hierarchy order is taken as
                // the tip.
                if (chain.Count < 2 || !rp.ContainsKey(bone.name)) continue;

                var baseRest = rp[bone.name];
                var skirt = new SkirtPanel
                {
                    root = bone,
                    rest = KeqingSkinPlugin.RestRot[bone.name],
                    tipOffset = rp[chain[^1].name] - baseRest
                };

                // The horizontal direction from the thighs' midpoint to the middle of the panel,
                // with Forward used when that direction is zero.
                var outward = baseRest + skirt.tipOffset * 0.5f - mid;
                outward.y = 0;
                skirt.outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : KeqingSkinPlugin.Forward;

                for (var i = 0; i < 2; i++)
                    skirt.near[i] = Mathf.Clamp01(1.2f - Mathf.Abs(baseRest.x - thighX[i]) / 0.2f);

                skirts.Add(skirt);
            }
        }

        // Each skirt follows Merc's pelvis, then eases towards the thigh that pushes it outward most.
        internal void FollowThighs()
        {
            if (!active || skirts.Count == 0) return;
            if (pelvis.merc == null || thigh[0].merc == null || thigh[1].merc == null) return;

            // Thigh deltas are taken relative to the pelvis, so only leg motion against the hips
            // leans the cloth.
            var dp = Delta(pelvis);
            var ip = Quaternion.Inverse(dp);
            var a0 = ip * Delta(thigh[0]);
            var a1 = ip * Delta(thigh[1]);

            // Easing that does not depend on frame rate. At 60 fps, each frame closes about 22% of
            // the remaining gap.
            var follow = 1f - Mathf.Exp(-Time.deltaTime * 15);
            foreach (var s in skirts)
            {
                var towards = Quaternion.identity;
                float strongest = 0f;
                for (var i = 0; i < 2; i++)
                {
                    if (s.near[i] <= 0) continue;
                    var thigh = i == 0 ? a0 : a1;
                    // How far the thigh's rotation moves the panel tip along its outward
                    // direction, scaled by nearness. Only a positive lean counts, and the largest
                    // one wins.
                    var lean = Vector3.Dot(thigh * s.tipOffset - s.tipOffset, s.outward) * s.near[i];
                    if (lean <= strongest) continue;
                    strongest = lean;
                    // Turns the panel by up to 90% of the chosen thigh's rotation, and by less for
                    // panels farther from that thigh.
                    towards = Quaternion.Slerp(Quaternion.identity, thigh, 0.9f * s.near[i]);
                }
                s.follow = Quaternion.Slerp(s.follow, towards, follow);
                // Pelvis delta, then the eased follow, then the rest rotation, applied in model
                // space.
                SetR(s.root, dp * s.follow * s.rest);
            }
        }

        // ───── physics
        //
        // Capsule colliders on legs, hips and torso; every dynamic chain skips the colliders its own
        // rest pose already touches.
        private void BuildPhysics()
        {
            if (!SkinPhysics.Available("Keqing", KeqingSkinPlugin.Log.LogError)) return;

            var rp = KeqingSkinPlugin.RestPos;
            var rr = KeqingSkinPlugin.RestRot;
            var cols = new List<Col>();
            // Colliders are made only when all of these rest positions exist. The chains below are
            // built even when they are not.
            if (new[] { "kq_thigh.l", "kq_thigh.r", "kq_calf.l", "kq_calf.r", "kq_foot.l", "kq_foot.r", "kq_neck" }.All(rp.ContainsKey))
            {
                // a and b are rest-pose endpoints in model space. They are converted into the host
                // bone's local frame so that the capsule moves with the bone. The height spans the
                // segment plus both end caps, along local Y.
                void Capsule(string name, string bone, Vector3 a, Vector3 b, float radius)
                {
                    if (!model.bones.TryGetValue(bone, out var host) || !rp.ContainsKey(bone)) return;
                    var ri = Quaternion.Inverse(rr[bone]);
                    var la = ri * (a - rp[bone]);
                    var lb = ri * (b - rp[bone]);
                    var go = new GameObject("KeqingCollider_" + name);
                    go.transform.SetParent(host, false);
                    go.transform.localPosition = (la + lb) * 0.5f;
                    go.transform.localRotation = (lb - la).sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(Vector3.up, lb - la) : Quaternion.identity;
                    var col = go.AddComponent<DynamicBoneCollider>();
                    col.m_Center = Vector3.zero;
                    col.m_Radius = radius;
                    col.m_Height = (lb - la).magnitude + 2 * radius;
                    col.m_Direction = DynamicBoneCollider.Direction.Y;
                    col.m_Bound = DynamicBoneCollider.Bound.Outside;
                    cols.Add(new Col { c = col, a = a, b = b, radius = radius });
                }

                foreach (var l in new[] { "l", "r" })
                {
                    Capsule("thigh." + l, "kq_thigh." + l, rp["kq_thigh." + l], rp["kq_calf." + l], 0.07f);
                    Capsule("calf." + l, "kq_calf." + l, rp["kq_calf." + l], rp["kq_foot." + l], 0.05f);
                }
                var hips = (rp["kq_thigh.l"] + rp["kq_thigh.r"]) * 0.5f;
                var neck = rp["kq_neck"];
                // A short capsule across the hips, 0.1 wide with radius 0.12, hosted on the bone
                // named pelvis.
                Capsule("hips", "pelvis", hips + Vector3.left * 0.05f, hips + Vector3.right * 0.05f, 0.12f);
                // Runs from 30% of the way from the hips to the neck up to 0.12 below the neck.
                Capsule("torso", "chest", Vector3.Lerp(hips, neck, 0.3f), neck + Vector3.down * 0.12f, 0.11f);
            }

            physics = new SkinPhysics(transform, "KeqingPhysics");

            var bodyJiggle = KeqingSkinPlugin.BreastJiggle.Value;
            // Breast chains get physics only when the jiggle setting is above zero, both bones
            // exist and AddBreastTips reports success. Otherwise the loop below skips them.
            var breastOk = bodyJiggle > 0 && model.bones.TryGetValue("dyn_Breast_L_A01", out var breastL) && model.bones.TryGetValue("dyn_Breast_R_A01", out var breastR) && SkinPhysics.AddBreastTips(transform, breastL, breastR, "chest", "kq_neck", rp, rr, 0.5f);

            foreach (var root in SkinPhysics.ChainRoots(model.bones))
            {
                if (SkinPhysics.IsBreast(root))
                {
                    if (breastOk) SkinPhysics.TuneBreast(physics.Add(root), bodyJiggle);
                    continue;
                }
                var dynamicBone = physics.Add(root);
                // Drops the first four characters of the root's name before matching its kind.
                var name = root.name.Substring(4);
                float radius;
                // Set tunes the chain and returns its radius, which the collider test below
                // reuses.
                if (name.StartsWith("Skirt")) radius = Set(dynamicBone, 0.55f, 0.2f, 0.6f, 0.6f, 0.02f);
                else if (name.StartsWith("SleeveB")) radius = Set(dynamicBone, 0.5f, 0.12f, 0.4f, 0.6f, 0.02f);
                else if (name.StartsWith("HairB")) radius = Set(dynamicBone, 0.45f, 0.12f, 0.35f, 0.6f, 0.025f);
                else if (name.StartsWith("Vision")) radius = Set(dynamicBone, 0.5f, 0.15f, 0.5f, 0.6f, 0.015f);
                else radius = Set(dynamicBone, 0.5f, 0.25f, 0.75f, 0.7f, 0.01f);

                var chain = root.GetComponentsInChildren<Transform>(true)
                               .Where(t => rp.ContainsKey(t.name))
                               .Select(t => rp[t.name]).ToList();
                // A collider is left off this chain when any chain bone below the root, at rest,
                // lies within the collider radius plus the chain radius plus 0.01 of the capsule's
                // segment.
                dynamicBone.m_Colliders = cols
                    .Where(col => !chain.Skip(1).Any(p => DistToSegment(p, col.a, col.b) < col.radius + radius + 0.01f))
                    .Select(col => col.c).ToList();
            }
            // Finish is called once, after every chain has been added.
            physics.Finish();
        }

        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a;
            // Clamps the projection onto the segment. For example, a = (0,0,0), b = (0,1,0) and p
            // = (1,2,0) give t = 1 and a distance of √2. A degenerate segment measures to a.
            var t = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            return (p - (a + d * t)).magnitude;
        }

        private static float Set(DynamicBone d, float damping, float elasticity, float stiffness, float inert, float radius)
        {
            SkinPhysics.Tune(d, damping, elasticity, stiffness, inert, radius);
            return radius;
        }

        /// <summary>
        /// One panel built in BuildSkirts. follow is the eased rotation kept between frames.
        /// </summary>
        private sealed class SkirtPanel
        {
            public Transform root;
            public Quaternion rest;
            public Vector3 tipOffset;
            public Vector3 outward;
            public readonly float[] near = new float[2];
            public Quaternion follow = Quaternion.identity;
        }

        /// <summary>
        /// Keeps the capsule's model-space rest endpoints alongside the collider, for the distance
        /// test against chain rest positions.
        /// </summary>
        private sealed class Col
        {
            public DynamicBoneCollider c;
            public Vector3 a;
            public Vector3 b;
            public float radius;
        }

        /// <summary>
        /// One bone pair. Either Transform may be null when B did not find that bone.
        /// </summary>
        private struct Bone
        {
            public Transform kq;
            public Transform merc;
            public Quaternion mercRestInv;
            public Quaternion kqRest;
        }
    }
}
