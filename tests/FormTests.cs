/*
 * Checks that each form's enemy moves follow the player's input: Filth bites and dives, Minos
 * Prime combos on the ground or swings down in the air, and Guttertank punches forward and lays
 * mines. Private fields of the enemy scripts are read and written through reflection to see when
 * an action starts and ends, or to force a state. V1's rigidbody is checked as well, since a
 * form's move carries the player with it.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EnemyTransform.Tests
{
    public class FormTests : GameTest
    {
        /// <summary>
        /// Reads a private field by name; if the field is renamed in the enemy script, the test
        /// fails.
        /// </summary>
        private static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();
        private static void SetField(object o, string name, object value) => Traverse.Create(o).Field(name).SetValue(value);
        private static Puppet Puppet => Object.FindObjectOfType<Puppet>();
        private static Rigidbody V1 => NewMovement.Instance.rb;

        [Fact]
        public void FilthBitesAndDives()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            var melee = Puppet.GetComponent<ZombieMelee>();
            Game.Run("act Fire1", "wait 0.35");
            Assert.True(melee.damaging);
            // A bite pushes V1 forward at about 40 along z, and the action is over within another
            // 0.6 seconds.
            Assert.Equal(40f, V1.velocity.z, 1);
            Game.Run("wait 0.6");
            Assert.False(Field<bool>(melee, "inAction"));

            Game.Run("act Fire2", "wait 0.25");
            Assert.True(melee.diving);
            // A dive carries V1 up and forward at over 15 on both axes, and it ends with V1 back
            // on the ground.
            Assert.True(V1.velocity.y > 15f && V1.velocity.z > 15f);
            Game.Run("wait 1.5");
            Assert.False(melee.diving);
            Assert.True(NewMovement.Instance.gc.onGround);
        }

        [Fact]
        public void MinosCombosOnTheGroundAndSwingsDownInTheAir()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            var mp = Puppet.GetComponent<MinosPrime>();
            Game.Run("wait 0.2", "act Fire1");
            Assert.True(Field<bool>(mp, "inAction"));
            Assert.Equal("Combo", Puppet.Anim.GetCurrentAnimatorClipInfo(0)[0].clip.name);
            Game.Run("wait 1");
            Assert.False(Field<bool>(mp, "inAction"));

            // A jump lifts the puppet above 2 units, and Fire1 in the air plays DownSwing where on
            // the ground it played Combo.
            Game.Run("act Jump", "wait 0.2");
            Assert.True(Puppet.transform.position.y > 2f);
            Game.Run("act Fire1");
            Assert.Equal("DownSwing", Puppet.Anim.GetCurrentAnimatorClipInfo(0)[0].clip.name);
        }

        [Fact]
        public void GuttertankPunchesAndRefusesAMineTooClose()
        {
            Game.Start();
            Game.Become(EnemyType.Guttertank);
            var gt = Puppet.GetComponent<Guttertank>();
            Vector3 start = Puppet.transform.position;
            Game.Run("act Fire1", "wait 0.3");
            Assert.True(Field<bool>(gt, "moveForward"));
            // The punch moves the puppet more than 2 units forward, and V1 stays with it to within
            // 0.01 along z.
            Assert.True(Puppet.transform.position.z > start.z + 2f);
            Assert.True(Mathf.Abs(NewMovement.Instance.transform.position.z - Puppet.transform.position.z) < 0.01f);
            Game.Run("wait 1");
            Assert.False(Field<bool>(gt, "inAction"));

            Game.Run("act Punch", "wait 1");
            Assert.NotNull(Object.FindObjectOfType<Landmine>());
            // A second mine right next to the first is refused with a message, and no action
            // starts.
            Game.Run("act Punch");
            Assert.Equal("TOO CLOSE TO A MINE", HudMessageReceiver.Instance.lastMessage);
            Assert.False(Field<bool>(gt, "inAction"));
        }

        [Fact]
        public void NothingStartsWhileBusyOrInTheAir()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            var melee = Puppet.GetComponent<ZombieMelee>();
            // A dive asked for during a bite is ignored. After V1 is sent upward at 10, a bite
            // asked for in the air is ignored too.
            Game.Run("act Fire1", "wait 0.1", "act Fire2", "wait 0.3");
            Assert.False(melee.diving);
            Game.Run("wait 1");
            V1.velocity = Vector3.up * 10f;
            Game.Run("wait 0.1", "act Fire1", "wait 0.4");
            Assert.False(Field<bool>(melee, "inAction"));

            Game.Start();
            Game.Become(EnemyType.Guttertank);
            var gt = Puppet.GetComponent<Guttertank>();
            // Fire1 pressed while the Fire2 action runs doesn't start the forward punch.
            Game.Run("act Fire2", "wait 0.1", "act Fire1", "wait 0.1");
            Assert.False(Field<bool>(gt, "moveForward"));
        }

        [Fact]
        public void MinosLandsAndCancelsAStuckAction()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            var mp = Puppet.GetComponent<MinosPrime>();
            var gce = Field<GroundCheckEnemy>(mp, "gce");
            Game.Run("wait 0.2");
            // The ground check is forced off, and within 0.4 seconds Minos is found on the ground
            // again.
            gce.onGround = false;
            Game.Run("wait 0.4");
            Assert.True(gce.onGround);

            // An action forced on is cleared after more than 0.3 seconds and no more than 0.6.
            SetField(mp, "inAction", true);
            Game.Run("wait 0.3");
            Assert.True(Field<bool>(mp, "inAction"));
            Game.Run("wait 0.3");
            Assert.False(Field<bool>(mp, "inAction"));
        }

        [Fact]
        public void GuttertankBodyIsFrozenOutsideAForwardAction()
        {
            Game.Start();
            Game.Become(EnemyType.Guttertank);
            Rigidbody body = Puppet.Rb;
            // The Guttertank body is kinematic except during the forward punch, and afterward it
            // comes back to rest with zero velocity.
            Assert.True(body.isKinematic);
            Game.Run("act Fire1", "wait 0.2");
            Assert.False(body.isKinematic);
            Game.Run("wait 0.4");
            Assert.True(body.isKinematic);
            Assert.Equal(Vector3.zero, body.velocity);
        }
    }
}
