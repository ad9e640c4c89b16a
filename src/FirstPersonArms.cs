using System.Collections.Generic;
using UnityEngine;

namespace EnemyTransform;

// Detached first-person arms: a copy of the model with its body bones collapsed and two
// hands, each IK'd as its own two-bone chain — target = camera + local Right/Up/Forward
// offset split by arm side (mirrored exactly, so both hands stay the same shape at any
// offset); elbows bend down-and-back.
internal sealed class FpRigSpec
{
    public string[] Collapse;   // body bones to shrink to nothing
    public string[][] Chains;   // per arm, ascending: [upperarm, forearm, hand]
}

/// <summary>
/// A late execution order lets LateUpdate set bone poses after other scripts have moved them this
/// frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class FirstPersonArms : MonoBehaviour
{
    // Rest pose relative to the camera. Right/Up get negated for the left arm by the mirror.
    public static Vector3 Shoulder = new Vector3(0.42f, -0.52f, -0.08f);
    public static Vector3 Guard = new Vector3(0.36f, -0.38f, 0.6f);
    public static Vector3 Pole = new Vector3(0.9f, -1f, -0.4f); // IK hint: down and back; mirrored
    public static float Reach = 0.82f; // total arm length relative to the camera
    public static float Twist = 90f;   // degrees of forearm roll per side, sign mirrored with the hand

    // Target keyframes are expressed in the right arm's frame and mirrored on the left, so
    // both hands trace the same shape; everything stays relative to the camera.
    private static readonly Vector3 G = Guard;

    private sealed class Arm
    {
        public int Side; // -1 left, 1 right
        public Transform Upper, Lower, Wrist;
        public Quaternion UpperRest, LowerRest, WristRest;
        public Vector3 UpperScale;
        /// <summary>
        /// Upper and lower arm lengths as measured at attach, before any rescaling.
        /// </summary>
        public float A, B;
        public Vector3 Target, Velocity;
        /// <summary>
        /// Pending keyframes, already mirrored onto this arm's side.
        /// </summary>
        public readonly Queue<(float secs, Vector3 pos)> Keys = new();
        public float KeyT;
        public Vector3 KeyFrom;
        public bool Holding;
    }

    private readonly Arm[] arms = new Arm[2];
    private Transform srcRoot, copyRoot;
    private Transform[] collapse;
    private Renderer[] renderers;
    private bool visible;
    private float bob;
    public FormCamera View;

    public static FirstPersonArms Current { get; private set; }

    public bool Visible
    {
        get => visible;
        set
        {
            if (visible == value) return;
            visible = value;
            foreach (var renderer in renderers) if (renderer) renderer.enabled = value;
        }
    }

    /// <summary>
    /// Returns null when the model has no parented skinned mesh, the spec is null, or either arm
    /// chain is missing; on success the new rig becomes Current.
    /// </summary>
    public static FirstPersonArms Attach(Puppet puppet, FpRigSpec spec, int layer)
    {
        var source = puppet.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (!source || !source.transform.parent || spec == null) return null;
        var srcRoot = source.transform.parent;

        // Copy the model's body root: duplicate it under a disabled holder, strip everything
        // but transforms and meshes, then move it onto the view layer.
        var holder = new GameObject("FpArmsHolder");
        // The holder is inactive so the copy's components never wake before they are stripped.
        holder.SetActive(false);
        var copy = Object.Instantiate(srcRoot.gameObject, holder.transform, false);
        copy.name = puppet.name + " (first-person arms)";
        foreach (var component in copy.GetComponentsInChildren<Component>(true))
            if (component is not Transform
                and not SkinnedMeshRenderer and not MeshFilter and not MeshRenderer)
                Object.DestroyImmediate(component);
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
        copy.transform.SetParent(null, false);
        copy.transform.SetPositionAndRotation(srcRoot.position, srcRoot.rotation);
        // The copy is unparented, so the source's world scale becomes its local scale to keep the
        // same size.
        copy.transform.localScale = srcRoot.lossyScale;
        Object.Destroy(holder);
        var dst = copy.transform;

        var arms = copy.AddComponent<FirstPersonArms>();
        arms.srcRoot = srcRoot;
        arms.copyRoot = dst;

        var all = copy.GetComponentsInChildren<Transform>(true);
        Transform Find(string by)
        {
            foreach (var t in all) if (t.name == by) return t;
            return null;
        }

        // Body bones collapse to nothing.
        var collapseList = new List<Transform>();
        foreach (var name in spec.Collapse)
        {
            var t = Find(name);
            // Missing body bones are skipped; only the arm chains are required.
            if ((object)t != null) collapseList.Add(t);
        }
        arms.collapse = collapseList.ToArray();

        for (int side = 0; side < 2; side++) // 0 = left, 1 = right
        {
            // Chains holds left then right, each with three names in shoulder-to-hand order.
            var names = spec.Chains[side];
            var arm = new Arm
            {
                Side = side == 0 ? -1 : 1,
                Upper = Find(names[0]),
                Lower = Find(names[1]),
                Wrist = Find(names[2]),
            };
            if (!arm.Upper || !arm.Lower || !arm.Wrist)
            {
                Plugin.Log.LogWarning($"First-person arms: chain {string.Join("/", names)} not found");
                Object.Destroy(copy);
                return null;
            }
            arm.UpperRest = arm.Upper.localRotation;
            arm.LowerRest = arm.Lower.localRotation;
            arm.WristRest = arm.Wrist.localRotation;
            // World scale at attach; the per-frame rescale to Reach starts from it.
            arm.UpperScale = arm.Upper.lossyScale;
            arm.A = Vector3.Distance(arm.Upper.position, arm.Lower.position);
            arm.B = Vector3.Distance(arm.Lower.position, arm.Wrist.position);
            arm.Target = GuardFor(arm.Side);
            arms.arms[side] = arm; // index 0 = left, 1 = right (dispatch helpers rely on this)
        }

        var renderers = new List<Renderer>();
        foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
        {
            // Bones are moved far from the model's original bounds, so skinned meshes must keep
            // updating even when judged offscreen.
            if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Start hidden; Visible turns these on and off together.
            renderer.enabled = false;
            renderers.Add(renderer);
        }
        arms.renderers = renderers.ToArray();

        Current = arms;
        Plugin.Log.LogInfo($"First-person arms rig for {puppet.name}: arm lengths " +
            $"{arms.arms[0].A:0.##}+{arms.arms[0].B:0.##}");
        return arms;
    }

    /// <summary>
    /// Only x flips: the left arm is the right arm reflected across the camera's vertical plane.
    /// </summary>
    private static Vector3 Mirror(Vector3 v, int side) => new(v.x * side, v.y, v.z);
    private static Vector3 GuardFor(int side) => Mirror(Guard, side);

    // side: -1 left, 1 right
    private Arm ArmFor(int side) => side < 0 ? arms[0] : arms[1];

    /// <summary>Play a short local-space keyframe sequence (durations in seconds), or hold on
    /// the last key when hold is set. Eases toward each key.</summary>
    private void Play(int side, bool hold, params (float secs, Vector3 pos)[] keys)
    {
        var arm = ArmFor(side);
        arm.Keys.Clear();
        foreach (var k in keys) arm.Keys.Enqueue((k.secs, Mirror(k.pos, side)));
        arm.KeyT = 0f;
        // Sequences start from where the hand is now, so interrupting a move blends instead of
        // snapping.
        arm.KeyFrom = arm.Target;
        arm.Holding = hold;
    }

    public void Punch(int side) => Play(side, false,
        (0.06f, new Vector3(0.10f, -0.16f, 1.00f)),
        (0.08f, new Vector3(0.10f, -0.16f, 1.00f)),
        (0.18f, G));

    // A swing: cock right, then a fast slash sweep across to the left and down.
    public void Swing(int side) => Play(side, false,
        (0.07f, new Vector3(0.55f, -0.12f, 0.45f)),
        (0.09f, new Vector3(-0.12f, -0.20f, 0.90f)),
        (0.06f, new Vector3(-0.25f, -0.30f, 0.75f)),
        (0.20f, G));

    // Uppercut: the right hand dips low, then drives up.
    public void Uppercut() => Play(1, false,
        (0.08f, new Vector3(0.18f, -0.62f, 0.50f)),
        (0.10f, new Vector3(0.04f, 0.28f, 0.78f)),
        (0.10f, new Vector3(0.04f, 0.28f, 0.78f)),
        (0.25f, G));

    // Overhead slam: both arms come up and hold...
    public void OverheadWindup()
    {
        // side goes -1 then 1, covering both arms.
        for (int side = -1; side <= 1; side += 2)
            Play(side, true, (0.12f, new Vector3(0.24f, 0.32f, 0.42f)));
    }

    // ...then drive down toward the feet.
    public void OverheadStrike(int side) => Play(side, false,
        (0.08f, new Vector3(0.12f, -0.45f, 0.82f)),
        (0.10f, new Vector3(0.12f, -0.45f, 0.82f)),
        (0.22f, G));

    // Right hand pulls back low and holds.
    public void Charge() => Play(1, true,
        (0.15f, new Vector3(0.42f, -0.48f, 0.22f)));

    // Right hand thrusts forward, then returns.
    public void Throw() => Play(1, false,
        (0.06f, new Vector3(0.04f, -0.10f, 1.05f)),
        (0.10f, new Vector3(0.04f, -0.10f, 1.05f)),
        (0.22f, G));

    // Both hands pull in low and hold.
    public void Brace()
    {
        for (int side = -1; side <= 1; side += 2)
            Play(side, true, (0.12f, new Vector3(0.48f, -0.62f, 0.16f)));
    }

    // Both arms come up and hold before a slam...
    public void SlamWindup()
    {
        for (int side = -1; side <= 1; side += 2)
            Play(side, true, (0.15f, new Vector3(0.20f, 0.30f, 0.38f)));
    }

    // ...then both drive hard down.
    public void Slam()
    {
        for (int side = -1; side <= 1; side += 2)
            Play(side, false,
                (0.07f, new Vector3(0.16f, -0.62f, 0.70f)),
                (0.15f, new Vector3(0.16f, -0.62f, 0.70f)),
                (0.25f, G));
    }

    // Both hands dip briefly.
    public void Hop()
    {
        for (int side = -1; side <= 1; side += 2)
            Play(side, false,
                (0.10f, new Vector3(0.36f, -0.56f, 0.34f)),
                (0.30f, G));
    }

    // Both hands flinch quickly.
    public void Jolt()
    {
        for (int side = -1; side <= 1; side += 2)
            Play(side, false,
                (0.04f, new Vector3(0.30f, -0.40f, 0.48f)),
                (0.12f, G));
    }

    // Left hand draws back and holds.
    public void GtPunchWindup() => Play(-1, true,
        (0.18f, new Vector3(0.42f, -0.50f, 0.30f)));

    // Left hand punches forward and stays out a moment.
    public void GtPunch() => Play(-1, false,
        (0.07f, new Vector3(0.08f, -0.18f, 1.05f)),
        (0.25f, new Vector3(0.08f, -0.18f, 1.05f)),
        (0.25f, G));

    // Right hand raises toward the crosshair and holds.
    public void GtAim() => Play(1, true,
        (0.20f, new Vector3(0.14f, -0.20f, 0.90f)));

    // Right hand recoils, re-aims, then returns.
    public void GtFire() => Play(1, false,
        (0.04f, new Vector3(0.18f, -0.12f, 0.70f)),
        (0.20f, new Vector3(0.14f, -0.20f, 0.90f)),
        (0.30f, G));

    // Left hand reaches down, lingers, then returns.
    public void GtMine() => Play(-1, false,
        (0.20f, new Vector3(0.25f, -0.75f, 0.45f)),
        (0.30f, new Vector3(0.25f, -0.75f, 0.45f)),
        (0.30f, G));

    // Return any held arm to guard.
    public void Release()
    {
        // Arms running a non-held sequence are left to finish it.
        for (int side = -1; side <= 1; side += 2)
            if (ArmFor(side).Holding) Play(side, false, (0.2f, G));
    }

    private void Advance(Arm arm, float dt)
    {
        if (arm.Keys.Count > 0)
        {
            var (secs, pos) = arm.Keys.Peek();
            arm.KeyT += dt;
            // Max guards a zero duration, which then completes in a single frame.
            float u = Mathf.Clamp01(arm.KeyT / Mathf.Max(0.001f, secs));
            // Example: halfway through (u = 0.5) the hand has covered 75% of the way.
            float e = 1f - (1f - u) * (1f - u); // ease-out
            arm.Target = Vector3.LerpUnclamped(arm.KeyFrom, pos, e);
            // Zeroed so SmoothDamp starts from rest once the keys run out.
            arm.Velocity = Vector3.zero;
            // The finished key becomes the start point of the next one.
            if (u >= 1f) { arm.Keys.Dequeue(); arm.KeyFrom = pos; arm.KeyT = 0f; }
        }
        else if (!arm.Holding)
        {
            // Idle sway of about 0.01 up and 0.006 forward; the per-side phase offset keeps the
            // hands from moving in lockstep.
            var guard = GuardFor(arm.Side) + new Vector3(0f,
                Mathf.Sin(bob * 2f + arm.Side) * 0.010f, Mathf.Sin(bob * 1.3f) * 0.006f);
            arm.Target = Vector3.SmoothDamp(arm.Target, guard, ref arm.Velocity, 0.08f,
                Mathf.Infinity, dt);
        }
    }

    private void LateUpdate()
    {
        // Removes itself once the source model is gone.
        if (!srcRoot) { Destroy(gameObject); return; }
        float dt = Time.deltaTime;
        bob += dt;

        // Animation advances even while hidden, so a move started off-screen still ends on time.
        foreach (var arm in arms) Advance(arm, dt);
        if (!visible) return;

        var camTransform = MonoSingleton<CameraController>.Instance
            ? MonoSingleton<CameraController>.Instance.cam.transform : null;
        if (!camTransform) return;
        Vector3 eye = View ? View.ViewPosition : camTransform.position;
        var rot = camTransform.rotation;
        // The root sits 3 units behind the eye; only the arm bones are placed explicitly, and the
        // collapsed body bones keep the rest out of view.
        copyRoot.SetPositionAndRotation(eye - rot * Vector3.forward * 3f, rot);
        foreach (var t in collapse) t.localScale = Vector3.one * 0.0001f;

        foreach (var arm in arms)
        {
            // Example: with A + B = 0.6 and Reach 0.82, the chain is scaled by about 1.37.
            float scale = Reach / (arm.A + arm.B);
            float a = arm.A * scale, b = arm.B * scale;
            Vector3 shoulder = eye + rot * Mirror(Shoulder, arm.Side);
            Vector3 wrist = eye + rot * arm.Target;
            Vector3 pole = rot * Mirror(Pole, arm.Side);

            Vector3 dir = wrist - shoulder;
            // Distance is clamped just inside the reachable range so the cosine stays defined; a
            // target out of reach gets a straight arm aimed at it.
            float d = Mathf.Clamp(dir.magnitude, Mathf.Abs(a - b) + 0.01f, a + b - 0.001f);
            Vector3 n = dir.normalized;
            // x is the cosine of the shoulder angle from the law of cosines, and y is its sine.
            float x = Mathf.Clamp((a * a + d * d - b * b) / (2f * a * d), -1f, 1f);
            float y = Mathf.Sqrt(1f - x * x);
            // The pole with the reach axis removed picks the plane the elbow bends in.
            Vector3 bendDir = Vector3.ProjectOnPlane(pole, n).normalized;
            Vector3 elbow = shoulder + (n * x + bendDir * y) * a;
            // The solved wrist lies at the clamped distance, which may fall short of the target.
            Vector3 wristIk = shoulder + n * d;

            // Restoring rest rotations first stops the FromToRotation steps from building up
            // across frames.
            arm.Upper.localRotation = arm.UpperRest;
            arm.Lower.localRotation = arm.LowerRest;
            arm.Wrist.localRotation = arm.WristRest;
            arm.Upper.position = shoulder;
            var parent = arm.Upper.parent ? arm.Upper.parent.lossyScale : Vector3.one;
            var want = arm.UpperScale * scale;
            // Divides out the parent's world scale so the upper arm's world scale becomes its rest
            // scale times the factor.
            arm.Upper.localScale = new Vector3(want.x / parent.x, want.y / parent.y, want.z / parent.z);
            var before = arm.Lower.position - arm.Upper.position;
            // Each bone is turned so its child points at the solved joint; the upper arm goes
            // first because turning it moves the lower bones.
            arm.Upper.rotation = Quaternion.FromToRotation(before, elbow - shoulder) * arm.Upper.rotation;
            before = arm.Wrist.position - arm.Lower.position;
            arm.Lower.rotation = Quaternion.FromToRotation(before, wristIk - elbow) * arm.Lower.rotation;
            // Roll about the forearm axis, with the sign mirrored by side.
            if (Twist != 0f)
                arm.Lower.rotation = Quaternion.AngleAxis(Twist * arm.Side, (wristIk - elbow).normalized)
                    * arm.Lower.rotation;
        }
    }

    private void OnDestroy()
    {
        // Cleared only if no newer rig has replaced this one.
        if (Current == this) Current = null;
    }
}
