/*
 * Lets the player control a Filth puppet by driving that puppet's ZombieMelee component. LMB
 * starts a bite and RMB starts a dive. During a bite the body lunges forward, and during a dive
 * the model tilts along the flight path until it lands. The dive is split into two steps. Tick
 * stores the aim point and plays the "JumpStart" clip. JumpStart then launches V1 toward that
 * stored point and records when the dive began. Tick uses that time to end the dive on landing.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform.Forms
{
    internal sealed class FilthForm : Form
    {
        /// <summary>
        /// These reflection handles read and write ZombieMelee fields by name, so Tick and
        /// JumpStart can set the dive target and action state directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZombieMelee, bool> inAction =
            AccessTools.FieldRefAccess<ZombieMelee, bool>("inAction");
        private static readonly AccessTools.FieldRef<ZombieMelee, Vector3> diveTargetPos =
            AccessTools.FieldRefAccess<ZombieMelee, Vector3>("diveTargetPos");
        private static readonly AccessTools.FieldRef<ZombieMelee, Transform> modelTransform =
            AccessTools.FieldRefAccess<ZombieMelee, Transform>("modelTransform");

        /// <summary>
        /// Records when JumpStart ran. Tick won't end a dive until 0.25 s after this, so the launch
        /// frame, which may still count as grounded, doesn't end it at once.
        /// </summary>
        private float diveStarted;

        public override EnemyType Type => EnemyType.Filth;
        public override float SpeedScale => 1.1f;
        public override float CameraHeight => 1.2f;

        public override Ability[] Abilities => new[]
        {
            new Ability("LMB", "Bite", "A lunging bite."),
            new Ability("RMB", "Dive", "Leaps onto the target."),
        };

        public override bool Busy(Puppet p)
        {
            var melee = p.GetComponent<ZombieMelee>();
            // Returns false when the puppet has no ZombieMelee. Otherwise any one of an action, a
            // damage window or a dive counts as busy.
            return melee && (inAction(melee) || melee.damaging || melee.diving);
        }

        public override void Tick(Puppet p, FormInput input)
        {
            var melee = p.GetComponent<ZombieMelee>();
            if (!melee)
                return;

            bool busy = Busy(p);
            // A bite and a dive both need a grounded, idle body. Bite wins when both buttons are
            // pressed in the same frame.
            if (input.Fire1Down && !busy && input.Grounded)
                melee.Swing();
            else if (input.Fire2Down && !busy && input.Grounded)
            {
                diveTargetPos(melee) = input.AimPoint;
                // Marking the melee as in action makes Busy true straight away, which blocks a
                // second dive before the launch.
                inAction(melee) = true;
                p.Anim.Play("JumpStart");
            }

            Rigidbody rb = input.V1.rb;
            if (melee.damaging && !melee.diving)
            {
                // The lunge speed scales with animation speed: at Anim.speed 1 the body moves 40
                // units/s along its facing. Vertical velocity is kept so gravity still applies.
                Vector3 lunge = p.transform.forward * 40f * p.Anim.speed;
                rb.velocity = new Vector3(lunge.x, rb.velocity.y, lunge.z);
            }

            if (melee.diving)
            {
                Transform model = modelTransform(melee);
                if (model)
                {
                    // The model points along its facing, blended with the direction of travel,
                    // then pitches 90° about its own x axis.
                    model.LookAt(model.position + p.transform.forward + rb.velocity.normalized * 5f);
                    model.Rotate(Vector3.right * 90f, Space.Self);
                }
                if (Time.time - diveStarted > 0.25f && input.Grounded)
                {
                    if (model)
                        model.localRotation = Quaternion.identity;
                    melee.JumpEnd();
                }
            }
        }

        public void JumpStart(Puppet p, ZombieMelee zm)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            Vector3 from = nm.transform.position;
            Vector3 to = diveTargetPos(zm);
            // The horizontal launch is twice the flat offset to the target, capped at 25. A target
            // 8 units away gives 16, and one 20 units away gives 40, which is clamped to 25.
            Vector3 horizontal = Vector3.ClampMagnitude(new Vector3((to.x - from.x) * 2f, 0f, (to.z - from.z) * 2f), 25f);
            // This sets the velocity of V1's rigidbody, not the puppet's.
            nm.rb.velocity = Vector3.up * 25f + horizontal;
            Object.Instantiate(zm.swingSound, p.transform);
            zm.diving = true;
            zm.DamageStart();
            diveStarted = Time.time;
        }

        public override void End(Puppet p)
        {
            var melee = p.GetComponent<ZombieMelee>();
            if (melee)
                melee.DamageEnd();
        }
    }
}
