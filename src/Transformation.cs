/*
 * Runs the player's transformation into an enemy puppet from start to finish. TryBegin checks that
 * a transformation is allowed, spawns the Puppet at V1's feet, hides the weapons, scales walk
 * speed and attaches the form camera. Update runs each frame while a puppet is active. It ends the
 * transformation on loss or death, resolves aim and target, builds a FormInput and hands it to the
 * Form. LateUpdate keeps V1 and the puppet in step: either the puppet follows V1, or V1 is pinned
 * to a puppet that leads. End undoes everything TryBegin changed and starts the cooldown. All of
 * these share the puppet, Form and puppetLed state.
 */
using System.Diagnostics;
using EnemyTransform.Forms;
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    internal sealed class Transformation : MonoBehaviour
    {
        /// <summary>
        /// Reads CameraController's private HUD camera so a HudCamFollow can be attached to it
        /// during a transformation.
        /// </summary>
        private static readonly AccessTools.FieldRef<CameraController, Camera> hudCamera =
            AccessTools.FieldRefAccess<CameraController, Camera>("hudCamera");
        /// <summary>
        /// Layer mask used by the aim raycast in AimPoint.
        /// </summary>
        private static readonly int AimMask = LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment);

        private Puppet puppet;
        private FormCamera formCam;
        private Camera hud;
        private GameObject gunCanvas;
        /// <summary>
        /// V1's walk speed before scaling. End restores it, and StuckWatch uses it as its baseline.
        /// </summary>
        private float savedWalkSpeed;
        /// <summary>
        /// True while LateUpdate holds V1 kinematic and pinned to a leading puppet. End and
        /// LateUpdate check it so that hold is released once.
        /// </summary>
        private bool puppetLed;
        /// <summary>
        /// Vertical distance from V1's transform down to its feet. For example, a position y of 10
        /// over a collider bottom of 8.5 gives 1.5. LateUpdate adds it back when pinning V1 above
        /// the puppet.
        /// </summary>
        private float v1FeetOffset = 1.5f;
        /// <summary>
        /// Seconds of movement input without motion, counted by StuckWatch.
        /// </summary>
        private float stuckTime;
        /// <summary>
        /// Keeps StuckWatch's diagnostic warning to once per stuck spell.
        /// </summary>
        private bool stuckLogged;
        /// <summary>
        /// The first positive walk speed StuckWatch sees. It is never reset, so it outlasts single
        /// transformations.
        /// </summary>
        private float normalWalkSpeed;

        public static Transformation Instance { get; private set; }
        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed puppet reads as inactive.
        /// </summary>
        public bool Active => puppet;
        public Form Form { get; private set; }
        /// <summary>
        /// Set by End and counted down in Update only while no puppet is active.
        /// </summary>
        public float CooldownLeft { get; private set; }
        public float Health => puppet ? puppet.Eid.health : 0f;
        public float MaxHealth => puppet ? puppet.MaxHealth : 0f;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns null on success, or a short reason that WristDevice shows as a toast. No state
        /// changes until every check has passed.
        /// </summary>
        public string TryBegin(EnemyType type)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (!nm || nm.dead || !nm.activated)
                return "UNAVAILABLE";
            if (Active)
                return "ALREADY TRANSFORMED";
            if (CooldownLeft > 0f)
                return "RECHARGING";
            if (!Unlocks.Has(type))
                return "NO CARD";

            Form form = Form.For(type);
            if (form == null)
                return "UNAVAILABLE";
            GameObject prefab = Prefabs.Get(type);
            if (!prefab)
                return "UNAVAILABLE";

            if (MonoSingleton<StatsManager>.Instance)
                MonoSingleton<StatsManager>.Instance.majorUsed = true;

            CameraController cc = MonoSingleton<CameraController>.Instance;
            // The puppet spawns at V1's feet, facing the camera's yaw with pitch and roll dropped.
            puppet = Puppet.Create(prefab, Feet(nm), Quaternion.Euler(0f, cc.transform.eulerAngles.y, 0f), form.KeepPhysics);
            v1FeetOffset = nm.transform.position.y - Feet(nm).y;
            puppetLed = false;
            Form = form;

            MonoSingleton<GunControl>.Instance?.NoWeapon();
            MonoSingleton<FistControl>.Instance?.NoFist();
            // The speed is saved before scaling so End can restore it. A walk speed of 100 with a
            // SpeedScale of 1.1 becomes 110.
            savedWalkSpeed = nm.walkSpeed;
            nm.walkSpeed *= form.SpeedScale;

            hud = hudCamera(cc);
            gunCanvas = HudController.Instance ? HudController.Instance.gunCanvas : null;
            if (gunCanvas)
                gunCanvas.SetActive(false);

            // The camera components added here are removed again in End.
            formCam = cc.cam.gameObject.AddComponent<FormCamera>();
            formCam.Init(puppet, form);
            if (hud)
                hud.gameObject.AddComponent<HudCamFollow>().Source = formCam;

            // Begin runs last, so the form sees a fully set-up puppet and camera.
            form.Begin(puppet);
            Plugin.Log.LogInfo($"Transformed into {type}");
            return null;
        }

        // Projectiles and explosions hurt the form harder than melee does.
        public void TakeHit(int damage, bool explosion)
        {
            // Walks up to eight frames, skipping the two nearest, and checks whether any of them
            // belongs to Projectile.
            bool projectile = false;
            var trace = new StackTrace(2, false);
            for (int i = 0; i < trace.FrameCount && i < 8; i++)
            {
                if (trace.GetFrame(i)?.GetMethod()?.DeclaringType == typeof(Projectile))
                {
                    projectile = true;
                    break;
                }
            }

            // For example, 20 player damage becomes 5 from a projectile or explosion, but only 2
            // from melee.
            float dealt = projectile | explosion ? damage / 4f : damage / 10f;
            // The hit is placed one unit behind the camera along the puppet's facing.
            Vector3 from = MonoSingleton<CameraController>.Instance.cam.transform.position - puppet.transform.forward;
            puppet.Damage(dealt, from);
            Plugin.Log.LogInfo(string.Format("Form hit: {0} player dmg -> {1:0.##} enemy dmg ({2}), health {3:0.##}/{4:0.##}",
                damage, dealt, projectile ? "projectile" : explosion ? "explosion" : "melee", puppet.Eid.health, puppet.MaxHealth));

            // Clearing puppet before End, with keepBody true, leaves the corpse in the scene
            // instead of destroying it. Then V1 is bounced upward.
            if (puppet.Eid.dead)
            {
                puppet.ReleaseCorpse();
                puppet = null;
                End("FORM DESTROYED", true);
                MonoSingleton<NewMovement>.Instance.rb.velocity = Vector3.up * 15f;
            }
        }

        public void End(string why, bool keepBody = false)
        {
            // Makes repeated calls harmless. Without this guard, the cooldown would restart on
            // every call.
            if (!puppet && Form == null)
                return;

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // When the body is kept, the form's End hook is skipped too.
            if (puppet && !keepBody)
            {
                Form?.End(puppet);
                Destroy(puppet.gameObject);
            }
            puppet = null;
            Form = null;

            // Releases the kinematic hold from LateUpdate only if this class set it.
            if (puppetLed && nm)
                nm.rb.isKinematic = false;
            puppetLed = false;

            if (formCam)
                Destroy(formCam);
            if (hud && hud.TryGetComponent(out HudCamFollow follow))
                Destroy(follow);
            if (gunCanvas)
                gunCanvas.SetActive(true);
            gunCanvas = null;

            if (nm)
            {
                nm.walkSpeed = savedWalkSpeed;
                // Weapons come back only if V1 is alive.
                if (!nm.dead)
                {
                    MonoSingleton<GunControl>.Instance?.YesWeapon();
                    MonoSingleton<FistControl>.Instance?.YesFist();
                }
            }

            // Cooldown starts from the configured value on every real end, including when the form
            // is destroyed.
            CooldownLeft = Plugin.Cooldown.Value;
            Plugin.Log.LogInfo("Transformation ended: " + why);
        }

        private void Update()
        {
            // The cooldown only runs down while untransformed.
            if (CooldownLeft > 0f && !Active)
                CooldownLeft = Mathf.Max(0f, CooldownLeft - Time.deltaTime);

            // A Form with no puppet means the puppet was destroyed elsewhere. This branch tears
            // down the rest.
            if (Form != null && !puppet)
            {
                End("LOST FORM");
                return;
            }
            if (!Active)
                return;

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (!nm || nm.dead)
            {
                End("V1 DIED");
                return;
            }
            // This does the same corpse hand-off as TakeHit, for deaths that don't come through
            // TakeHit.
            if (puppet.Eid.dead)
            {
                puppet.ReleaseCorpse();
                puppet = null;
                End("FORM DESTROYED", true);
                return;
            }

            StuckWatch(nm);

            Transform cam = MonoSingleton<CameraController>.Instance.cam.transform;
            // Aims from the form camera's view position when there is one, so the ray starts where
            // the player sees from.
            Vector3 eye = formCam ? formCam.ViewPosition : cam.position;
            Vector3 aim = AimPoint(eye, cam.forward, out EnemyIdentifier aimed);
            puppet.SetAim(aim, Quaternion.LookRotation(eye - aim));
            // An enemy under the crosshair wins. Otherwise AutoTarget picks one near the view
            // direction.
            puppet.SetTarget(aimed ? aimed : AutoTarget(eye, cam.forward));

            // While paused every button flag is false, but aim, movement and grounding still
            // update.
            bool paused = MonoSingleton<OptionsManager>.Instance && MonoSingleton<OptionsManager>.Instance.paused;
            var actions = MonoSingleton<InputManager>.Instance.InputSource;
            var input = new FormInput
            {
                Fire1Down = !paused && actions.Fire1.WasPerformedThisFrame,
                Fire1Held = !paused && actions.Fire1.IsPressed,
                Fire2Down = !paused && actions.Fire2.WasPerformedThisFrame,
                Fire2Held = !paused && actions.Fire2.IsPressed,
                PunchDown = !paused && actions.Punch.WasPerformedThisFrame,
                DodgeDown = !paused && actions.Dodge.WasPerformedThisFrame,
                SlideDown = !paused && actions.Slide.WasPerformedThisFrame,
                JumpDown = !paused && actions.Jump.WasPerformedThisFrame,
                HookDown = !paused && actions.Hook.WasPerformedThisFrame,
                AimPoint = aim,
                Move = Vector3.ProjectOnPlane(nm.rb.velocity, Vector3.up),
                Grounded = nm.gc && nm.gc.onGround,
                V1 = nm,
            };
            // DebugBridge gets the input by reference before the animator and form read it.
            DebugBridge.Inject(ref input);

            bool leads = Form.PuppetLeads(puppet);
            // A leading puppet moves itself, so V1's velocity is withheld from its animator.
            puppet.DriveAnimator(leads ? Vector3.zero : nm.rb.velocity, Form.Grounded(puppet, input), Form.Busy(puppet), Form.OwnsFallingAnim);
            Form.Tick(puppet, input);
        }

        private void FixedUpdate()
        {
            if (Active)
                Form.FixedTick(puppet);
        }

        /// <summary>
        /// Builds a one-line dump of V1's movement, input and physics state for diagnostic logs.
        /// </summary>
        public static string V1State()
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (!nm)
                return "no V1";

            Vector2 move = MonoSingleton<InputManager>.Instance.InputSource.Move.ReadValue<Vector2>();
            GameStateManager gsm = GameStateManager.Instance;
            return string.Format("activated={0} walkSpeed={1} slowMode={2} jumping={3} sliding={4} ",
                       nm.activated, nm.walkSpeed, nm.slowMode, nm.jumping, nm.sliding)
                   + string.Format("onGround={0} kin={1} constraints={2} vel={3} ",
                       nm.gc ? nm.gc.onGround : false, nm.rb.isKinematic, nm.rb.constraints, nm.rb.velocity)
                   + string.Format("move={0} padFreeze={1} inputLocked={2} enabled={3} ",
                       move, nm.gamepadFreezeCount, gsm ? gsm.PlayerInputLocked : false, nm.enabled)
                   + string.Format("dead={0} pos={1} timeScale={2}", nm.dead, nm.transform.position, Time.timeScale);
        }

        // Movement keys held for a second without going anywhere: log the state once and unstick V1.
        private void StuckWatch(NewMovement nm)
        {
            // Captures a baseline walk speed, preferring the pre-transform value.
            if (normalWalkSpeed <= 0f && nm.walkSpeed > 0f)
                normalWalkSpeed = savedWalkSpeed > 0f ? savedWalkSpeed : nm.walkSpeed;

            Vector2 move = MonoSingleton<InputManager>.Instance.InputSource.Move.ReadValue<Vector2>();
            var kb = UnityEngine.InputSystem.Keyboard.current;
            bool wasd = kb != null && (kb.wKey.isPressed || kb.aKey.isPressed || kb.sKey.isPressed || kb.dKey.isPressed);
            // Measures the puppet's own velocity while it leads, since V1 is pinned in place then.
            Vector3 vel = Form.PuppetLeads(puppet) && puppet.Rb ? puppet.Rb.velocity : nm.rb.velocity;
            float speed = new Vector2(vel.x, vel.z).magnitude;
            bool busy = Form.Busy(puppet);

            // A stick value with squared length over 0.25 means a deflection beyond 0.5. Busy
            // actions, pauses and an unfocused window don't count as stuck.
            bool stuck = (wasd || move.sqrMagnitude > 0.25f) && speed < 0.5f && !busy && Application.isFocused
                         && (!MonoSingleton<OptionsManager>.Instance || !MonoSingleton<OptionsManager>.Instance.paused);
            stuckTime = stuck ? stuckTime + Time.deltaTime : 0f;
            // Any frame with no stuck conditions clears the log flag, so a later stuck spell logs
            // again.
            if (stuckTime < 1f)
            {
                if (!stuck)
                    stuckLogged = false;
                return;
            }

            if (!stuckLogged)
            {
                stuckLogged = true;
                MinosPrime mp = puppet.GetComponent<MinosPrime>();
                string clip = puppet.Anim && puppet.Anim.isActiveAndEnabled && puppet.Anim.GetCurrentAnimatorClipInfo(0).Length != 0
                    ? puppet.Anim.GetCurrentAnimatorClipInfo(0)[0].clip.name
                    : "none";
                Plugin.Log.LogWarning(
                    string.Format("[stuck] not moving while transformed. wasd={0} {1} | puppet pos={2} leads={3} busy={4} puppetLed={5} ",
                        wasd, V1State(), puppet.transform.position, Form.PuppetLeads(puppet), busy, puppetLed)
                    + string.Format("puppetKin={0} puppetVel={1} grounded={2} anim={3} ",
                        puppet.Rb ? puppet.Rb.isKinematic : true, puppet.Rb ? puppet.Rb.velocity : Vector3.zero,
                        Form.Grounded(puppet, default(FormInput)), clip)
                    + "mpFields=" + (mp
                        ? string.Format("inAction={0} jumping={1} gravityInAction={2}",
                            Traverse.Create(mp).Field("inAction").GetValue(),
                            Traverse.Create(mp).Field("jumping").GetValue(),
                            Traverse.Create(mp).Field("gravityInAction").GetValue())
                        : ""));
            }

            // After a second stuck, these lines reactivate V1, make its rigidbody dynamic again
            // and restore a near-zero walk speed from the baseline.
            if (!nm.activated)
                nm.activated = true;
            if (nm.rb.isKinematic)
                nm.rb.isKinematic = false;
            if (nm.walkSpeed <= 0.01f && normalWalkSpeed > 0f)
                nm.walkSpeed = normalWalkSpeed * Form.SpeedScale;
            // Restarting at 0.5 means another nudge comes after half a second, if V1 is still
            // stuck.
            stuckTime = 0.5f;
        }

        private void LateUpdate()
        {
            if (!Active)
                return;

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            Transform cam = MonoSingleton<CameraController>.Instance.cam.transform;
            // While the puppet leads, V1 is frozen and placed above the puppet's feet by the saved
            // offset.
            if (Form.PuppetLeads(puppet))
            {
                if (!puppetLed)
                {
                    puppetLed = true;
                    nm.rb.isKinematic = true;
                }
                nm.rb.velocity = Vector3.zero;
                nm.transform.position = puppet.transform.position + Vector3.up * v1FeetOffset;
                return;
            }

            // On handing control back, V1 inherits the puppet's velocity, so motion carries over
            // smoothly.
            if (puppetLed)
            {
                puppetLed = false;
                nm.rb.isKinematic = false;
                nm.rb.velocity = puppet.Rb && !puppet.Rb.isKinematic ? puppet.Rb.velocity : Vector3.zero;
            }
            // Normally the puppet follows V1's feet and the camera's yaw.
            puppet.Follow(Feet(nm), cam.eulerAngles.y);
        }

        private static Vector3 Feet(NewMovement nm)
        {
            CapsuleCollider col = nm.playerCollider;
            Vector3 pos = nm.transform.position;
            // Without a collider, the feet are assumed to be 1.5 units below the transform.
            if (!col)
                return pos - Vector3.up * 1.5f;
            return new Vector3(pos.x, col.bounds.min.y, pos.z);
        }

        private static Vector3 AimPoint(Vector3 from, Vector3 dir, out EnemyIdentifier enemy)
        {
            enemy = null;
            // RaycastAll returns hits in no set order, so the loop below searches for the nearest.
            RaycastHit[] hits = Physics.RaycastAll(from, dir, 250f, AimMask, QueryTriggerInteraction.Collide);
            float nearest = 250f;
            foreach (RaycastHit hit in hits)
            {
                // These checks skip the puppet's own colliders and any trigger that isn't a live
                // enemy's hitbox.
                if (hit.collider.GetComponentInParent<Puppet>())
                    continue;
                bool live = hit.collider.TryGetComponent(out EnemyIdentifierIdentifier eidid) && eidid.eid && !eidid.eid.dead;
                if (hit.collider.isTrigger && !live)
                    continue;
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    // An enemy is reported only if it is the nearest hit, so a wall in front
                    // clears it.
                    enemy = live ? eidid.eid : null;
                }
            }
            // With no hit, the aim point is 250 units out along the view.
            return from + dir * nearest;
        }

        private static EnemyIdentifier AutoTarget(Vector3 from, Vector3 dir)
        {
            EnemyIdentifier best = null;
            float bestScore = float.MaxValue;
            EnemyTracker tracker = MonoSingleton<EnemyTracker>.Instance;
            if (!tracker)
                return null;

            foreach (EnemyIdentifier eid in tracker.GetCurrentEnemies())
            {
                if (!eid || eid.dead || Puppet.Is(eid))
                    continue;
                Vector3 center = eid.overrideCenter ? eid.overrideCenter.position : eid.transform.position + Vector3.up;
                Vector3 to = center - from;
                float dist = to.magnitude;
                float angle = Vector3.Angle(dir, to);
                // Candidates must be within 100 units and 12° of the view, with no Environment
                // geometry in the way.
                if (dist > 100f || angle > 12f
                    || Physics.Linecast(from, center, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                    continue;
                // Angle weighs 40 times as much as distance. An enemy at 2° and 50 units scores
                // 13, so it beats one at 5° and 10 units, which scores 21.
                float score = angle * 4f + dist * 0.1f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = eid;
                }
            }
            return best;
        }
    }
}
