/*
 * Polls a command file in the BepInEx config folder every quarter second of real time, reads it,
 * deletes it, and runs each non-empty line as a space-separated command. Each command's result is
 * appended to an output file and logged alongside the echoed line. Commands read or change live
 * game state, such as the transformation, unlocks, player position, spawned enemies, UI
 * hierarchies and animators. Input presses queued by commands go into static flags, and Inject
 * copies them into the per-frame input once each. A command that throws produces an ERROR result
 * instead of ending the batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using EnemyTransform.Forms;
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    // A command file BepInEx/config/Ultratrix.cmd, polled four times a second. Lines:
    //   transform <type> | end | nocooldown | dropchance <n> | fire1 | fire2 | hurt <n>
    //   spawn <type> [dist] | look <deg> | tp x y z | enemies | status | level <id>
    //   shot <path.png>
    internal sealed class DebugBridge : MonoBehaviour
    {
        /// <summary>
        /// The command file is consumed on every poll that reads it successfully; the output file
        /// is only ever appended to, so it grows across sessions until removed from outside.
        /// </summary>
        static readonly string CmdPath = Path.Combine(Paths.ConfigPath, "Ultratrix.cmd");
        static readonly string OutPath = Path.Combine(Paths.ConfigPath, "Ultratrix.out");

        /// <summary>
        /// Static so Run, which is static, can queue a press; Inject clears each flag when it
        /// delivers it.
        /// </summary>
        static bool fire1, fire2;
        /// <summary>
        /// Filled by the "press" command with lowercased names; as a set, pressing the same name
        /// twice before the next Inject delivers one press.
        /// </summary>
        static readonly HashSet<string> pressed = new HashSet<string>();

        // Called per frame; each injected press is consumed once.
        public static void Inject(ref FormInput input)
        {
            // Flags only ever set input fields to true, so a real press from the player is never
            // cleared here; Remove both tests and consumes, so each queued press reaches exactly
            // one frame.
            if (fire1) { input.Fire1Down = true; fire1 = false; }
            if (fire2) { input.Fire2Down = true; fire2 = false; }
            if (pressed.Remove("punch")) input.PunchDown = true;
            if (pressed.Remove("dodge")) input.DodgeDown = true;
            if (pressed.Remove("slide")) input.SlideDown = true;
            if (pressed.Remove("jump")) input.JumpDown = true;
            if (pressed.Remove("hook")) input.HookDown = true;
        }

        /// <summary>
        /// Unscaled-time deadline for the next look at the command file.
        /// </summary>
        float nextPoll;

        void Awake()
        {
            // Keeps Update running while the window is unfocused, so commands written from another
            // program still get picked up.
            Application.runInBackground = true;
        }

        void Update()
        {
            // Unscaled time keeps polling alive when timeScale is zero, e.g. while paused; a poll
            // at 10.0s sets the next for 10.25s.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.25f;
            if (!File.Exists(CmdPath)) return;
            string[] lines;
            try
            {
                // Reading then deleting makes each batch run once; if either step throws, for
                // instance while another program still holds the file, nothing runs this poll and
                // the file is retried on a later poll.
                lines = File.ReadAllLines(CmdPath);
                File.Delete(CmdPath);
            }
            catch { return; }

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                string result;
                try
                {
                    // Split on single spaces, so a[0] is the command; doubled spaces yield empty
                    // tokens, e.g. "spawn Filth  5" gives a[2] = "" and float.Parse throws.
                    result = Run(line.Split(' '));
                }
                catch (Exception e)
                {
                    result = "ERROR " + e;
                }
                // Each entry reads "> command" then the result, e.g. "> end\nok\n"; a null result
                // appends an empty line.
                File.AppendAllText(OutPath, "> " + line + "\n" + result + "\n");
                Plugin.Log.LogInfo("[debug] " + line + " -> " + result);
            }
        }

        static string Run(string[] a)
        {
            // May be null outside a level; status checks it, but commands that use it unchecked
            // throw and come back as ERROR.
            var player = NewMovement.Instance;
            switch (a[0].ToLowerInvariant())
            {
                case "status":
                    var status = Transformation.Instance;
                    return string.Format(
                        "scene={0} v1={1} active={2} form={3} hp={4:0.##}/{5:0.##} view={6} cd={7:0.0} sel={8} unlocked={9}",
                        SceneHelper.CurrentScene,
                        player ? $"{player.transform.position} hp={player.hp}" : "none",
                        status.Active,
                        status.Form?.Type,
                        status.Health,
                        status.MaxHealth,
                        FormCamera.ThirdPerson ? "3rd" : "1st",
                        status.CooldownLeft,
                        WristDevice.Instance.Selected,
                        string.Join(",", Unlocks.All));
                case "level":
                    // Rejoins every token after the command with single spaces so a scene name
                    // containing spaces survives the split.
                    var level = string.Join(" ", a, 1, a.Length - 1);
                    SceneHelper.LoadScene(level, false);
                    return "loading " + level;
                case "unlockall":
                    Unlocks.UnlockAll();
                    return "ok";
                case "resetunlocks":
                    Unlocks.Reset();
                    return "ok";
                case "lock":
                    // Parse throws on a name that is not an EnemyType, which becomes an ERROR
                    // line.
                    return Unlocks.Lock(Parse(a[1])) ? "locked" : "wasn't unlocked";
                case "unlock":
                    return Unlocks.Unlock(Parse(a[1])) ? "unlocked" : "already";
                case "select":
                    WristDevice.Instance.Select(Parse(a[1]));
                    return "ok";
                case "transform":
                    // A null from TryBegin is reported as "ok"; any other string is returned as
                    // the reason.
                    return Transformation.Instance.TryBegin(Parse(a[1])) ?? "ok";
                case "end":
                    Transformation.Instance.End("DEBUG", false);
                    return "ok";
                case "nocooldown":
                    Plugin.Cooldown.Value = 0;
                    return "ok";
                case "dropchance":
                    Plugin.DropChance.Value = float.Parse(a[1], CultureInfo.InvariantCulture);
                    return "ok";
                case "fire1":
                    fire1 = true;
                    return "ok";
                case "press":
                    pressed.Add(a[1].ToLowerInvariant());
                    return "ok";
                case "form":
                    // Full live state, for puppet debugging.
                    var transformation = Transformation.Instance;
                    if (!transformation.Active) return "not transformed";
                    // Takes whichever Puppet Unity finds first; if there is none, puppet is null
                    // and the format arguments below throw, which comes back as an ERROR line.
                    var puppet = UnityEngine.Object.FindObjectOfType<Puppet>();
                    // Unity's object-to-bool checks treat destroyed objects as false; clip info is
                    // only queried on an active, enabled animator, otherwise an empty array
                    // reports "none".
                    var puppetAnim = puppet && puppet.Anim && puppet.Anim.isActiveAndEnabled ? puppet.Anim : null;
                    var animClip = puppetAnim ? puppetAnim.GetCurrentAnimatorClipInfo(0) : Array.Empty<AnimatorClipInfo>();
                    // Indices 0 to 17 must match the argument order below; adding a field means
                    // updating both the placeholder and its position.
                    return string.Format(
                        "pos={0} leads={1} busy={2} grounded={3} " +
                        "rbKin={4} vel={5} clip={6} " +
                        "target={7} hp={8:0.##}/{9:0.##} v1={10} " +
                        "head={11} view={12} " +
                        "cam={13} third={14} v1kin={15} ignored={16} chest={17}",
                        puppet.transform.position,
                        transformation.Form.PuppetLeads(puppet),
                        transformation.Form.Busy(puppet),
                        transformation.Form.Grounded(puppet, default),
                        puppet.Rb ? puppet.Rb.isKinematic : true,
                        puppet.Rb ? puppet.Rb.velocity : Vector3.zero,
                        animClip.Length > 0 ? animClip[0].clip.name : "none",
                        puppet.TargetEnemy ? puppet.TargetEnemy.enemyType.ToString() : "aim",
                        transformation.Health, transformation.MaxHealth,
                        NewMovement.Instance.transform.position,
                        puppet.Eid.weakPoint ? puppet.Eid.weakPoint.name + "@" + puppet.Eid.weakPoint.transform.position : "none",
                        FindObjectOfType<FormCamera>() ? FindObjectOfType<FormCamera>().ViewPosition : Vector3.zero,
                        CameraController.Instance.cam.transform.position,
                        FormCamera.ThirdPerson,
                        NewMovement.Instance.rb.isKinematic,
                        puppet.GetComponent<Collider>()
                            ? Physics.GetIgnoreCollision(puppet.GetComponent<Collider>(), NewMovement.Instance.playerCollider)
                            : true,
                        puppet.Mach && puppet.Mach.chest ? puppet.Mach.chest.transform.position : Vector3.zero);
                case "fire2":
                    fire2 = true;
                    return "ok";
                case "hurt":
                    player.GetHurt(int.Parse(a[1]), false);
                    return "ok";
                case "spawn":
                {
                    // Prefabs.Get can yield nothing for a type, which is reported instead of
                    // instantiating.
                    var prefab = Prefabs.Get(Parse(a[1]));
                    if (!prefab) return "no prefab";
                    // Distance defaults to 8 units in front of the player.
                    var dist = a.Length > 2 ? float.Parse(a[2], CultureInfo.InvariantCulture) : 8;
                    // Camera forward is flattened onto the horizontal plane so looking up or down
                    // doesn't lift or sink the spawn point; e.g. pitch -30° and dist 8 still
                    // places it 8 units ahead at player height.
                    var fwd = Vector3.ProjectOnPlane(CameraController.Instance.cam.transform.forward, Vector3.up).normalized;
                    var pos = player.transform.position + fwd * dist;
                    // Casts 20 units down from 3 above the point against environment geometry, so
                    // floors up to 3 above or 17 below are found; with no hit the enemy spawns at
                    // the flat point.
                    if (Physics.Raycast(pos + Vector3.up * 3, Vector3.down, out var hit, 20, LayerMaskDefaults.Get(LMD.Environment)))
                        pos = hit.point;
                    // Faces the spawned enemy back along -fwd, toward the player.
                    var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-fwd));
                    return "spawned " + go.name + " at " + pos;
                }
                case "look":
                    // Needed to aim a screenshot at an enemy from outside the game.
                    CameraController.Instance.rotationY = float.Parse(a[1], CultureInfo.InvariantCulture);
                    return "ok";
                case "tp":
                    var inv = CultureInfo.InvariantCulture;
                    // Zeroing velocity stops momentum carried from before the teleport from moving
                    // the player off the target.
                    player.transform.position = new Vector3(
                        float.Parse(a[1], inv), float.Parse(a[2], inv), float.Parse(a[3], inv));
                    player.rb.velocity = Vector3.zero;
                    return "ok";
                case "enemies":
                    var list = new List<string>();
                    var enemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
                    for (var i = 0; i < enemies.Length; i++)
                    {
                        var e = enemies[i];
                        // An asterisk after the type marks enemies that Puppet.Is reports true
                        // for.
                        list.Add($"{e.enemyType}{(Puppet.Is(e) ? "*" : "")} hp={e.health:0.##} dead={e.dead} at {e.transform.position}");
                    }
                    return string.Join("\n", list);
                case "shot":
                    // Full screenshot, to see what the raw renderer draws.
                    ScreenCapture.CaptureScreenshot(string.Join(" ", a, 1, a.Length - 1));
                    return "ok";
                case "device":
                case "press7":
                    // The slot key (7).
                    WristDevice.Instance.PressSlotKey();
                    // GunControl may be absent, so each field falls back to none, false or 0.
                    var gc = GunControl.Instance;
                    return $"slot {DeviceWeapon.SlotIndex} sel={WristDevice.Instance.Selected} " +
                           $"held={(gc && gc.currentWeapon ? gc.currentWeapon.name : "none")} " +
                           $"activated={(gc ? gc.activated : false)} slots={(gc ? gc.slots.Count : 0)}";
                case "tpshop":
                {
                    // Straight to the shop for testing.
                    var zone = UnityEngine.Object.FindObjectOfType<ShopZone>();
                    if (!zone) return "no shop";
                    var zoneCol = zone.GetComponent<BoxCollider>();
                    // Uses the zone's box collider centre when there is one, otherwise the zone's
                    // own position.
                    var centre = zoneCol ? zoneCol.bounds.center : zone.transform.position;
                    var canvas = zone.GetComponentInChildren<Canvas>(true);
                    // Faces the shop's canvas if it has one (inactive included), else a point one
                    // unit in front of the zone.
                    var aim = canvas ? canvas.transform.position : zone.transform.position + zone.transform.forward;
                    // Drop onto the floor below the zone's centre when there is one,
                    // standing 1.5m above it.
                    var pos = centre;
                    if (Physics.Raycast(centre + Vector3.up * 2, Vector3.down, out var hit, 20, LayerMaskDefaults.Get(LMD.Environment)))
                        pos = hit.point + Vector3.up * 1.5f;
                    player.transform.position = pos;
                    player.rb.velocity = Vector3.zero;
                    var toward = aim - pos;
                    // Yaw comes from the horizontal part of the direction only; e.g. toward = (1,
                    // 2, 0) gives yaw 90°.
                    CameraController.Instance.rotationY =
                        Quaternion.LookRotation(new Vector3(toward.x, 0, toward.z)).eulerAngles.y;
                    return $"at {pos}, facing {aim}";
                }
                case "click":
                {
                    // Clicks a shop button the way a player's mouse does: pointer
                    // click, then the onClick chain.
                    var want = a[1];
                    // Zero-based index among matching active buttons, in the order
                    // FindObjectsOfType returns them; it is not a stable ordering.
                    var pick = a.Length > 2 ? int.Parse(a[2]) : 0;
                    var found = new List<GameObject>();
                    var buttons = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>();
                    for (var i = 0; i < buttons.Length; i++)
                    {
                        var b = buttons[i];
                        if (b.gameObject.name == want && b.gameObject.activeInHierarchy)
                            found.Add(b.gameObject);
                    }
                    // E.g. one match and pick 1 reports "no active button 'X' (1)".
                    if (found.Count <= pick)
                        return $"no active button '{want}' ({found.Count})";
                    var go = found[pick];
                    if (go.TryGetComponent<ShopButton>(out var sb))
                        AccessTools.Method(typeof(ShopButton), "OnPointerClick").Invoke(sb, new object[] { null });
                    go.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                    return $"clicked {want} ({found.Count} found)";
                }
                case "pose":
                {
                    // No args dumps the live values; args set them in place, with no
                    // recompile per nudge.
                    if (a.Length == 1) return Pose.Dump();
                    var pc = CultureInfo.InvariantCulture;
                    // Missing trailing numbers become 0, so "pose x 1" calls Set("x", 1, 0, 0).
                    float F(int i) => a.Length > i ? float.Parse(a[i], pc) : 0f;
                    return Pose.Set(a[1], F(2), F(3), F(4));
                }
                case "cycle":
                    WristDevice.Instance.Cycle(1);
                    // A null selection yields a null result, logged as an empty line.
                    return WristDevice.Instance.Selected?.ToString();
                case "dump":
                {
                    // Type is resolved by full name; hierarchy depth defaults to 6 levels below
                    // each match.
                    var type = AccessToolsType(a[1]);
                    if (type == null) return "no type";
                    var depth = a.Length > 2 ? int.Parse(a[2]) : 6;
                    var sb = new StringBuilder();
                    // FindObjectsOfTypeAll also returns assets and inactive objects; the
                    // valid-scene check keeps only objects placed in a loaded scene, and
                    // non-Component matches are skipped.
                    foreach (var obj in Resources.FindObjectsOfTypeAll(type))
                    {
                        if (obj is not Component comp) continue;
                        if (!comp.gameObject.scene.IsValid()) continue;
                        Dump(comp.transform, 0, depth, sb);
                    }
                    var path = Path.Combine(Paths.ConfigPath, "Ultratrix.dump.txt");
                    // Overwritten on each dump, so only the latest dump is kept.
                    File.WriteAllText(path, sb.ToString());
                    return "wrote " + path;
                }
                case "probe":
                {
                    // Everything named X, with where it is relative to the camera and
                    // what it is drawing with. For finding fallback spheres/quads.
                    var name = string.Join(" ", a, 1, a.Length - 1);
                    var cam = CameraController.Instance.cam.transform;
                    var hits = new List<string>();
                    // Name match is exact and case-sensitive; positions are expressed in the
                    // camera's local space so "in front" reads as positive z.
                    foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
                    {
                        if (t.name != name) continue;
                        if (!t.gameObject.scene.IsValid()) continue;
                        hits.Add($"{t.name} active={t.gameObject.activeInHierarchy} pos(cam)={cam.InverseTransformPoint(t.position)} lossy={t.lossyScale}");
                        foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                        {
                            // Null for non-skinned renderers, which leaves the mesh and root
                            // fields empty and bones 0.
                            var s = r as SkinnedMeshRenderer;
                            hits.Add($"  {r.GetType().Name} {r.name} en={r.enabled} vis={r.isVisible} L{r.gameObject.layer} act={r.gameObject.activeInHierarchy} " +
                                     $"center(cam)={cam.InverseTransformPoint(r.bounds.center)} size={r.bounds.size} " +
                                     $"shader={(r.sharedMaterial ? r.sharedMaterial.shader.name : "none")} " +
                                     $"mesh={(s ? (s.sharedMesh ? s.sharedMesh.name : "null") : "")} " +
                                     $"root={(s && s.rootBone ? s.rootBone.name : "")} bones={(s ? s.bones.Length : 0)}");
                        }
                    }
                    return hits.Count > 0 ? string.Join("\n", hits) : "not found";
                }
                case "anim":
                {
                    var name = string.Join(" ", a, 1, a.Length - 1);
                    var hits = new List<string>();
                    foreach (var anim in Resources.FindObjectsOfTypeAll<Animator>())
                    {
                        if (anim.name != name) continue;
                        if (!anim.gameObject.scene.IsValid()) continue;
                        // Clip and state info are only read from an enabled, active animator with
                        // a controller; otherwise "none" and a default state with t=0 are
                        // reported.
                        var clips = anim.isActiveAndEnabled && anim.runtimeAnimatorController
                            ? anim.GetCurrentAnimatorClipInfo(0) : Array.Empty<AnimatorClipInfo>();
                        var state = anim.isActiveAndEnabled
                            ? anim.GetCurrentAnimatorStateInfo(0) : default;
                        var ps = new List<string>();
                        if (anim.isActiveAndEnabled) foreach (var p in anim.parameters)
                        {
                            // Bool, float and int parameters print their values; any other type,
                            // such as triggers, prints only its name.
                            ps.Add(p.type == AnimatorControllerParameterType.Bool
                                ? $"{p.name}={anim.GetBool(p.name)}"
                                : p.type == AnimatorControllerParameterType.Float
                                    ? $"{p.name}={anim.GetFloat(p.name):0.##}"
                                    : p.type == AnimatorControllerParameterType.Int
                                        ? $"{p.name}={anim.GetInteger(p.name)}" : p.name);
                        }
                        hits.Add($"{anim.name} enabled={anim.enabled} active={anim.gameObject.activeInHierarchy} " +
                                 $"ctrl={(anim.runtimeAnimatorController ? anim.runtimeAnimatorController.name : "none")} " +
                                 $"speed={anim.speed} cull={anim.cullingMode} update={anim.updateMode} " +
                                 $"clip={(clips.Length > 0 ? clips[0].clip.name : "none")} " +
                                 $"t={state.normalizedTime:0.##} params[{string.Join(", ", ps)}]");
                    }
                    return hits.Count > 0 ? string.Join("\n", hits) : "not found";
                }
                case "armpose":
                {
                    // A live swap needs every device re-applied.
                    DeviceWeapon.ArmPoseParam = a[1];
                    foreach (var d in UnityEngine.Object.FindObjectsOfType<DeviceWeapon>())
                        d.ApplyArmPose();
                    return "ok";
                }
                case "fp":
                {
                    // Live first-person pose values. No args reads them back.
                    var fc = CultureInfo.InvariantCulture;
                    float F(int i) => float.Parse(a[i], fc);
                    // A missing or unrecognised key changes nothing and just reads back; vector
                    // keys need three numbers, and a missing one throws and returns ERROR.
                    string key = a.Length > 1 ? a[1] : "";
                    switch (key)
                    {
                        case "shoulder": FirstPersonArms.Shoulder = new Vector3(F(2), F(3), F(4)); break;
                        case "guard": FirstPersonArms.Guard = new Vector3(F(2), F(3), F(4)); break;
                        case "pole": FirstPersonArms.Pole = new Vector3(F(2), F(3), F(4)); break;
                        case "reach": FirstPersonArms.Reach = F(2); break;
                        case "twist": FirstPersonArms.Twist = F(2); break;
                    }
                    return $"shoulder={FirstPersonArms.Shoulder} guard={FirstPersonArms.Guard} " +
                           $"pole={FirstPersonArms.Pole} reach={FirstPersonArms.Reach} twist={FirstPersonArms.Twist}";
                }
                case "v1":
                    return Transformation.V1State();
                case "slot":
                    // Goes through GunControl's own weapon switch.
                    GunControl.Instance.SwitchWeapon(int.Parse(a[1]), null, false, false, false);
                    return "ok";
                case "clips":
                {
                    // Which AudioClips exist by name.
                    var q = a.Length > 1 ? a[1].ToLowerInvariant() : "";
                    var found = new List<string>();
                    foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        // The null check skips clips that Unity reports as destroyed.
                        if (c && c.name.ToLowerInvariant().Contains(q))
                            found.Add($"{c.name} ({c.length:0.00}s)");
                    }
                    found.Sort();
                    var all = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Ultratrix.clips.txt");
                    // The full sorted list goes to a file; only the count and path are returned.
                    System.IO.File.WriteAllLines(all, found);
                    return $"{found.Count} clips -> {all}";
                }
                case "prefabs":
                    return Prefabs.Describe();
                case "cards":
                {
                    var got = new List<string>();
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyCard>())
                        got.Add($"{c.Type} at {c.transform.position}");
                    return got.Count > 0 ? string.Join("\n", got) : "none";
                }
                case "pickup":
                {
                    // Drive the card's own trigger path.
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyCard>())
                    {
                        player.transform.position = c.transform.position;
                        return "moved to " + c.Type;
                    }
                    return "none";
                }
            }
            return "unknown command";
        }

        // Resolve by full name without pinning a specific assembly: the game's
        // own UI types live in Assembly-CSharp.
        static Type AccessToolsType(string name) => AccessTools.TypeByName(name);

        // Writes a component's hierarchy, for restyling UI we don't author.
        static void Dump(Transform t, int d, int max, StringBuilder sb)
        {
            // Recursive depth-first walk: one indented line per transform, two spaces per level d,
            // listing layer, local position and scale, RectTransform layout when present, and
            // component types with any text content.
            var comps = new List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                // Missing script components come back as destroyed and are skipped.
                if (!c) continue;
                var label = c.GetType().Name;
                // Newlines in text are flattened so each transform stays on one output line.
                if (c is TMPro.TMP_Text tmp) label += "\"" + tmp.text.Replace("\n", " ") + "\"";
                if (c is UnityEngine.UI.Text txt) label += "\"" + txt.text.Replace("\n", " ") + "\"";
                comps.Add(label);
            }
            var rt = t as RectTransform;
            var extra = rt ? $" pos={rt.anchoredPosition} size={rt.sizeDelta}" : "";
            sb.Append(new string(' ', d * 2))
              .Append(t.gameObject.activeSelf ? "" : "(off) ")
              .Append(t.name)
              .Append($" L{t.gameObject.layer} lp={t.localPosition} ls={t.localScale}")
              .Append(extra)
              .Append(" [").Append(string.Join(", ", comps)).Append("]\n");
            // Children are printed down to d == max inclusive; max 0 prints only the root line,
            // max 6 prints seven levels.
            if (d >= max) return;
            foreach (Transform c in t) Dump(c, d + 1, max, sb);
        }

        /// <summary>
        /// Case-insensitive; an unknown name throws ArgumentException, and a numeric string such as
        /// "3" parses to that underlying value.
        /// </summary>
        static EnemyType Parse(string s) => (EnemyType)Enum.Parse(typeof(EnemyType), s, true);
    }
}
