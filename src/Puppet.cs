using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace EnemyTransform
{
    // A disarmed copy of an enemy that the player wears.
    internal sealed class Puppet : MonoBehaviour
    {
        /// <summary>
        /// Every live puppet's identifier is kept here, so patches can tell a puppet from a real
        /// enemy; entries leave only in OnDestroy.
        /// </summary>
        private static readonly HashSet<EnemyIdentifier> all = new HashSet<EnemyIdentifier>();
        public static bool Is(EnemyIdentifier eid) => eid && all.Contains(eid);
        /// <summary>
        /// Skips the component lookup while no puppet exists, which keeps this cheap on the common
        /// path.
        /// </summary>
        public static bool Is(Component c) => c && all.Count > 0 && c.TryGetComponent(out Puppet _);

        private readonly List<Collider> disabledColliders = new List<Collider>();
        public float MaxHealth { get; private set; }

        public EnemyIdentifier Eid;
        public Enemy Mach;
        public Animator Anim;
        public Rigidbody Rb;
        public Transform Aim;
        public bool KeepsPhysics;
        public bool WalkWanted;
        private EnemyTarget aimTarget;

        public static Puppet Create(GameObject prefab, Vector3 pos, Quaternion rot, bool keepPhysics)
        {
            // Build the copy inside an inactive holder, so it is set up
            // before any of its own components wake.
            var holder = new GameObject("PuppetHolder");
            holder.SetActive(false);
            // Instantiated under the inactive holder, so the copy stays inactive and Awake waits
            // until it is reparented below.
            var copy = Object.Instantiate(prefab, pos, rot, holder.transform);
            copy.name = "Possessed " + prefab.name;
            var p = copy.AddComponent<Puppet>();
            p.KeepsPhysics = keepPhysics;
            p.Init();
            // Unparenting keeps the world pose; with the holder gone the copy wakes only now,
            // after Init has disarmed it.
            copy.transform.SetParent(null, true);
            Object.Destroy(holder);
            // Some prefab roots have no Animator of their own.
            p.Anim = p.Mach && p.Mach.anim ? p.Mach.anim : copy.GetComponentInChildren<Animator>();
            return p;
        }

        private void Init()
        {
            // Some prefabs keep the identifier on a child rather than the root.
            Eid = GetComponent<EnemyIdentifier>() ?? GetComponentInChildren<EnemyIdentifier>();
            Mach = GetComponent<Enemy>();
            Rb = GetComponent<Rigidbody>();

            all.Add(Eid);

            Aim = new GameObject("PuppetAim").transform;

            // Turn off the spawn effects the copy carries.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t != transform && t.name.StartsWith("SpawnEffect"))
                    t.gameObject.SetActive(false);

            // The copy must not chase the player, count toward kills or unlock a bestiary entry.
            Eid.ignorePlayer = true;
            Eid.dontCountAsKills = true;
            Eid.dontUnlockBestiary = true;

            // The aim target is kept, so SetTarget can return to it after an enemy target is
            // cleared.
            aimTarget = new EnemyTarget(Aim);
            Eid.target = aimTarget;
            // The agent must not move or turn the body; without physics it is switched off.
            if (TryGetComponent(out NavMeshAgent agent))
            {
                agent.updatePosition = false;
                agent.updateRotation = false;
                if (!KeepsPhysics) agent.enabled = false;
            }

            if (Rb && !KeepsPhysics)
            {
                Rb.isKinematic = true;
                Rb.useGravity = false;
            }

            // With physics kept, the root collider and the ground checks stay on.
            var rootCol = GetComponent<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>(true))
            {
                // Already disabled colliders are left out, so ReleaseCorpse only turns back on
                // what this method turned off; swing checks stay on because they are the attacks.
                if (!c.enabled || c.GetComponent<SwingCheck2>()) continue;
                if (KeepsPhysics && (c == rootCol || c.GetComponent<GroundCheckEnemy>())) continue;
                c.enabled = false;
                disabledColliders.Add(c);
            }

            // Swing checks hit as the puppet, with no enemy type.
            foreach (var swing in GetComponentsInChildren<SwingCheck2>(true))
            {
                swing.OverrideEnemyIdentifier(Eid);
                // Casting -1 gives a value outside the named enemy types, so swing hits carry no
                // enemy type.
                swingType(swing) = unchecked((EnemyType)(-1));
            }
        }

        // The body must not push or block the player.
        private void IgnoreV1()
        {
            var v1 = MonoSingleton<NewMovement>.Instance;
            if (!v1) return;
            var theirColliders = v1.GetComponentsInChildren<Collider>(true);
            // Both sides are walked including inactive children, so colliders enabled later are
            // covered as well.
            foreach (var mine in GetComponentsInChildren<Collider>(true))
                foreach (var theirs in theirColliders)
                    if (mine && theirs) Physics.IgnoreCollision(mine, theirs, true);
        }

        // Recheck once a second, for colliders that appear later.
        private float nextIgnore;
        private void FixedUpdate()
        {
            // Runs at most once per second of game time, because the collider pairs grow with both
            // hierarchies.
            if (Time.time < nextIgnore) return;
            nextIgnore = Time.time + 1f;
            IgnoreV1();
        }

        private void Start()
        {
            IgnoreV1();
            // Keep the puppet off the enemy tracker.
            MonoSingleton<EnemyTracker>.Instance?.RemoveEnemy(Eid);
            // Health at Start becomes the full-health reference, unless damage before Start took it
            // already.
            if (MaxHealth <= 0) MaxHealth = Eid.health;
        }

        public void Damage(float amount, Vector3 hitFrom)
        {
            // Damage can arrive before Start, while MaxHealth is still zero.
            if (MaxHealth <= 0) MaxHealth = Eid.health;   // in case Start has not run yet
            // AllowDamage opens the way only for the length of this call, and the finally clears
            // it even when DeliverDamage throws.
            Eid.hitter = "enemy";
            AllowDamage = true;
            try
            {
                // push the victim away, never toward the attacker
                Vector3 knock = ((transform.position - hitFrom).normalized + Vector3.up) * 5000f;
                Eid.DeliverDamage(Eid.gameObject, knock, transform.position + Vector3.up,
                                  amount, false, 0f, null, false, false);
            }
            finally { AllowDamage = false; }
        }

        public void ReleaseCorpse()
        {
            // Removing the component hands the body over as a normal ragdoll: colliders come back
            // on and physics resumes, with the gravity that Init turned off.
            foreach (var c in disabledColliders)
                if (c) c.enabled = true;
            if (Rb) Rb.isKinematic = false;
            if (Rb && !KeepsPhysics) Rb.useGravity = true;
            Destroy(this);
        }

        public void Follow(Vector3 feet, float yaw)
        {
            transform.SetPositionAndRotation(feet, Quaternion.Euler(0, yaw, 0));
        }

        public void SetAim(Vector3 point, Quaternion facing)
        {
            Aim.SetPositionAndRotation(point, facing);
        }

        private EnemyIdentifier targetEnemy;

        public EnemyIdentifier TargetEnemy => targetEnemy;

        // Attacks aim at eid.target: the chosen enemy, or else the aim point.
        public void SetTarget(EnemyIdentifier enemy)
        {
            // The target is only replaced when it changes, or when Eid.target was cleared from
            // outside.
            if (enemy == targetEnemy && Eid.target != null) return;
            targetEnemy = enemy;
            Eid.target = enemy ? new EnemyTarget(enemy) : aimTarget;
        }

        // The animator state names differ per enemy; drive the shared flags.
        public void DriveAnimator(Vector3 velocity, bool grounded, bool busy, bool ownsFalling = false)
        {
            if (!Anim || !Anim.isActiveAndEnabled) return;
            // The agent's speed is read once and cached; if there is no agent or its speed is
            // zero, 10 is used. Reference speed for RunSpeed.
            if (navSpeed < 0) navSpeed = TryGetComponent(out NavMeshAgent nav) && nav.speed > 0 ? nav.speed : 10f;
            float speed = new Vector3(velocity.x, 0, velocity.z).magnitude;
            bool run = grounded && speed > 0.5f && !busy;
            WalkWanted = run;
            SetBool("Running", run);
            // Both flags are set because controllers use one or the other name.
            SetBool("Walking", run);
            // Scale the gait to ground speed, clamped to half and double speed.
            SetFloat("RunSpeed", run ? Mathf.Clamp(speed / navSpeed, 0.5f, 2f) : 1f);
            // A caller that animates falling itself passes ownsFalling, so this method leaves
            // those parameters alone.
            if (!ownsFalling)
            {
                SetBool("Falling", !grounded);
                if (wasGrounded && !grounded && !busy) SetTrigger("StartFalling");
            }
            wasGrounded = grounded;
        }

        private float navSpeed = -1f;
        private bool wasGrounded = true;
        /// <summary>
        /// Setting a parameter the controller lacks makes Unity log a warning, so names are checked
        /// against this set first.
        /// </summary>
        private HashSet<string> animParams;   // only parameters the controller has are set

        private bool Has(string name, AnimatorControllerParameterType type)
        {
            if (animParams == null)
            {
                animParams = new HashSet<string>();
                // Names are keyed by type as well, so a Bool and a Trigger sharing a name do not
                // match each other.
                foreach (var p in Anim.parameters) animParams.Add(p.type + ":" + p.name);
            }
            return animParams.Contains(type + ":" + name);
        }

        private void SetBool(string n, bool v) { if (Has(n, AnimatorControllerParameterType.Bool)) Anim.SetBool(n, v); }
        private void SetFloat(string n, float v) { if (Has(n, AnimatorControllerParameterType.Float)) Anim.SetFloat(n, v); }
        private void SetTrigger(string n) { if (Has(n, AnimatorControllerParameterType.Trigger)) Anim.SetTrigger(n); }

        private void OnDestroy()
        {
            all.Remove(Eid);
            if (Aim) Destroy(Aim.gameObject);
        }

        public static bool AllowDamage;

        private static readonly AccessTools.FieldRef<SwingCheck2, EnemyType> swingType = AccessTools.FieldRefAccess<SwingCheck2, EnemyType>("type");
    }
}
