/*
 * Checks the enemy-card loop: a kill may drop a card where the enemy died, and walking into that
 * card unlocks its type, writes it to the unlocks file, removes the card, shows a HUD line and
 * adds style points. Game.Start resets the unlocks and sets the drop chance to 0.1, so each test
 * that needs a sure drop or no drop sets the chance itself after starting.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace EnemyTransform.Tests
{
    public class CardTests : GameTest
    {
        /// <summary>
        /// The unlocks file in the config folder, which the first test expects to hold one type
        /// name per line.
        /// </summary>
        private static string UnlocksFile => Path.Combine(Game.Config, "Ultratrix.unlocks.txt");
        private static int Cards => Object.FindObjectsOfType<EnemyCard>().Length;

        [Fact]
        public void KillDropsCardThatUnlocksWhenWalkedInto()
        {
            Game.Start();
            Plugin.DropChance.Value = 1f;
            int mark = Game.Mark;
            Assert.Equal("killed Filth\n", Game.Run("kill Filth"));
            EnemyCard card = Object.FindObjectOfType<EnemyCard>();
            Assert.Equal(EnemyType.Filth, card.Type);
            Assert.Equal("FILTH", card.GetComponentInChildren<TextMesh>().text);
            // The card is expected within 0.25 units of (0, 1.5, 10); the move command that
            // follows brings the player into it.
            Assert.True(Vector3.Distance(card.transform.position, new Vector3(0f, 1.5f, 10f)) < 0.25f);

            Game.Run("move 0 1 1");

            Assert.True(Unlocks.Has(EnemyType.Filth));
            Assert.Equal(new[] { "Filth" }, File.ReadAllLines(UnlocksFile));
            Assert.Equal(0, Cards);
            string log = Game.LogSince(mark);
            Assert.Contains("[HUD] <color=#FF4343>ENEMY CARD</color>: FILTH", log);
            // The style reward is 100, and the score starts at zero because each test loads the
            // level anew.
            Assert.Contains("[STYLE] +100", log);
            Assert.Equal(100, StyleHUD.Instance.score);
        }

        [Fact]
        public void NoCardForKnownTypeLyingCardOrZeroChance()
        {
            Game.Start();
            Plugin.DropChance.Value = 1f;
            Unlocks.Unlock(EnemyType.Filth);
            Game.Run("kill Filth");
            Assert.Equal(0, Cards);

            Game.Start();
            Plugin.DropChance.Value = 1f;
            // Two kills of the same type with a sure drop leave only one card, so no second card
            // is dropped while a card of that type already lies in the level.
            Game.Run("kill Filth", "kill Filth");
            Assert.Equal(1, Cards);

            Game.Start();
            Plugin.DropChance.Value = 0f;
            Game.Run("kill Filth");
            Assert.Equal(0, Cards);
        }

        [Fact]
        public void CardOfKnownTypeGivesNothing()
        {
            Game.Start();
            Unlocks.Unlock(EnemyType.Filth);
            int mark = Game.Mark;
            EnemyCard.Spawn(EnemyType.Filth, new Vector3(0f, 1f, 1f));
            Game.Run("wait 0.1");
            // A card of a type that is already unlocked is removed without a HUD line or any style
            // points.
            Assert.Equal(0, Cards);
            Assert.DoesNotContain("ENEMY CARD", Game.LogSince(mark));
            Assert.Equal(0, StyleHUD.Instance.score);
        }

        [Fact]
        public void OldUnlocksFileCarriesOver()
        {
            Game.Start();
            File.Delete(UnlocksFile);
            // The current file is deleted and names are written under the older file name. The
            // known name is loaded and "bogus" is dropped, which leaves a count of one, and the
            // current file is written again.
            File.WriteAllLines(Path.Combine(Game.Config, "EnemyTransform.unlocks.txt"), new[] { "Guttertank", "bogus" });
            Unlocks.Load();
            Assert.True(Unlocks.Has(EnemyType.Guttertank));
            Assert.Equal(1, Unlocks.Count);
            Assert.True(File.Exists(UnlocksFile));
        }
    }
}
