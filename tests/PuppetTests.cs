/*
 * Checks how the puppet, the enemy body the player drives, stands in for V1. Hits on V1 hurt the
 * form until it dies, the form's own hazards spare the player, V1's own moves are blocked, real
 * enemies ignore the puppet, and auto-targeting picks the enemy closest in angle. V1's hp stays at
 * 100 throughout, because damage goes to the form while it lasts.
 */
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EnemyTransform.Tests
{
    public class PuppetTests : GameTest
    {
        private static Puppet Puppet => Object.FindObjectOfType<Puppet>();
        private static NewMovement V1 => NewMovement.Instance;

        [Fact]
        public void HitsOnV1GoToTheFormUntilItDies()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            EnemyIdentifier eid = Puppet.Eid;
            int mark = Game.Mark;
            V1.GetHurt(20, false);
            // Filth has 5 health. A 20-point melee hit on V1 becomes 2 enemy damage, a tenth,
            // which leaves 3.
            Assert.Equal(3f, eid.health, 3);
            Assert.Equal(100, V1.hp);
            Assert.Contains("Form hit: 20 player dmg -> 2 enemy dmg (melee), health 3/5", Game.LogSince(mark));

            // The next 40 points become 4, more than the 3 left, so the form is destroyed and V1
            // is thrown up at 15. The body stays with its collider and gravity on.
            V1.GetHurt(40, false);
            Assert.False(Transformation.Instance.Active);
            Assert.Equal(15f, V1.rb.velocity.y);
            Assert.Contains("Transformation ended: FORM DESTROYED", Game.LogSince(mark));
            Assert.True(eid && eid.dead);
            Assert.True(eid.GetComponent<Collider>().enabled);
            Assert.True(eid.GetComponent<Rigidbody>().useGravity);
            Assert.Equal(100, V1.hp);
        }

        [Fact]
        public void RangedHitsCountMoreThanMeleeAndV1DeathEndsTheForm()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            EnemyIdentifier eid = Puppet.Eid;
            // Ranged hits count for a quarter instead of a tenth: 40 points take 10 off Minos's
            // 150, and the 30-damage projectile takes 7.5 more.
            V1.GetHurt(40, false, 1f, true);
            Assert.Equal(140f, eid.health, 3);
            var shot = new GameObject("Shot");
            // The shot starts 3 units ahead of V1 and faces back toward it, so it hits within 0.3
            // seconds and is destroyed.
            shot.transform.SetPositionAndRotation(V1.transform.position + new Vector3(0f, 1f, 3f), Quaternion.LookRotation(Vector3.back));
            shot.AddComponent<SphereCollider>().isTrigger = true;
            shot.AddComponent<Projectile>().damage = 30;
            Game.Run("wait 0.3");
            Assert.Equal(132.5f, eid.health, 3);
            Assert.False(shot);

            int mark = Game.Mark;
            // Marking V1 dead ends the form within 0.1 seconds and destroys the puppet.
            V1.dead = true;
            Game.Run("wait 0.1");
            Assert.Contains("Transformation ended: V1 DIED", Game.LogSince(mark));
            Assert.False(Puppet);
        }

        [Fact]
        public void ThePuppetHasNoWillWhileARealEnemyActs()
        {
            Game.Start();
            Game.Become(EnemyType.Guttertank);
            EnemyIdentifier real = Object.FindObjectOfType<ZombieMelee>().GetComponent<EnemyIdentifier>();
            // A real Filth given V1 as its target moves more than 3 units along -z, while the
            // puppet's agent destination, its AI action and its tracker entry stay untouched and
            // its collider ignores the player's.
            real.target = new EnemyTarget(V1.transform);
            Vector3 from = real.transform.position;
            Game.Run("wait 1.5");
            Assert.True(real.transform.position.z < from.z - 3f);
            Assert.Equal(Vector3.zero, Puppet.GetComponent<NavMeshAgent>().destination);
            Assert.False(Traverse.Create(Puppet.GetComponent<Guttertank>()).Field("inAction").GetValue<bool>());
            Assert.DoesNotContain(Puppet.Eid, EnemyTracker.Instance.GetCurrentEnemies());
            Assert.True(Physics.GetIgnoreCollision(Puppet.GetComponent<Collider>(), V1.playerCollider));
        }

        [Fact]
        public void ThePuppetsHazardsSpareThePlayer()
        {
            Game.Start();
            Game.Become(EnemyType.MinosPrime);
            EnemyIdentifier eid = Puppet.Eid;
            // Minos's drop attack and snake swing are set off, and a rocket credited to the form
            // appears at the player, yet neither V1 nor the form takes damage and the rocket is
            // still there.
            AccessTools.Method(typeof(MinosPrime), "DropAttackActivate").Invoke(Puppet.GetComponent<MinosPrime>(), null);
            AccessTools.Method(typeof(MinosPrime), "SnakeSwingStart").Invoke(Puppet.GetComponent<MinosPrime>(), new object[] { 0 });
            var rocket = new GameObject("Rocket");
            rocket.transform.position = V1.transform.position + Vector3.up;
            rocket.AddComponent<SphereCollider>().isTrigger = true;
            rocket.AddComponent<Grenade>().originEnemy = eid;
            Game.Run("wait 0.3");
            Assert.Equal(150f, eid.health);
            Assert.Equal(100, V1.hp);
            Assert.True(rocket);
        }

        [Fact]
        public void V1sOwnMovesAreBlocked()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            HookArm hook = Object.FindObjectOfType<HookArm>();
            // The hook is put into Throwing so the test can show it is pulled back to Ready.
            hook.state = HookState.Throwing;
            Game.Run("act Jump", "act Dodge", "act Slide", "act Hook", "act Punch");
            Assert.False(V1.jumping);
            Assert.False(V1.sliding);
            Assert.Equal(0f, V1.rb.velocity.magnitude, 3);
            Assert.Equal(HookState.Ready, hook.state);
            Assert.Equal(0, FistControl.Instance.punches);
        }

        [Fact]
        public void WalkingIntoTheWallForOverASecondLogsOneStuckLine()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            int mark = Game.Mark;
            // Two seconds of walking into the wall log nothing. After two more, the player sits
            // between z 29 and 29.5, and exactly one stuck line has been logged.
            Game.Run("hold W 2");
            Assert.DoesNotContain("[stuck]", Game.LogSince(mark));
            Game.Run("hold W 2");
            Assert.InRange(V1.transform.position.z, 29f, 29.5f);
            Assert.Single(Game.LogSince(mark).Split('\n'), l => l.Contains("[stuck] not moving while transformed"));
        }

        [Fact]
        public void AutoTargetPrefersAngleOverDistance()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            // With the view turned toward -z, the far Stray 1 degree off the view is chosen over
            // the near one 2 degrees off, and the near one is chosen once the far one is gone.
            CameraController.Instance.rotationY = 180f;
            GameObject near = Level.Spawn(EnemyType.Stray, Ahead(50f, 2f));
            GameObject far = Level.Spawn(EnemyType.Stray, Ahead(80f, 1f));
            Game.Run("wait 0.2");
            Assert.Same(far.GetComponent<EnemyIdentifier>(), Puppet.TargetEnemy);
            Object.DestroyImmediate(far);
            Game.Run("wait 0.1");
            Assert.Same(near.GetComponent<EnemyIdentifier>(), Puppet.TargetEnemy);
        }

        // A point at that distance and angle off the view to -z, one unit below the eye.
        private static Vector3 Ahead(float distance, float degrees) =>
            new Vector3(0f, 0.8f, 0.15f) + Quaternion.Euler(0f, 180f + degrees, 0f) * Vector3.forward * distance;
    }
}
