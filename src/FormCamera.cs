/*
 * Places the camera for a player controlling an enemy form. Init collects the puppet's mesh
 * renderers and the optional first-person arms, and LateUpdate works out ViewPosition each frame.
 * The camera callbacks OnPreCull and OnPostRender move this GameObject's transform to that point,
 * hiding body renderers in first person, only while the camera renders, then put everything back;
 * these callbacks mean the component must sit on the camera's GameObject. ThirdPerson is static,
 * so the view mode is shared by all instances and kept across transformations. Nothing runs until
 * Init has set the puppet.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EnemyTransform
{
    // Puts the player's camera on the transformed enemy. Third person: the camera
    // follows the form from behind and is pulled in when a wall is in the way.
    // First person: the camera sits at the form's eye and the body renderers are
    // hidden for the duration of the camera pass only.
    internal sealed class FormCamera : MonoBehaviour
    {
        public static bool ThirdPerson;
        /// <summary>
        /// Static, so the config default is read once per run rather than on each Init, and later
        /// toggles persist.
        /// </summary>
        private static bool initialised;

        private Puppet puppet;
        private float height;
        private bool showBody;
        private Transform head;
        private Vector3 headScale;
        private FirstPersonArms armsView;
        private Vector3 savedPos;
        private bool moved;
        private bool hidden;
        private bool headHidden;
        private readonly List<Renderer> bodyRenderers = new List<Renderer>();
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Smoothed third-person distance; a negative value means there is no distance yet, so the
        /// first frame snaps straight to the target.
        /// </summary>
        private float pulledIn = -1f;

        /// <summary>
        /// Written in LateUpdate and read by OnPreCull; it is public so other code, such as the
        /// arms view that is handed this component, can read it.
        /// </summary>
        public Vector3 ViewPosition { get; private set; }

        private static int Mask
        {
            get { return LayerMaskDefaults.Get(LMD.Environment); }
        }

        public void Init(Puppet p, Forms.Form form)
        {
            if (!initialised)
            {
                ThirdPerson = Plugin.ThirdPersonDefault.Value;
                initialised = true;
            }
            puppet = p;
            height = form.CameraHeight;
            showBody = form.ShowBodyInFirstPerson;
            // The enemy's weak point stands in for the head when there is one, and EyePosition
            // then follows it.
            head = p.Eid.weakPoint ? p.Eid.weakPoint.transform : null;
            if (head)
                headScale = head.localScale;

            // Inactive children are included (true), so renderers switched on later are still
            // hidden in first person. Only skinned and plain mesh renderers are collected, so
            // other renderer types stay visible.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer || r is MeshRenderer)
                    bodyRenderers.Add(r);
            }

            if (showBody && form.FpRig != null)
            {
                GunControl guns = MonoSingleton<GunControl>.Instance;
                GameObject weapon = guns ? DeviceWeapon.FirstWeapon(guns) : null;
                // The arms take the layer of the player's first weapon when one is found.
                armsView = FirstPersonArms.Attach(p, form.FpRig, weapon ? weapon.layer : 13);
                if (armsView)
                    armsView.View = this;
            }
            // Seeds ViewPosition with the camera's own position so that a render before the first
            // LateUpdate does not move the camera to the world origin.
            ViewPosition = transform.position;
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // The view flips only on the frame the configured key goes down, and not while the
            // wrist device is paused, so a held key or an open menu does not keep toggling it.
            if (keyboard != null && keyboard[Plugin.ViewKey.Value].wasPressedThisFrame && !WristDevice.Paused())
                ThirdPerson = !ThirdPerson;
        }

        private void LateUpdate()
        {
            if (!puppet)
                return;
            // The arms are shown only in first person; setting this every frame makes a toggle
            // take effect at once.
            if (armsView)
                armsView.Visible = !ThirdPerson;
            if (headHidden && head)
            {
                head.localScale = headScale;
                headHidden = false;
            }
            // Computed in LateUpdate so the view follows the puppet after this frame's movement.
            ViewPosition = ComputeViewPosition();
        }

        // The weak point when there is one, otherwise high up in the body's bounds.
        private Vector3 EyePosition()
        {
            if (head)
                return head.position;
            Vector3 origin = puppet.transform.position;
            Bounds bounds = new Bounds(origin, Vector3.zero);
            foreach (Renderer r in bodyRenderers)
            {
                if (r)
                    bounds.Encapsulate(r.bounds);
            }
            // The bounds start at the puppet origin with zero size, so the origin is always inside
            // them. For example, bounds from y 0 to y 2 give an eye at 0 + 2 × 0.85 = 1.7, on the
            // puppet's vertical axis.
            return new Vector3(origin.x, bounds.min.y + bounds.size.y * 0.85f, origin.z);
        }

        private Vector3 ComputeViewPosition()
        {
            if (!ThirdPerson)
                return EyePosition() + transform.forward * 0.15f;

            Vector3 pivot = puppet.transform.position + Vector3.up * height;
            Vector3 back = -transform.forward;
            float distance = Plugin.CameraDistance.Value;
            RaycastHit hit;
            // A sphere of radius 0.3 is cast backwards from the pivot against environment layers
            // only, ignoring triggers. A hit at 2.0 gives 1.9, and a hit at 0.4 gives the 0.5
            // floor, so the camera never collapses onto the pivot.
            if (Physics.SphereCast(pivot, 0.3f, back, out hit, distance, Mask, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0.5f, hit.distance - 0.1f);

            // Pull in at once, ease back out.
            pulledIn = pulledIn < 0f || distance < pulledIn
                ? distance
                : Mathf.Lerp(pulledIn, distance, 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime));
            // The ease factor closes about 7.7% of the gap per frame at 60 fps (1 − e^(−5 ×
            // 0.0167)) and uses unscaled time, so a changed time scale does not slow it. The right
            // offset of 0.6 puts the camera over the shoulder.
            return pivot + back * pulledIn + transform.right * 0.6f;
        }

        private void OnPreCull()
        {
            if (!puppet)
                return;
            // The real position is saved so OnPostRender can undo the move; moved stops a restore
            // from writing a position that was never saved.
            savedPos = transform.position;
            moved = true;
            transform.position = ViewPosition;
            if (!ThirdPerson)
            {
                // Body renderers are switched off only for this camera's pass, so other cameras
                // still see the body.
                foreach (Renderer r in bodyRenderers)
                {
                    // Only renderers enabled here are switched off, and only those are re-enabled
                    // afterwards.
                    if (r && r.enabled)
                    {
                        r.enabled = false;
                        hiddenRenderers.Add(r);
                        hidden = true;
                    }
                }
            }
        }

        private void OnPostRender()
        {
            if (moved)
            {
                transform.position = savedPos;
                moved = false;
            }
            if (hidden)
            {
                foreach (Renderer r in hiddenRenderers)
                {
                    if (r)
                        r.enabled = true;
                }
                // Cleared after re-enabling, so the next pass starts with an empty list.
                hiddenRenderers.Clear();
                hidden = false;
            }
        }

        private void OnDisable()
        {
            // Undoes a pending move or hide in case the component is disabled between OnPreCull
            // and OnPostRender, then removes the arms object.
            OnPostRender();
            if (armsView)
                Destroy(armsView.gameObject);
            if (headHidden && head)
                head.localScale = headScale;
            headHidden = false;
        }
    }
}
