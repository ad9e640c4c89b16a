/*
 * Drives a possessed Guttertank by invoking its private attack methods through reflection and
 * reading its private action flags. Tick turns one grounded, idle frame's input into a punch, a
 * rocket or a mine. Busy and PuppetLeads report whether the enemy is mid-action and whether its
 * own forward motion is carrying it. FixedTick freezes the body whenever that forward action isn't
 * running.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform.Forms;

internal sealed class GuttertankForm : Form
{
    // Set while a command runs, so a patch can tell an ordered action from
    // one the enemy chose itself.
    public static bool Commanding;
    /// <summary>
    /// The method is resolved once, when the delegate is built. Commanding is cleared in finally,
    /// so it is reset even if the invoked method throws.
    /// </summary>
    private static System.Action<Guttertank> Call(string name)
    {
        var m = AccessTools.Method(typeof(Guttertank), name);
        return g => { Commanding = true; try { m.Invoke(g, null); } finally { Commanding = false; } };
    }

    /// <summary>
    /// Ref accessors to the enemy's private fields, resolved once and shared by every instance of
    /// this form.
    /// </summary>
    private static readonly AccessTools.FieldRef<Guttertank, bool> inAction = AccessTools.FieldRefAccess<Guttertank, bool>("inAction");
    private static readonly AccessTools.FieldRef<Guttertank, bool> moveForward = AccessTools.FieldRefAccess<Guttertank, bool>("moveForward");
    private static readonly AccessTools.FieldRef<Guttertank, Rigidbody> rb = AccessTools.FieldRefAccess<Guttertank, Rigidbody>("rb");

    private static readonly System.Action<Guttertank> punch = Call("Punch");
    private static readonly System.Action<Guttertank> prepRocket = Call("PrepRocket");
    private static readonly System.Action<Guttertank> prepMine = Call("PrepMine");
    /// <summary>
    /// The method is looked up again on each call. Unlike the wrapped actions above, Commanding is
    /// not set while it runs.
    /// </summary>
    private static readonly System.Func<Guttertank, bool> checkMines =
        g => (bool)AccessTools.Method(typeof(Guttertank), "CheckMines").Invoke(g, null);

    public override EnemyType Type => EnemyType.Guttertank;
    public override bool KeepPhysics => true;
    public override float CameraHeight => 4.2f;
    public override float SpeedScale => 0.9f;
    public override bool ShowBodyInFirstPerson => true;

    public override FpRigSpec FpRig => new()
    {
        Collapse = new[] { "Hips", "Arm_L_IK", "Cannon_IK", "Elbow_L", "Elbow_R" },
        Chains = new[] { new[] { "Uppearm_L", "Forearm_L", "Hand_L" }, new[] { "Uppearm_R", "Cannon", "Cannon_end" } },
    };

    /// <summary>
    /// A new array is built on each access. Tick never reads it, so editing it changes only the
    /// listed text.
    /// </summary>
    public override Ability[] Abilities => new[]
    {
        new Ability("LMB", "Punch", "A charging blow. Misses can leave it staggered."),
        new Ability("RMB", "Rocket", "Leads the target and fires."),
        new Ability("F", "Landmine", "Plants a mine. Up to five, spaced apart."),
    };

    public override bool Busy(Puppet p)
        => p.TryGetComponent<Guttertank>(out var gt) && inAction(gt);

    // While it's striking or ramming, its motion is the enemy's, not the
    // puppet's — don't add to it.
    public override bool PuppetLeads(Puppet p)
        => p.TryGetComponent<Guttertank>(out var gt) && inAction(gt) && moveForward(gt);

    public override void Tick(Puppet p, FormInput input)
    {
        if (!p.TryGetComponent<Guttertank>(out var gt)) return;
        // Ordered input wins in the order Fire1, Fire2, Punch, so at most one action starts per
        // frame.
        if (inAction(gt) || !input.Grounded) return;
        if (input.Fire1Down) punch(gt);
        else if (input.Fire2Down) prepRocket(gt);
        else if (input.PunchDown)
        {
            // It checks its own range and silently does nothing if too close.
            if (checkMines(gt)) prepMine(gt);
            else Hud.Toast("TOO CLOSE TO A MINE");
        }
    }

    public override void FixedTick(Puppet p)
    {
        if (!p.TryGetComponent<Guttertank>(out var gt)) return;
        // Outside a forward-moving action, a moving body is stopped and made
        // kinematic.
        var body = rb(gt);
        // The isKinematic test means the velocity is zeroed once, at the switch. Nothing in this
        // class sets the body back to non-kinematic.
        if (body && (!inAction(gt) || !moveForward(gt)) && !body.isKinematic)
        {
            body.velocity = Vector3.zero;
            body.isKinematic = true;
        }
    }
}
