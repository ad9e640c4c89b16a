/*
 * Checks the wrist device in weapon slot seven: choosing among unlocked types with the wheel or
 * the slot key, firing to take on a form, turning back with T, the cooldown that follows, and the
 * HUD messages for each refusal. Game.Become unlocks a type, selects it, draws the device and
 * fires, and the form test checks that this hides the gun, arm and gun canvas, raises walk speed
 * and adds the form camera. Game.Start clears the selection and the cooldown, so each test starts
 * with nothing selected and nothing recharging.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyTransform.Tests
{
    public class DeviceTests : GameTest
    {
        private static GameObject Held => GunControl.Instance.currentWeapon;
        private static EnemyType? Selected => WristDevice.Instance.Selected;

        [Fact]
        public void SlotSevenHoldsTheDeviceAndTheWheelCycles()
        {
            Game.Start();
            Unlocks.Unlock(EnemyType.MinosPrime);
            Unlocks.Unlock(EnemyType.Filth);
            // The first type unlocked becomes the selection, and a later unlock doesn't replace
            // it.
            Assert.Equal(EnemyType.MinosPrime, Selected);

            Game.Run("key Digit7");
            // SlotIndex is 7, while the device sits in slots[6], the seventh list counted from
            // zero.
            Assert.Equal(7, DeviceWeapon.SlotIndex);
            Assert.Equal("Wrist Device", Held.name);
            Assert.Equal("WRIST DEVICE", Held.GetComponent<WeaponIcon>().weaponDescriptor.weaponName);
            Assert.Same(GunControl.Instance.slots[6][0], Held);

            // With the device held, the wheel moves the selection from MinosPrime to Filth, plays
            // the device's sound, and leaves the device in hand.
            Game.Run("scroll 1", "wait 0.5");
            Assert.Equal(EnemyType.Filth, Selected);
            Assert.Equal("Wrist Device", Held.name);
            Assert.Equal("CSFX-2_Mechanics_45", Held.GetComponent<AudioSource>().LastPlayed.name);
            SpawnableObject filth = Prefabs.Spawnable(EnemyType.Filth);
            // The weapon HUD shows the selected type's grid icon in white, and its first child
            // image takes the type's background colour.
            Image picture = WeaponHUD.Instance.GetComponent<Image>();
            Assert.Same(filth.gridIcon, picture.sprite);
            Assert.Equal(Color.white, picture.color);
            Assert.Equal(filth.backgroundColor.r, picture.transform.GetChild(0).GetComponent<Image>().color.r);

            // Pressing the slot key while the device is held moves the selection on, which here
            // wraps from Filth back to MinosPrime.
            Game.Run("key Digit7");
            Assert.Equal(EnemyType.MinosPrime, Selected);
        }

        [Fact]
        public void FireTransformsAndTReturnsWithCooldown()
        {
            Game.Start();
            int mark = Game.Mark;
            float walk = NewMovement.Instance.walkSpeed;
            Assert.Null(Game.Become(EnemyType.Filth));

            Puppet puppet = Object.FindObjectOfType<Puppet>();
            Assert.Equal("Possessed Zombie", puppet.name);
            Assert.True(StatsManager.Instance.majorUsed);
            Assert.False(GunControl.Instance.activated);
            Assert.False(FistControl.Instance.currentArm.activeSelf);
            // A Filth form walks at 1.1 times V1's speed, and turning back restores the exact
            // earlier value.
            Assert.Equal(walk * 1.1f, NewMovement.Instance.walkSpeed, 3);
            Assert.False(HudController.Instance.gunCanvas.activeSelf);
            Assert.NotNull(CameraController.Instance.cam.GetComponent<FormCamera>());
            Assert.Contains("Transformed into Filth", Game.LogSince(mark));

            Game.Run("key T", "wait 0.1");
            Assert.False(Transformation.Instance.Active);
            Assert.False(puppet);
            Assert.Equal(walk, NewMovement.Instance.walkSpeed);
            Assert.True(GunControl.Instance.activated);
            Assert.True(HudController.Instance.gunCanvas.activeSelf);
            // The cooldown is the 10 seconds set by Game.Start less the 0.1 seconds waited, so
            // firing again right away is refused with RECHARGING.
            Assert.InRange(Transformation.Instance.CooldownLeft, 9.5f, 10f);
            Game.Run("key Digit7", "act Fire1");
            Assert.Equal("RECHARGING", HudMessageReceiver.Instance.lastMessage);
        }

        [Fact]
        public void RefusalsChangeNothing()
        {
            Game.Start();
            Unlocks.Unlock(EnemyType.Stray);
            WristDevice.Instance.Select(EnemyType.Stray);
            Game.Run("key Digit7", "act Fire1");
            // Stray is unlocked yet refused as UNAVAILABLE, so being unlocked alone doesn't allow
            // a form.
            Assert.Equal("UNAVAILABLE", HudMessageReceiver.Instance.lastMessage);
            Assert.False(Transformation.Instance.Active);

            // TryBegin returns null on success and otherwise the refusal text: NO CARD while the
            // type is locked, UNAVAILABLE while V1 is dead, ALREADY TRANSFORMED during a form, and
            // RECHARGING after one ends. Only the one success leaves a puppet.
            Assert.Equal("NO CARD", Transformation.Instance.TryBegin(EnemyType.Guttertank));
            Unlocks.Unlock(EnemyType.Guttertank);
            NewMovement.Instance.dead = true;
            Assert.Equal("UNAVAILABLE", Transformation.Instance.TryBegin(EnemyType.Guttertank));
            NewMovement.Instance.dead = false;
            Assert.Null(Transformation.Instance.TryBegin(EnemyType.Guttertank));
            Assert.Equal("ALREADY TRANSFORMED", Transformation.Instance.TryBegin(EnemyType.Guttertank));
            Transformation.Instance.End("TEST");
            Assert.Equal("RECHARGING", Transformation.Instance.TryBegin(EnemyType.Guttertank));
            Assert.Single(Object.FindObjectsOfType<Puppet>());
        }

        [Fact]
        public void CooldownCountsOnlyWhileNotTransformed()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            // The cooldown is set through reflection, and a second spent in the form leaves it at
            // 5.
            Traverse.Create(Transformation.Instance).Property("CooldownLeft").SetValue(5f);
            Game.Run("wait 1");
            Assert.Equal(5f, Transformation.Instance.CooldownLeft);
            Game.Run("key T", "wait 1");
            // Ending the form starts a new 10-second cooldown in place of the 5, and after one
            // more second about 9 is left.
            Assert.InRange(Transformation.Instance.CooldownLeft, 8.9f, 9.1f);
        }

        [Fact]
        public void CyclingWrapsBothWaysFromNothingSelected()
        {
            Game.Start();
            WristDevice device = WristDevice.Instance;
            device.Cycle(1);
            // With nothing unlocked, cycling only shows a message.
            Assert.Equal("NO ENEMY CARDS", HudMessageReceiver.Instance.lastMessage);
            foreach (EnemyType t in new[] { EnemyType.Guttertank, EnemyType.MinosPrime, EnemyType.Filth }) Unlocks.Unlock(t);
            Traverse.Create(device).Property("Selected").SetValue(null);
            // The types were unlocked as Guttertank, MinosPrime, Filth, yet forward from nothing
            // gives Filth and backward gives MinosPrime. Cycling therefore follows its own order,
            // with Filth first and MinosPrime last, and it wraps both ways.
            device.Cycle(1);
            Assert.Equal(EnemyType.Filth, device.Selected);
            Traverse.Create(device).Property("Selected").SetValue(null);
            device.Cycle(-1);
            Assert.Equal(EnemyType.MinosPrime, device.Selected);
            device.Cycle(1);
            Assert.Equal(EnemyType.Filth, device.Selected);
            device.Cycle(-1);
            Assert.Equal(EnemyType.MinosPrime, device.Selected);
        }

        [Fact]
        public void WheelIsKeptFromTheGunSelectorWhileTheDeviceIsHeld()
        {
            Game.Start();
            // Without the device, the wheel switches weapons to the Shotgun. With the device held,
            // two scrolls take the selection from Filth to Guttertank and back to Filth, and the
            // weapon in hand doesn't change.
            Game.Run("scroll 1", "wait 0.2");
            Assert.Equal("Shotgun", Held.name);
            Unlocks.Unlock(EnemyType.Filth);
            Unlocks.Unlock(EnemyType.Guttertank);
            Game.Run("key Digit7", "scroll 1", "wait 0.2", "scroll 1", "wait 0.2");
            Assert.Equal("Wrist Device", Held.name);
            Assert.Equal(EnemyType.Filth, Selected);
        }
    }
}
