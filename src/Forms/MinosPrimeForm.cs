/*
 * Drives a possessed Minos Prime by calling its private attacks through reflection. Its own ground
 * check chooses between a grounded and an airborne set of inputs. PuppetLeads hands motion to the
 * enemy during actions and jumps, and whenever its body is non-kinematic. FixedTick runs two
 * timers that recover from states where the enemy's flags stay set after the matching motion has
 * ended: an action flag left on over a calm clip, and a body resting on the floor that its ground
 * check hasn't registered.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform.Forms;

internal sealed class MinosPrimeForm : Form
{
    /// <summary>
    /// Seconds that inAction has stayed set while the animator shows a calm clip. It drops to zero
    /// on any other step.
    /// </summary>
    private float stuckAction;
    /// <summary>
    /// Seconds the body has sat still just above the floor while counted as not landed.
    /// </summary>
    private float stuckGround;

    /// <summary>
    /// Unlike the Guttertank version, this sets no flag around the invoke.
    /// </summary>
    private static System.Action<MinosPrime> Call(string name)
    {
        var m = AccessTools.Method(typeof(MinosPrime), name);
        return mp => m.Invoke(mp, null);
    }

    private static readonly AccessTools.FieldRef<MinosPrime, bool> inAction = AccessTools.FieldRefAccess<MinosPrime, bool>("inAction");
    private static readonly AccessTools.FieldRef<MinosPrime, bool> jumping = AccessTools.FieldRefAccess<MinosPrime, bool>("jumping");
    private static readonly AccessTools.FieldRef<MinosPrime, bool> enraged = AccessTools.FieldRefAccess<MinosPrime, bool>("enraged");
    private static readonly AccessTools.FieldRef<MinosPrime, MPAttack> previousCombo = AccessTools.FieldRefAccess<MinosPrime, MPAttack>("previousCombo");
    private static readonly AccessTools.FieldRef<MinosPrime, GroundCheckEnemy> gce = AccessTools.FieldRefAccess<MinosPrime, GroundCheckEnemy>("gce");
    private static readonly AccessTools.FieldRef<MinosPrime, Rigidbody> rb = AccessTools.FieldRefAccess<MinosPrime, Rigidbody>("rb");

    private static readonly System.Action<MinosPrime> dropkick = Call("Dropkick");
    private static readonly System.Action<MinosPrime> projectilePunch = Call("ProjectilePunch");
    private static readonly System.Action<MinosPrime> jump = Call("Jump");
    private static readonly System.Action<MinosPrime> uppercut = Call("Uppercut");
    private static readonly System.Action<MinosPrime> riderKick = Call("RiderKick");
    private static readonly System.Action<MinosPrime> dropAttack = Call("DropAttack");
    private static readonly System.Action<MinosPrime> downSwing = Call("DownSwing");

    public override EnemyType Type => EnemyType.MinosPrime;

    // Its own FixedUpdate drives it between attacks.
    public override bool KeepPhysics => true;
    // It owns its falling loop.
    public override bool OwnsFallingAnim => true;
    public override bool ShowBodyInFirstPerson => true;
    public override float CameraHeight => 4.5f;
    public override FpRigSpec FpRig => new()
    {
        Collapse = new[] { "Spine01", "Pelvis_Left", "Pelvis_Right" },
        Chains = new[]
        {
            new[] { "UpperArm_Left", "LowerArm_Left", "Wrist_Left" },
            new[] { "UpperArm_Right", "LowerArm_Right", "Wrist_Right" },
        },
    };

    public override Ability[] Abilities => new[]
    {
        new Ability("LMB", "Combo", "A relentless chain of strikes."),
        new Ability("RMB", "Boxing", "A flurry of blows, appearing on either side of the target."),
        new Ability("F", "Uppercut", "Rises with the blow. Follows up on a hit."),
        new Ability("SHIFT", "Dropkick", "Closes the distance in an instant."),
        new Ability("R", "Projectile", "A homing serpent."),
        new Ability("SPACE", "Jump", "A towering leap."),
        new Ability("LMB (air)", "Overhead", "Strikes down from above."),
        new Ability("RMB (air)", "Rider Kick", "Dives along a straight line."),
        new Ability("CTRL (air)", "Drop Attack", "Slams down and detonates."),
        new Ability("SHIFT (air)", "Teleport", "Appears at the target and strikes down."),
        new Ability("passive", "Weak", "Enrages at half health."),
    };

    public override bool Busy(Puppet p)
        => p.TryGetComponent<MinosPrime>(out var mp) && inAction(mp);

    // Its own dashes, lunges and teleports carry it.
    public override bool PuppetLeads(Puppet p)
    {
        if (!p.TryGetComponent<MinosPrime>(out var mp)) return false;
        var body = rb(mp);
        // Followed into a jump or a dash.
        return inAction(mp) || jumping(mp) || (body && !body.isKinematic);
    }

    // It has its own ground check: it falls forever until that says yes.
    public override bool Grounded(Puppet p, FormInput input)
    {
        // Without the component, this falls back to the grounded flag carried in the input.
        if (!p.TryGetComponent<MinosPrime>(out var mp)) return input.Grounded;
        var c = gce(mp);
        // A missing ground check counts as airborne, and a latched jumping flag overrides
        // onGround.
        return c && c.onGround && !jumping(mp);
    }

    public override void Tick(Puppet p, FormInput input)
    {
        // A running action blocks every input, grounded or airborne.
        if (!p.TryGetComponent<MinosPrime>(out var mp) || inAction(mp)) return;

        if (Grounded(p, input))
        {
            // Combo and Boxing both get the same value written into previousCombo first, so each
            // starts from the same recorded previous attack.
            if (input.Fire1Down) { previousCombo(mp) = MPAttack.ProjectilePunch; mp.Combo(); }
            else if (input.Fire2Down) { previousCombo(mp) = MPAttack.ProjectilePunch; mp.Boxing(); }
            else if (input.PunchDown) uppercut(mp);
            else if (input.DodgeDown) dropkick(mp);
            else if (input.HookDown) projectilePunch(mp);
            else if (input.JumpDown) jump(mp);
        }
        else
        {
            // The airborne priority is Fire1, Fire2, Slide, Hook, Dodge. The teleport moves the
            // enemy and starts the down swing in the same frame.
            if (input.Fire1Down) downSwing(mp);
            else if (input.Fire2Down) riderKick(mp);
            else if (input.SlideDown) dropAttack(mp);
            else if (input.HookDown) projectilePunch(mp);
            else if (input.DodgeDown) { mp.TeleportAnywhere(); downSwing(mp); }
        }
    }

    /// <summary>
    /// Static, so a caller needs only the puppet. Returns false when the puppet has no Minos Prime.
    /// </summary>
    public static bool IsEnraged(Puppet p)
        => p.TryGetComponent<MinosPrime>(out var mp) && enraged(mp);

    public override void FixedTick(Puppet p)
    {
        if (!p.TryGetComponent<MinosPrime>(out var mp)) return;

        var body = rb(mp);
        var gc = gce(mp);
        var dt = Time.fixedDeltaTime;

        // An attack can wind down without its own cleanup ever running,
        // which leaves the flag set and freezes every input. Cancel a held
        // attack once its clip has gone back to idle, and only then.
        var anim = p.Anim;
        // With no active animator, the clip name is empty and calm is false. Because of that,
        // IsInTransition is only reached when the animator exists.
        var clips = anim && anim.isActiveAndEnabled ? anim.GetCurrentAnimatorClipInfo(0) : System.Array.Empty<AnimatorClipInfo>();
        var clip = clips.Length != 0 && clips[0].clip ? clips[0].clip.name : "";
        var calm = clip.Contains("Idle") || clip.Contains("Walk") || clip.Contains("Fall");
        // At a 0.02 s fixed step, about 21 straight calm steps with the flag set pass 0.4 s and
        // trigger the cancel.
        stuckAction = inAction(mp) && calm && !anim.IsInTransition(0) ? stuckAction + dt : 0f;
        if (stuckAction > 0.4f)
        {
            // DamageStop runs before StopAction. The timer is then reset, so a further cancel
            // needs another full 0.4 s.
            mp.DamageStop();
            mp.StopAction();
            stuckAction = 0f;
        }

        // It latches this on, and if that out-lives the jump it holds the
        // ground check off. A kinematic body on the floor is grounded.
        if (jumping(mp) && body && body.isKinematic) jumping(mp) = false;

        // Where nothing he owns is still moving and the floor is right
        // below, it counts as landed.
        var grounded = !inAction(mp) && !jumping(mp)
            && body && !body.isKinematic && body.velocity.sqrMagnitude < 0.25f
            && Physics.Raycast(p.transform.position + Vector3.up * 0.5f, Vector3.down, 1f,
                LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
        // A sqrMagnitude under 0.25 means a speed under 0.5 units per second. The ray starts 0.5
        // above the pivot and is 1 long, so the floor must lie within 0.5 below it.
        stuckGround = grounded ? stuckGround + dt : 0f;
        // At a 0.02 s step this fires after about 16 still steps. Without a ground check the timer
        // keeps running but nothing is set.
        if (stuckGround > 0.3f && gc)
        {
            // Only forces the flag on. The timer is reset so it can fire again.
            gc.onGround = true;
            stuckGround = 0f;
        }
    }
}
