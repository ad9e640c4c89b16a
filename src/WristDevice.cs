/*
 * Lets the player pick an enemy card and trigger a transformation. It installs a DeviceWeapon into
 * the weapon slots once GunControl has at least six, and draws the HUD every frame. It also
 * handles the slot key and the turn-back key. Selection holds one unlocked card. It follows new
 * unlocks and, through Cycle, wraps around the name-sorted card list. Toggle ends an active
 * transformation or asks Transformation to begin one, showing the reason if it fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EnemyTransform
{
    internal sealed class WristDevice : MonoBehaviour
    {
        /// <summary>
        /// Last cycle direction: 1 for forward, -1 for back.
        /// </summary>
        public static int LastCycleDir = 1;

        private DeviceWeapon weapon;

        public static WristDevice Instance { get; private set; }
        public EnemyType? Selected { get; private set; }

        public static event Action SelectionChanged;

        private void Awake()
        {
            Instance = this;
            // A newly unlocked card is selected only when nothing is selected yet.
            Unlocks.Unlocked += t =>
            {
                if (!Selected.HasValue)
                    Select(t);
                SelectionChanged?.Invoke();
            };
            // Casting to nullable makes an empty list give null instead of the enum's default
            // value.
            Selected = Unlocks.All.Cast<EnemyType?>().FirstOrDefault();
        }

        private void Update()
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            if (gc && !weapon && gc.slots.Count >= 6 && DeviceWeapon.FirstWeapon(gc))
                weapon = DeviceWeapon.Install(gc);

            Hud.Draw();

            var kb = UnityEngine.InputSystem.Keyboard.current;
            // The HUD still draws while paused, but keys are ignored.
            if (kb == null || Paused())
                return;

            if (kb[Plugin.SlotKey.Value].wasPressedThisFrame)
                PressSlotKey();
            if (kb[Plugin.TurnBackKey.Value].wasPressedThisFrame && Transformation.Instance.Active)
                Transformation.Instance.End("MANUAL");
        }

        public void PressSlotKey()
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            if (!weapon || !gc || !gc.activated || Transformation.Instance.Active)
                return;

            // Pressing the slot key with the device already out cycles the card. Otherwise it
            // switches to the device.
            if (gc.currentWeapon == weapon.gameObject)
            {
                Cycle(1);
                return;
            }
            gc.SwitchWeapon(DeviceWeapon.SlotIndex, null, false, false, false);
        }

        public static bool Paused()
        {
            return MonoSingleton<OptionsManager>.Instance && MonoSingleton<OptionsManager>.Instance.paused;
        }

        public void Cycle(int dir)
        {
            List<EnemyType> cards = Unlocks.All.ToList();
            if (cards.Count == 0)
            {
                Hud.Toast("NO ENEMY CARDS");
                return;
            }

            LastCycleDir = dir >= 0 ? 1 : -1;
            int index = Selected.HasValue ? cards.IndexOf(Selected.Value) : -1;
            // An unknown selection starts at the first card going forward, or the last card going
            // back.
            if (index < 0)
                index = dir > 0 ? -1 : 0;
            // The double modulo keeps negative indexes in range. With three cards, index 0 and dir
            // -1 give (-1 % 3 + 3) % 3 = 2, and index 2 and dir 1 give 0.
            Select(cards[((index + dir) % cards.Count + cards.Count) % cards.Count]);
        }

        public void Toggle()
        {
            Transformation transformation = Transformation.Instance;
            if (transformation.Active)
            {
                transformation.End("MANUAL");
                return;
            }
            if (!Selected.HasValue)
            {
                Hud.Toast("NO ENEMY CARDS");
                return;
            }

            string error = transformation.TryBegin(Selected.Value);
            if (error != null)
            {
                Hud.Toast(error);
                // The device plays its deny reaction along with the toast when a transformation is
                // refused.
                weapon?.Deny();
            }
        }

        public void Select(EnemyType t)
        {
            Selected = t;
            SelectionChanged?.Invoke();
        }
    }
}
