/*
 * Builds and drives a wrist-worn device that takes a weapon slot of its own. Install creates an
 * inactive GameObject under the gun controller, builds an arm and a watch model on it, gives it a
 * WeaponIcon, and appends it as a new slot. The arm is a stripped copy of the cheats spawner-arm
 * prefab when that has Forearm and Hand bones; otherwise it is a one-time bake of the Feedbacker
 * mesh. Selection changes raised by WristDevice start a bezel spin and a redraw of a 128x128
 * render texture that serves as the watch screen, and Update turns scroll and fire input into
 * cycle and toggle requests. LateUpdate then places the watch, either on the live forearm bone
 * after a one-time fit or at the configured pose on the static arm.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTransform
{
    // The wrist device: a fixed weapon-wheel slot with a wristwatch model and a texture-rendered
    // spawnable display. Scroll cycles, fire transforms. The arm is the game's own V1 right arm
    // copied from the spawner arm prefab, playing its stock character-animator poses.
    internal sealed class DeviceWeapon : MonoBehaviour
    {
        /// <summary>
        /// The pose bools that ApplyArmPose manages. Only the entry equal to ArmPoseParam is set
        /// true, so any name added here becomes mutually exclusive with the rest.
        /// </summary>
        static readonly string[] ArmPoseParams = { "Manipulating", "Holding", "SemiHolding", "Point", "Pinched" };
        // Animator bool held on the arm while the device is out.
        public static string ArmPoseParam = "Holding";

        /// <summary>
        /// Watch model measurements in the model's own units. LateUpdate scales the model by a
        /// measured radius divided by CuffInnerRadius. The fits use CuffHalfLength to size the span
        /// of vertices sampled for the cuff, and CaseTop is the face's height above the body
        /// origin.
        /// </summary>
        const float CuffInnerRadius = 0.94f;
        const float CuffHalfLength = 0.84f;
        const float CaseTop = 1.3f;
        /// <summary>
        /// Holds 7 until Install sets it to the slot count after appending, which is the 1-based
        /// number of the new slot. For example, with 5 existing slots the device goes in at index 5
        /// and SlotIndex becomes 6.
        /// </summary>
        public static int SlotIndex { get; private set; } = 7;

        RenderTexture screenTex;
        Light screenLight;
        Transform armRoot, armMesh, body, bezel;
        AudioSource audioSource;
        /// <summary>
        /// flash is 1 after a Refresh and decays to 0 at 4 per second. bob is the elapsed time that
        /// drives the idle bob. denyTime counts down the seconds of shake.
        /// </summary>
        float flash, bob, denyTime;
        bool wasCooling;
        /// <summary>
        /// swapPending holds back the screen redraw until the spin reaches 35%, and latchPending
        /// holds back the latch sound until 80%.
        /// </summary>
        bool swapPending, latchPending;
        /// <summary>
        /// Only BuildArm overwrites this, so the static-arm path keeps the 0.05 default when no arm
        /// could be baked.
        /// </summary>
        float wristRadius = 0.05f;
        /// <summary>
        /// spinT is spin progress from 0 to 1, and 1 means idle with the bezel resting at a full
        /// turn. spinDir is +1 or -1.
        /// </summary>
        float spinT = 1f, spinDir = 1f;
        const float SpinTime = 0.4f;

        public static DeviceWeapon Install(GunControl gc)
        {
            GameObject template = FirstWeapon(gc);
            int gameplayLayer = template ? template.layer : gc.gameObject.layer;

            GameObject go = new GameObject("Wrist Device");
            // Created inactive so that OnEnable, which calls Refresh and touches armRoot, does not
            // run before Build has made the screen, light and pivot.
            go.SetActive(false);
            go.transform.SetParent(gc.transform, false);
            DeviceWeapon device = go.AddComponent<DeviceWeapon>();
            // Build runs before SetLayer so that the recursive layer pass also reaches the arm,
            // watch and light children Build creates.
            device.Build(template, gc);

            // Same layer as the gun models.
            SetLayer(go.transform, gameplayLayer);

            WeaponIcon icon = go.AddComponent<WeaponIcon>();
            // The icon's colored renderer and image arrays are set through reflection to empty
            // arrays instead of being left unset.
            Traverse.Create(icon).Field("variationColoredRenderers").SetValue(new Renderer[0]);
            Traverse.Create(icon).Field("variationColoredImages").SetValue(new Image[0]);
            icon.weaponDescriptor = ScriptableObject.CreateInstance<WeaponDescriptor>();
            icon.weaponDescriptor.weaponName = "WRIST DEVICE";
            icon.weaponDescriptor.icon = Icons.Device;
            icon.weaponDescriptor.glowIcon = Icons.Device;
            icon.weaponDescriptor.variationColor = WeaponVariant.RedVariant;

            // The device gets a slot holding only itself. UpdateWeaponList is called after the
            // append so that the new slot is included.
            gc.slots.Add(new List<GameObject> { go });
            SlotIndex = gc.slots.Count;
            gc.UpdateWeaponList(false);

            Plugin.Log.LogInfo($"Wrist device installed in slot {SlotIndex} (layer {gameplayLayer}, template {(template ? template.name : "none")})");
            return device;
        }

        // The first real weapon GameObject in the gun slots (not the device itself), used as the
        // source of the layer and the body material.
        public static GameObject FirstWeapon(GunControl gc)
        {
            // Walks the slots in order and returns the first non-null object that lacks a
            // DeviceWeapon, so the device is skipped after Install. Returns null when no such
            // object exists.
            foreach (List<GameObject> list in gc.slots)
                foreach (GameObject go in list)
                    if (go && !go.GetComponent<DeviceWeapon>()) return go;
            return null;
        }

        /// <summary>
        /// Recursive, so every descendant at any depth gets the layer.
        /// </summary>
        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t) SetLayer(child, layer);
        }

        /// <summary>
        /// armRoot is created first because the baked arm and the watch body are both parented to
        /// it. Refresh comes last because it needs screenTex, screenLight and the icon.
        /// </summary>
        void Build(GameObject template, GunControl gc)
        {
            armRoot = new GameObject("ArmPivot").transform;
            armRoot.SetParent(transform, false);
            armRoot.localPosition = Pose.ArmPos;

            // The baked Feedbacker arm is used only when the spawner arm cannot be built. If both
            // fail, the watch stands alone on the pivot.
            if (!BuildSpawnerArm()) BuildArm();

            Material bodyMat = BodyMaterial(template);
            // 128x128 with no depth buffer. Point filtering keeps the icon pixels sharp when the
            // face is magnified.
            screenTex = new RenderTexture(128, 128, 0) { filterMode = FilterMode.Point };
            // Falls back to Sprites/Default when Unlit/Texture is not found.
            Material screenMat = new Material(Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default"))
                { mainTexture = screenTex };

            body = new GameObject("Watch").transform;
            body.SetParent(armRoot, false);
            // Submeshes whose material is named "Screen" get the render-texture material, and all
            // others get the body material.
            AddModel(body, "device_body.obj", bodyMat, screenMat);

            Transform face = new GameObject("Face").transform;
            face.SetParent(body, false);
            // The screen sits under Face and the ring under Bezel, so the rotation Update applies
            // to Bezel spins the ring while the screen stays still.
            face.localPosition = new Vector3(0f, CaseTop, 0f);
            bezel = new GameObject("Bezel").transform;
            bezel.SetParent(face, false);
            Mesh combined = ObjModel.Load(ObjModel.AssetPath("device_face.obj"), out List<string> mtls);
            // The face model is split by material. The "Screen" submesh hangs on Face, and every
            // other submesh becomes a BezelRing on Bezel.
            for (int i = 0; i < mtls.Count; i++)
            {
                bool isScreen = mtls[i] == "Screen";
                AddPart(isScreen ? face : bezel, isScreen ? "Screen" : "BezelRing",
                    ObjModel.ExtractSubmesh(combined, i), isScreen ? screenMat : bodyMat);
            }

            GameObject l = new GameObject("ScreenLight");
            l.transform.SetParent(face, false);
            // Base range 0.5 and intensity 1.5. Update raises the intensity to 1.5 + 3 * flash, so
            // a full flash gives 4.5.
            l.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            screenLight = l.AddComponent<Light>();
            screenLight.type = LightType.Point;
            screenLight.range = 0.5f;
            screenLight.intensity = 1.5f;

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // A spatialBlend of 0 makes the sound fully 2D. The mixer group is copied from the gun
            // controller's AudioSource when it has one.
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.6f;
            AudioSource original = gc.GetComponent<AudioSource>();
            if (original) audioSource.outputAudioMixerGroup = original.outputAudioMixerGroup;
            // Matched by the unsubscribe in OnDestroy, and by the self-removal in
            // OnSelectionChanged if the event reaches a destroyed instance.
            WristDevice.SelectionChanged += OnSelectionChanged;

            Refresh();
        }

        /// <summary>
        /// Looks for a source material on the spawner arm first, then on the template, and takes
        /// the first renderer using the ULTRAKILL/Master shader. It copies that material, or builds
        /// a new one from that shader or Standard, then swaps in the device atlas and a grey tint.
        /// </summary>
        static Material BodyMaterial(GameObject template)
        {
            Material src = null;
            CheatsController cheats = MonoSingleton<CheatsController>.Instance;
            foreach (GameObject candidate in new[] { cheats ? cheats.spawnerArm : null, template })
            {
                // Once src is found, the template is skipped.
                if (!candidate || src) continue;
                foreach (Renderer r in candidate.GetComponentsInChildren<Renderer>(true))
                    if (r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.name == "ULTRAKILL/Master")
                    {
                        src = r.sharedMaterial;
                        break;
                    }
            }
            Material m = src ? new Material(src) : new Material(Shader.Find("ULTRAKILL/Master") ?? Shader.Find("Standard"));
            // Every texture slot copied from the source is cleared before the atlas is assigned,
            // so no maps from the source remain.
            foreach (string prop in m.GetTexturePropertyNames()) m.SetTexture(prop, null);
            m.mainTexture = ObjModel.LoadTexture(ObjModel.AssetPath("device_atlas.png"));
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            m.color = new Color(0.72f, 0.72f, 0.74f);
            return m;
        }

        /// <summary>
        /// One renderer with one material per submesh, in the order ObjModel reports the material
        /// names.
        /// </summary>
        static void AddModel(Transform parent, string file, Material bodyMat, Material screenMat)
        {
            Mesh combined = ObjModel.Load(ObjModel.AssetPath(file), out List<string> mtls);
            GameObject part = new GameObject(Path.GetFileNameWithoutExtension(file));
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = combined;
            MeshRenderer mr = part.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Material[] mats = new Material[mtls.Count];
            for (int i = 0; i < mats.Length; i++) mats[i] = mtls[i] == "Screen" ? screenMat : bodyMat;
            mr.sharedMaterials = mats;
        }

        /// <summary>
        /// Single-material counterpart of AddModel, used for the submeshes split out of the face
        /// model.
        /// </summary>
        static void AddPart(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = part.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.sharedMaterial = mat;
        }

        // The game's V1 right arm (CheatsController.spawnerArm): the character model itself with stock
        // animator poses. Strip the gameplay scripts, keep the rendering/animation, expose the bones.
        SkinnedMeshRenderer armSmr;
        Animator armAnimator;
        Transform spawnerArm, armBone, armHand;
        /// <summary>
        /// Set when the spawner arm is built. LateUpdate runs the fit once and clears this flag.
        /// </summary>
        bool needsFit;
        /// <summary>
        /// Written by FitWatchToArm in the forearm bone's local space and read every LateUpdate.
        /// fitPerpLocal is a unit vector perpendicular to the axis; scaled by fitRadiusLocal and
        /// transformed, it gives the world cuff radius including bone scale.
        /// </summary>
        Vector3 fitCenterLocal, fitAxisLocal, fitPerpLocal;
        float fitRadiusLocal;

        bool BuildSpawnerArm()
        {
            CheatsController cheats = MonoSingleton<CheatsController>.Instance;
            GameObject prefab = cheats ? cheats.spawnerArm : null;
            if (!prefab) return false;

            // Parented to the device transform rather than armRoot, so armRoot's pose does not
            // move this arm.
            GameObject arm = Instantiate(prefab, transform, false);
            arm.name = "V1 Right Arm";
            arm.SetActive(true);
            // Every MonoBehaviour is removed at once, leaving renderers, the animator and other
            // engine components. Canvases are hidden and trails disabled.
            foreach (MonoBehaviour mb in arm.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(mb);
            foreach (Canvas canvas in arm.GetComponentsInChildren<Canvas>(true)) canvas.gameObject.SetActive(false);
            foreach (TrailRenderer trail in arm.GetComponentsInChildren<TrailRenderer>(true)) trail.enabled = false;

            Animator animator = arm.GetComponent<Animator>();
            if (animator)
            {
                // Animation events are not dispatched, and the arm keeps animating when the
                // renderer is not visible.
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            armAnimator = animator;
            spawnerArm = arm.transform;

            SkinnedMeshRenderer smr = arm.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Keeps the skinned bounds following the animated pose.
            if (smr) smr.updateWhenOffscreen = true;
            Transform forearm = null, hand = null;
            // If several transforms share a name, the last one found wins.
            foreach (Transform t in arm.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Forearm") forearm = t;
                else if (t.name == "Hand") hand = t;
            }
            // On failure the copy is destroyed and spawnerArm cleared, so Update and LateUpdate
            // take the static-arm path.
            if (!smr || !forearm || !hand)
            {
                Plugin.Log.LogWarning("Spawner arm has no Forearm/Hand bones");
                Destroy(arm);
                spawnerArm = null;
                return false;
            }
            armBone = forearm;
            armHand = hand;
            armSmr = smr;
            needsFit = true;
            return true;
        }

        // Measures the wrist in the forearm bone's bind-pose space: the forearm-to-hand axis, the average
        // wrist radius over 0.6-0.95 of that length, and a cuff placed just under the hand whose radius
        // comes from the vertices inside the cuff span.
        void FitWatchToArm()
        {
            SkinnedMeshRenderer smr = armSmr;
            Mesh mesh = smr.sharedMesh;
            Transform[] bones = smr.bones;
            Matrix4x4[] binds = mesh.bindposes;
            // Bindposes are indexed like the bones array, so both bones must appear in the skin
            // and have a bindpose.
            int ib = System.Array.IndexOf(bones, armBone), ih = System.Array.IndexOf(bones, armHand);
            if (ib < 0 || ih < 0 || ib >= binds.Length || ih >= binds.Length)
            {
                Plugin.Log.LogWarning("Arm bones not in the skin; cannot fit the watch");
                return;
            }
            Matrix4x4 toArm = binds[ib];
            // The inverse hand bindpose maps the hand origin into mesh space, and toArm maps it
            // into forearm space. armB is therefore the forearm-to-hand vector at bind time.
            Vector3 armB = toArm.MultiplyPoint3x4(binds[ih].inverse.MultiplyPoint3x4(Vector3.zero));
            Vector3 dir = armB.normalized;
            float len = armB.magnitude;

            // Vertices moved into forearm bone space; the wrist slice (0.6-0.95 of the bone distance)
            // gives the axis offset and the average wrist radius.
            Vector3[] verts = mesh.vertices;
            // Vertices are converted in place, so every later pass works in forearm bone space.
            for (int k = 0; k < verts.Length; k++) verts[k] = toArm.MultiplyPoint3x4(verts[k]);
            Vector3 acc = Vector3.zero;
            int nWrist = 0;
            // The first pass averages the perpendicular offsets of slice vertices to find how far
            // the mesh's center line sits from the bone line. With len 1, the slice is t in [0.6,
            // 0.95], and points more than 0.6 off the axis are ignored.
            foreach (Vector3 v in verts)
            {
                float t = Vector3.Dot(v, dir);
                Vector3 off = v - dir * t;
                if (t < len * 0.6f || t > len * 0.95f || off.magnitude > len * 0.6f) continue;
                acc += off;
                nWrist++;
            }
            Vector3 an = nWrist > 0 ? acc / nWrist : Vector3.zero;
            float rAxis = 0;
            // The second pass sums each slice vertex's distance from the shifted axis. Dividing by
            // nWrist gives the mean wrist radius.
            foreach (Vector3 v in verts)
            {
                float t = Vector3.Dot(v, dir);
                Vector3 off = v - dir * t - an;
                if (t < len * 0.6f || t > len * 0.95f || off.magnitude > len * 0.6f) continue;
                rAxis += off.magnitude;
            }
            // If the slice is empty, the radius falls back to 0.15 of the bone length.
            float wristR = nWrist > 0 ? rAxis / nWrist : len * 0.15f;
            // The cuff's half-span scales with the wrist. For example, wristR 0.1 gives 0.84 * 0.1
            // * 1.3 / 0.94 ≈ 0.116.
            float half = CuffHalfLength * (wristR * CaseTop / CuffInnerRadius);
            // The cuff sits just under the hand, its far edge kept below 0.95 of the bone distance.
            float center = Mathf.Min(len * 0.78f, len * 0.95f - half);

            // Collects radii of vertices within ±half of the cuff center along the axis, skipping
            // far-off geometry beyond 2.5 wrist radii.
            List<float> radii = new List<float>();
            foreach (Vector3 v in verts)
            {
                float t = Vector3.Dot(v, dir);
                if (Mathf.Abs(t - center) > half) continue;
                Vector3 off = v - dir * t - an;
                if (off.magnitude > wristR * 2.5f) continue;
                radii.Add(off.magnitude);
            }
            radii.Sort();
            // Takes the 95th-percentile radius plus 6%. For example, with 200 radii it uses index
            // 190. With no radii it falls back to wristR * CaseTop, and the result is clamped to
            // [wristR, 1.8 * wristR].
            float outer = radii.Count > 0 ? radii[Mathf.Min(radii.Count - 1, (int)(radii.Count * 0.95f))] * 1.06f : wristR * CaseTop;
            outer = Mathf.Clamp(outer, wristR, wristR * 1.8f);
            fitCenterLocal = dir * center + an;
            fitAxisLocal = dir;
            // Crossing with up, or with right when the axis is within about 25° of vertical, gives
            // a perpendicular that never degenerates.
            fitPerpLocal = Vector3.Cross(dir, Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
            fitRadiusLocal = outer;
            Plugin.Log.LogInfo($"Watch fitted (forearm bone space): length {len:0.####}, avg wrist radius {wristR:0.####}, cuff radius {outer:0.####} ({radii.Count} verts in cuff span, {nWrist} in wrist slice)");
        }

        // Fallback arm when the spawner arm is missing: a static bake of the Feedbacker arm from
        // FistControl, placed so the measured wrist sits at the arm pivot.
        void BuildArm()
        {
            FistControl fc = MonoSingleton<FistControl>.Instance;
            SkinnedMeshRenderer fcSmr = null;
            Transform forearm = null, hand = null;
            if (fc)
                foreach (Transform child in fc.GetComponentsInChildren<Transform>(true))
                {
                    // Only a transform named Feedbacker that also has an Animator counts. The
                    // search stops at the first one, even if it has no skinned renderer.
                    if (child.name != "Feedbacker" || !child.GetComponent<Animator>()) continue;
                    fcSmr = child.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (!fcSmr) break;
                    foreach (Transform bone in fcSmr.bones)
                    {
                        if (!bone) continue;
                        if (bone.name == "Forearm") forearm = bone;
                        else if (bone.name == "Hand") hand = bone;
                    }
                    break;
                }
            if (!fcSmr || !forearm || !hand)
            {
                Plugin.Log.LogWarning("Feedbacker arm not found; watch shown without an arm");
                return;
            }

            Mesh baked = new Mesh { name = "V1 Right Arm" };
            // Bakes the current pose in the renderer's local space, with scale applied.
            fcSmr.BakeMesh(baked, true);
            Transform fcT = fcSmr.transform;
            Vector3 a = fcT.InverseTransformPoint(forearm.position);
            Vector3 b = fcT.InverseTransformPoint(hand.position);
            Vector3 axis = (b - a).normalized;
            float len = Vector3.Distance(a, b);

            // Wrist radius from the hand-wrist section (0.7-0.95 of the bone distance), cuff fit like
            // FitWatchToArm's.
            Vector3[] verts = baked.vertices;
            Vector3 acc = Vector3.zero;
            int nWrist = 0;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - a;
                // Here t is a fraction of the bone length, so the slice is 0.7 to 0.95 of the
                // length. In the cuff pass below, t stays in mesh units.
                float t = Vector3.Dot(d, axis) / len;
                Vector3 off = d - axis * Vector3.Dot(d, axis);
                if (t < 0.7f || t > 0.95f || off.magnitude > len * 0.6f) continue;
                acc += off;
                nWrist++;
            }
            Vector3 an = nWrist > 0 ? acc / nWrist : Vector3.zero;
            float rAxis = 0;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - a;
                float t = Vector3.Dot(d, axis) / len;
                Vector3 off = d - axis * Vector3.Dot(d, axis) - an;
                if (t < 0.7f || t > 0.95f || off.magnitude > len * 0.6f) continue;
                rAxis += off.magnitude;
            }
            float wristR = nWrist > 0 ? rAxis / nWrist : len * 0.15f;
            float half = CuffHalfLength * (wristR * CaseTop / CuffInnerRadius);
            // Cuff just under the hand, its far edge kept below 0.95 of the bone distance
            float center = Mathf.Min(len * 0.8f, len * 0.95f - half);
            List<float> radii = new List<float>();
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - a;
                // Unnormalized here because center is len * 0.8 in mesh units.
                float t = Vector3.Dot(d, axis);
                if (Mathf.Abs(t - center) > half) continue;
                Vector3 off = d - axis * t - an;
                if (off.magnitude > wristR * 2.5f) continue;
                radii.Add(off.magnitude);
            }
            radii.Sort();
            float outer = radii.Count > 0 ? radii[Mathf.Min(radii.Count - 1, (int)(radii.Count * 0.95f))] * 1.06f : wristR * CaseTop;
            outer = Mathf.Clamp(outer, wristR, wristR * 1.8f);

            Vector3 cuff = a + axis * center + an; // cuff axis point, in the baked renderer's space
            // The ratio of lossy x scales converts renderer units into device units. The
            // denominator has a floor so a zero scale cannot divide by zero.
            float scale = fcT.lossyScale.x / Mathf.Max(1e-6f, transform.lossyScale.x);
            // Measured cuff radius in device units; the device scale pref multiplies this
            wristRadius = outer * scale;
            Plugin.Log.LogInfo($"Arm baked: forearm {len*scale:0.###}, avg wrist radius {wristR*scale:0.###}, cuff fit radius {wristRadius:0.###} at {center/len:P0} ({radii.Count} verts), scale {scale:0.####}");

            // Mirrored on X; the mesh is rotated so the forearm axis points along +Z of the pivot and the
            // cuff point lands on its origin.
            Transform mirror = new GameObject("RightArmMirror").transform;
            mirror.SetParent(armRoot, false);
            mirror.localScale = new Vector3(-1f, 1f, 1f);
            // Rolled about local Z by the Roll pref.
            armMesh = new GameObject("ArmRoll").transform;
            armMesh.SetParent(mirror, false);

            // restRot turns the forearm axis onto +Z. Forward is used as the up hint when the axis
            // is nearly vertical.
            Quaternion restRot = Quaternion.Inverse(Quaternion.LookRotation(
                axis, Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up));
            GameObject viewGo = new GameObject("ArmMesh");
            viewGo.transform.SetParent(armMesh, false);
            viewGo.transform.localScale = Vector3.one * scale;
            viewGo.transform.localRotation = restRot;
            // The cuff point is rotated and scaled the same way as the mesh, then negated, so the
            // cuff lands on the ArmRoll origin.
            viewGo.transform.localPosition = -(restRot * cuff) * scale;
            viewGo.AddComponent<MeshFilter>().sharedMesh = baked;
            MeshRenderer viewMr = viewGo.AddComponent<MeshRenderer>();
            // Shares the Feedbacker renderer's materials rather than copying them.
            viewMr.sharedMaterials = fcSmr.sharedMaterials;
            viewMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void OnSelectionChanged()
        {
            // True once the Unity object is destroyed. The stale handler removes itself from the
            // static event.
            if (!this)
            {
                WristDevice.SelectionChanged -= OnSelectionChanged;
                return;
            }
            // While the device is put away, the screen is simply redrawn with no spin or sound.
            if (!isActiveAndEnabled)
            {
                Refresh();
                return;
            }

            // Starts a spin in the cycle's direction. The redraw waits for swapPending at 35% of
            // the spin, and the latch sound waits for latchPending at 80%.
            spinDir = WristDevice.LastCycleDir >= 0 ? 1f : -1f;
            spinT = 0f;
            swapPending = true;
            Sfx.PlayGame(audioSource, "QuickTwirl");
            latchPending = true;
        }

        void Refresh(bool flashLight = true)
        {
            // Does nothing until Build has created the screen texture.
            if (!screenTex) return;
            EnemyType? selected = WristDevice.Instance ? WristDevice.Instance.Selected : null;
            SpawnableObject so = selected.HasValue ? Prefabs.Spawnable(selected.Value) : null;
            // A selected type that is not playable gets a dimmed icon. A running transformation
            // cooldown dims the whole screen.
            bool notPlayable = selected.HasValue && !Forms.Form.Playable(selected.Value);
            bool cooling = Transformation.Instance && Transformation.Instance.CooldownLeft > 0f;
            DrawScreen(so, notPlayable, cooling);
            // The light takes the spawnable's background color, or red when nothing is selected.
            screenLight.color = so ? so.backgroundColor : Color.red;

            WeaponIcon icon = GetComponent<WeaponIcon>();
            if (icon && icon.weaponDescriptor)
            {
                // The HUD icon shows the spawnable's grid icon and falls back to the device icon.
                // UpdateIcon is called only while the device is active.
                icon.weaponDescriptor.icon = so && so.gridIcon ? so.gridIcon : Icons.Device;
                icon.weaponDescriptor.glowIcon = icon.weaponDescriptor.icon;
                HudIconColors.Glow = so ? so.backgroundColor : Color.red;
                if (isActiveAndEnabled) icon.UpdateIcon();
            }
            if (flashLight) flash = 1f;
        }

        // Draws the spawnable's icon and the cooldown bar into the 128x128 screen texture.
        void DrawScreen(SpawnableObject so, bool notPlayable, bool cooling)
        {
            // The active render target is saved and restored, so drawing here does not disturb
            // other rendering.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = screenTex;
            GL.PushMatrix();
            // Pixel coordinates with the origin at the top-left and y pointing down, matching the
            // 128x128 texture.
            GL.LoadPixelMatrix(0, 128, 128, 0);
            Color bg = so ? so.backgroundColor : new Color(0.05f, 0.05f, 0.05f);
            // While cooling, the background drops to 35% brightness.
            if (cooling) bg *= 0.35f;
            GL.Clear(true, true, new Color(bg.r, bg.g, bg.b, 1f));
            if (so && so.gridIcon)
            {
                Sprite sp = so.gridIcon;
                Texture2D tex = sp.texture;
                Rect r = sp.textureRect;
                // Converts the sprite's pixel rect into UVs so that sprites packed in an atlas
                // draw only their own region.
                Rect uv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                Color tint = notPlayable ? new Color(0.35f, 0.35f, 0.35f, 1) : cooling ? new Color(0.45f, 0.45f, 0.45f, 1) : Color.white;
                // A 108x108 icon with a 10-pixel margin on every side.
                Graphics.DrawTexture(new Rect(10, 10, 108, 108), tex, uv, 0, 0, 0, 0, tint * 0.5f);
            }
            if (cooling)
            {
                // The fraction of cooldown left sets the bar width. For example, 3 s left of 10
                // gives a 30-pixel bar, and the configured cooldown has a floor of 0.01 to avoid
                // dividing by zero.
                float frac = Transformation.Instance.CooldownLeft / Mathf.Max(0.01f, Plugin.Cooldown.Value);
                Graphics.DrawTexture(new Rect(14, 104, 100f * frac, 10), Texture2D.whiteTexture, new Rect(0, 0, 1, 1),
                    0, 0, 0, 0, new Color(1f, 0.15f, 0.1f, 0.5f));
            }
            GL.PopMatrix();
            RenderTexture.active = prev;
        }

        /// <summary>
        /// Starts a 0.35 s sideways shake, which Update counts down.
        /// </summary>
        public void Deny() => denyTime = 0.35f;

        // Holds the selected pose bool on the arm animator and clears the other pose bools.
        public void ApplyArmPose()
        {
            // Skipped when there is no animator or it is inactive. Only bools whose value differs
            // are written.
            if (!armAnimator || !armAnimator.isActiveAndEnabled) return;
            foreach (string p in ArmPoseParams)
                if (armAnimator.GetBool(p) != (p == ArmPoseParam)) armAnimator.SetBool(p, p == ArmPoseParam);
        }

        void OnEnable()
        {
            ApplyArmPose();
            Refresh();
            bob = 0f;
            spinT = 1f;
            // Refresh above drew the selection, so a swap left from a spin cut short is dropped.
            swapPending = false;
            // The pivot starts 0.6 below and 0.1 to the side of its pose. On the static-arm path,
            // Update's lerp then raises it into place.
            if (armRoot) armRoot.localPosition = Pose.ArmPos + new Vector3(0.1f, -0.6f, 0f);
        }

        /// <summary>
        /// Removes the static event handler so the event does not keep calling this component after
        /// it is destroyed.
        /// </summary>
        void OnDestroy() => WristDevice.SelectionChanged -= OnSelectionChanged;

        void Update()
        {
            Transformation tr = Transformation.Instance;
            // While a transformation is active, Update does nothing at all: no input, no animation
            // and no light decay.
            if (tr && tr.Active) return;
            ApplyArmPose();

            bool cooling = tr && tr.CooldownLeft > 0f;
            if (cooling || wasCooling)
            {
                // The screen is redrawn every frame while cooling and on the first frame after
                // cooling ends, but not while a spin is due to swap the icon; these redraws leave
                // the screen light's flash to fade.
                if (!swapPending) Refresh(false);
            }
            wasCooling = cooling;

            GunControl gc = MonoSingleton<GunControl>.Instance;
            // Input is read only when not paused and the gun controller is activated. Scroll takes
            // precedence, ScrRev flips its sign, and fire toggles only on frames with no scroll.
            if (!WristDevice.Paused() && gc && gc.activated)
            {
                PlayerInput input = MonoSingleton<InputManager>.Instance.InputSource;
                float scroll = UnityEngine.InputSystem.Mouse.current != null
                    ? UnityEngine.InputSystem.Mouse.current.scroll.ReadValue().y : 0f;
                if (MonoSingleton<InputManager>.Instance.ScrRev) scroll = -scroll;
                if (scroll > 0f) WristDevice.Instance.Cycle(1);
                else if (scroll < 0f) WristDevice.Instance.Cycle(-1);
                else if (input.Fire1.WasPerformedThisFrame) WristDevice.Instance.Toggle();
            }

            bob += Time.deltaTime;
            // An idle bob of 0.006 units at 1.6 rad/s.
            Vector3 target = Pose.ArmPos + new Vector3(0f, Mathf.Sin(bob * 1.6f) * 0.006f, 0f);
            if (denyTime > 0f)
            {
                denyTime -= Time.deltaTime;
                // The shake oscillates at 70 rad/s. It moves armRoot by 0.01 on the static path,
                // or the whole device transform by 0.02 on the spawner-arm path.
                target += new Vector3(Mathf.Sin(Time.time * 70f) * 0.01f, 0f, 0f);
            }
            if (spawnerArm)
                transform.localPosition = denyTime > 0f
                    ? new Vector3(Mathf.Sin(Time.time * 70f) * 0.02f, 0f, 0f) : Vector3.zero;
            else
                armRoot.localPosition = Vector3.Lerp(armRoot.localPosition, target, 1f - Mathf.Exp(-14f * Time.deltaTime));

            if (spinT < 1f)
            {
                // A spin lasts 0.4 s. The icon swap lands about 0.14 s in and the latch sound
                // about 0.32 s in.
                spinT = Mathf.Min(1f, spinT + Time.deltaTime / SpinTime);
                if (swapPending && spinT >= 0.35f)
                {
                    swapPending = false;
                    Refresh();
                }
                if (latchPending && spinT >= 0.8f)
                {
                    latchPending = false;
                    Sfx.PlayGame(audioSource, "CSFX-2_Mechanics_45");
                }
            }
            // Ease-out cubic: the bezel spins fast at first and settles at a full 360 degrees.
            float e = 1f - Mathf.Pow(1f - spinT, 3f);
            // For example, spinT 0.5 gives e = 0.875 and a bezel angle of 315°. At rest, spinT 1
            // gives 360°, which looks the same as 0°.
            bezel.localRotation = Quaternion.Euler(0f, spinDir * 360f * e, 0f);

            // A full flash fades out over 0.25 s.
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
            screenLight.intensity = 1.5f + flash * 3f;
        }

        void LateUpdate()
        {
            // The fit runs on the first LateUpdate that has a bone, when the animator has already
            // posed the arm, and the watch body is then set active.
            if (armBone && needsFit)
            {
                FitWatchToArm();
                needsFit = false;
                body.gameObject.SetActive(true);
            }
            if (armBone)
            {
                // The watch follows the forearm bone: center and axis from the fit, face turned toward
                // the camera around the axis, scaled by the cuff radius.
                Vector3 c = armBone.TransformPoint(fitCenterLocal);
                Vector3 axis = armBone.TransformDirection(fitAxisLocal).normalized;
                float radius = armBone.TransformVector(fitPerpLocal * fitRadiusLocal).magnitude;
                CameraController cc = MonoSingleton<CameraController>.Instance;
                // The direction to the camera, flattened perpendicular to the forearm, becomes the
                // watch's up. It falls back to the device's up if the camera lies on the axis.
                Vector3 toward = Vector3.ProjectOnPlane((cc ? cc.cam.transform.position : transform.position) - c, axis);
                if (toward.sqrMagnitude < 1e-8f) toward = Vector3.ProjectOnPlane(transform.up, axis);
                // Forward runs along the forearm and up toward the camera. The model is then
                // turned 180° about Y, and the configured rotation is applied.
                Quaternion rot = Quaternion.LookRotation(axis, toward.normalized) * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(Pose.DevRot);
                // For example, a world cuff radius of 0.047 with DevScale 1 gives 0.047 / 0.94 =
                // 0.05.
                float localScale = radius / CuffInnerRadius * Pose.DevScale;
                // The configured offset is scaled by the same factor, so it stays proportional to
                // the wrist.
                body.position = c + rot * Pose.DevPos * localScale;
                body.rotation = rot;
                // Dividing by the device's x lossy scale turns the wanted world size into a local
                // scale.
                body.localScale = Vector3.one * (localScale / Mathf.Max(1e-6f, transform.lossyScale.x));
                return;
            }

            // Aim the arm pivot along the configured direction, rolled so it points up away from the offset
            Vector3 aim = Pose.ArmDir.sqrMagnitude > 0f ? Pose.ArmDir.normalized : Vector3.forward;
            // Up is the direction back from the pivot offset toward the device origin, flattened
            // against the aim. World up is used when that is nearly parallel to the aim.
            Vector3 up = Vector3.ProjectOnPlane(-armRoot.localPosition.normalized, aim);
            if (up.sqrMagnitude < 1e-4f) up = Vector3.up;
            armRoot.localRotation = Quaternion.LookRotation(aim, up) * Quaternion.Euler(Pose.ArmRot);

            // armMesh exists only when BuildArm succeeded.
            if (armMesh) armMesh.localRotation = Quaternion.Euler(0f, 0f, Pose.Roll);

            body.localPosition = Pose.DevPos;
            body.localRotation = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(Pose.DevRot);
            // Uses the baked cuff radius. With the 0.05 default, this comes to about 0.053 *
            // DevScale.
            body.localScale = Vector3.one * (wristRadius / CuffInnerRadius * Pose.DevScale);
        }
    }
}
