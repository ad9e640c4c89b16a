/*
 * Tests check the camera while the player is transformed: the first-person view at the weak point,
 * the F7 switch to third person, a wall pulling that view in, cameras that render from the view
 * position without staying moved, arm IK, and the form HUD panel. Harmony's Traverse reads private
 * fields, such as the HUD camera and the panel's text elements.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyTransform.Tests
{
    public class ViewTests : GameTest
    {
        private static FormCamera View => CameraController.Instance.cam.GetComponent<FormCamera>();
        private static Transform Cam => CameraController.Instance.cam.transform;
        private static Puppet Puppet => Object.FindObjectOfType<Puppet>();

        // Where the camera stood while it rendered.
        private sealed class RenderProbe : MonoBehaviour
        {
            public Vector3 Seen;
            /// <summary>
            /// Seen is overwritten before every cull, so after a wait it holds the camera position
            /// used by the most recent render.
            /// </summary>
            private void OnPreCull() => Seen = transform.position;
        }

        [Fact]
        public void ViewKeySwitchesToThirdPersonAndHidesTheArms()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            FirstPersonArms arms = FirstPersonArms.Current;
            Assert.True(arms.Visible);
            // In first person, the view sits at the weak point, moved 0.15 units along the
            // camera's forward direction.
            Assert.Equal(Puppet.Eid.weakPoint.transform.position + Cam.forward * 0.15f, View.ViewPosition);

            Game.Run("key F7", "wait 0.1");
            Assert.True(FormCamera.ThirdPerson);
            Assert.False(arms.Visible);
            // For example, with the puppet at the origin, the camera facing +z and a distance of
            // 5, the expected point is (0.6, 4.5, -5).
            Vector3 expected = Puppet.transform.position + Vector3.up * 4.5f - Cam.forward * Plugin.CameraDistance.Value + Cam.right * 0.6f;
            // A small tolerance is used instead of exact equality because the position comes from
            // float arithmetic.
            Assert.True(Vector3.Distance(expected, View.ViewPosition) < 0.01f);
        }

        [Fact]
        public void WallPullsTheThirdPersonViewIn()
        {
            Game.Start();
            FormCamera.ThirdPerson = true;
            NewMovement.Instance.transform.position = new Vector3(0f, 0f, 28f);
            // A yaw of 180 turns the camera toward -z, so the third-person view lies behind the
            // player toward +z, starting from z 28.
            CameraController.Instance.rotationY = 180f;
            Game.Become(EnemyType.MinosPrime);
            Game.Run("wait 0.1");
            // The view is expected no more than 1.9 units behind the player, so its usual distance
            // must have been shortened.
            Assert.InRange(View.ViewPosition.z, 28.5f, 29.9f);
        }

        [Fact]
        public void CamerasMoveOnlyForTheirOwnRender()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            Camera hud = Traverse.Create(CameraController.Instance).Field("hudCamera").GetValue<Camera>();
            RenderProbe main = Cam.gameObject.AddComponent<RenderProbe>(), overlay = hud.gameObject.AddComponent<RenderProbe>();
            Vector3 before = Cam.position, hudBefore = hud.transform.position;
            Game.Run("wait 0.1");
            // Both the main camera and the HUD camera render from the view position.
            Assert.Equal(View.ViewPosition, main.Seen);
            Assert.Equal(View.ViewPosition, overlay.Seen);
            // The transforms are restored after rendering, so the cameras move only for the
            // duration of their own pass.
            Assert.Equal(before, Cam.position);
            Assert.Equal(hudBefore, hud.transform.position);
            // This form gets no first-person arms.
            Assert.Null(FirstPersonArms.Current);
            // The body is hidden for the pass only, and the alternate mesh that was off stays off.
            Assert.True(Puppet.GetComponentInChildren<SkinnedMeshRenderer>().enabled);
            Assert.False(Puppet.GetComponentInChildren<MeshRenderer>(true).enabled);
        }

        [Fact]
        public void ArmIkPutsTheWristOnItsTarget()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            Game.Run("wait 0.5");
            Transform wrist = null;
            foreach (Transform t in FirstPersonArms.Current.GetComponentsInChildren<Transform>(true))
                if (t.name == "Wrist_Right") wrist = t;
            // Guard is an offset in camera space; it is rotated by the camera and added to the
            // view position to give the wrist's target.
            Vector3 target = View.ViewPosition + Cam.rotation * FirstPersonArms.Guard;
            Assert.True(Vector3.Distance(target, wrist.position) < 0.03f);
        }

        [Fact]
        public void PanelShowsTheFormWhileTransformed()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            NewMovement.Instance.GetHurt(40, false, 1f, true);
            Game.Run("wait 0.1");
            var hud = Traverse.Create(Object.FindObjectOfType<FormHud>());
            Assert.Equal("MINOS PRIME", hud.Field("title").GetValue<TMP_Text>().text);
            // After 40 damage, the health text reads 140 and the bar expects 140/150, about 0.933,
            // checked to three decimals.
            Assert.Equal("140", hud.Field("health").GetValue<TMP_Text>().text);
            Assert.Equal(140f / 150f, hud.Field("barFill").GetValue<Image>().fillAmount, 3);
            string ground = hud.Field("ground").GetValue<TMP_Text>().text, air = hud.Field("air").GetValue<TMP_Text>().text;
            Assert.StartsWith("<color=#FF4343>LMB</color>  COMBO", ground);
            Assert.DoesNotContain("WEAK", ground + air);
            Assert.Contains("<color=#FFFFFF80>AIR</color>\n<color=#FF4343>LMB</color>  OVERHEAD", air);
            Assert.Equal("<color=#FF4343>T</color>  RETURN     <color=#FF4343>F7</color>  THIRD PERSON",
                hud.Field("footer").GetValue<TMP_Text>().text);

            Game.Run("key T");
            // Pressing T returns the player to normal form and hides the panel.
            Assert.False(hud.Field("panel").GetValue<GameObject>().activeSelf);
        }
    }
}
