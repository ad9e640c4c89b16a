using UnityEngine;

namespace EnemyTransform;

// In first person, moves this camera to the form camera's view position just for its own
// render, restoring its position afterwards.
internal sealed class HudCamFollow : MonoBehaviour
{
    public FormCamera Source;
    private Vector3 saved;
    private bool moved;

    private void OnPreCull()
    {
        // In third person the camera stays where it is.
        if (!Source || FormCamera.ThirdPerson) return;
        saved = transform.position;
        transform.position = Source.ViewPosition;
        moved = true;
    }

    private void OnPostRender()
    {
        // Restoring here means code outside this camera's render sees the original position.
        if (moved) { transform.position = saved; moved = false; }
    }

    /// <summary>
    /// Also restores the position if the camera is disabled between the two callbacks.
    /// </summary>
    private void OnDisable() => OnPostRender();
}
