using UnityEngine;

namespace EnemyTransform.Forms;

/// <summary>
/// What one frame of control signalled, handed to a form so that it reads
/// a condition instead of polling input itself.
/// </summary>
internal struct FormInput
{
    public bool Fire1Down, Fire1Held;
    public bool Fire2Down, Fire2Held;

    /// <summary>Guttertank's landmine, Minos' uppercut.</summary>
    public bool PunchDown;
    /// <summary>Minos' dropkick and teleport.</summary>
    public bool DodgeDown;
    /// <summary>Minos' drop attack.</summary>
    public bool SlideDown;
    /// <summary>Minos' jump.</summary>
    public bool JumpDown;
    /// <summary>Minos' projectile.</summary>
    public bool HookDown;

    public Vector3 AimPoint;
    public Vector3 Move;
    /// <summary>
    /// This is only the input's view of the ground. A form may override it with its own check, as
    /// the Minos form does through gce.
    /// </summary>
    public bool Grounded;

    public NewMovement V1;
}
