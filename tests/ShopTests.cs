/*
 * Tests drive a shop terminal through text commands: they start a game, unlock enemy forms, click
 * buttons by object name, and check the text, layout and preview of the transformations page. The
 * helper properties look up the shop, its page and its labels again on every access, so each one
 * reflects the scene as it stands at that moment.
 */
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyTransform.Tests
{
    public class ShopTests : GameTest
    {
        private static ShopZone Shop => Object.FindObjectOfType<ShopZone>();
        /// <summary>
        /// Single() throws unless the shop holds exactly one TerminalPage, inactive ones included,
        /// so every use of Page also checks that the page is unique.
        /// </summary>
        private static Transform Page => Shop.GetComponentsInChildren<TerminalPage>(true).Single().transform;
        /// <summary>
        /// Labels are matched by object name, not by content, and First() throws when no label has
        /// that name.
        /// </summary>
        private static string Text(string name) =>
            Page.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name).text;

        [Fact]
        public void TransformationsPageListsAndDescribesUnlockedForms()
        {
            Game.Start();
            Unlocks.Unlock(EnemyType.Filth);
            Assert.Equal(6f, Shop.GetComponentInChildren<VerticalLayoutGroup>().spacing);
            // The enemies button must come first in the vertical layout, with the transformations
            // button directly after it.
            Assert.Equal("EnemiesButton", Shop.GetComponentInChildren<VerticalLayoutGroup>().transform.GetChild(0).name);
            Assert.Equal("TransformationsButton", Shop.GetComponentInChildren<VerticalLayoutGroup>().transform.GetChild(1).name);

            Assert.Contains("\nclicked TransformationsButton", Driver.Command("click TransformationsButton"));
            Assert.True(Page.gameObject.activeInHierarchy);
            Assert.Equal("Transformations", Text("PageTitle"));
            // The "(1 found)" part confirms that exactly one enemy button clone exists, one for
            // each unlocked form.
            Assert.Contains("\nclicked EnemyButton(Clone) (1 found)", Driver.Command("click EnemyButton(Clone)"));

            // Selecting a form sets both the page title and the entry title to the form's name.
            Assert.Equal("Filth", Text("PageTitle"));
            Assert.Equal("Filth", Text("EntryTitle"));
            Assert.Equal("<color=#FF4343>TYPE:</color> Lesser demon\n<color=#FF4343>HEALTH:</color> 5\n\n"
                         + "<color=#FF4343>ABILITIES:</color>\n[LMB] BITE - A lunging bite.\n[RMB] DIVE - Leaps onto the target.\n"
                         + "\n<color=#FF4343>DATA:</color>\nThe filth, health 5.", Text("Content"));
            Spin spin = Page.Find("PreviewWrapper").GetComponentInChildren<Spin>();
            Assert.Equal(Level.PreviewLayer, spin.gameObject.layer);
            Assert.Equal(10f, spin.speed);
        }

        [Fact]
        public void OnePagePerShopEmptyStateAndUnknownForm()
        {
            Game.Start();
            // A second Install on the same shop must not add another page or a duplicate
            // transformations button.
            TerminalPage.Install(Shop);
            Assert.Single(Shop.GetComponentsInChildren<TerminalPage>(true));
            Assert.Single(Shop.GetComponentsInChildren<ShopButton>(true), b => b.name == "TransformationsButton");

            Driver.Command("click TransformationsButton");
            // Without the true flag, only active labels are searched, so the empty-state label has
            // to be showing at this point.
            TMP_Text empty = Page.GetComponentsInChildren<TMP_Text>().Single(t => t.text == "NO ENEMY CARDS");
            Assert.True(empty.gameObject.activeInHierarchy);

            // The unlock happens while the page is inactive, so reactivating it must refresh the
            // list: the empty label turns off and one enemy button appears.
            Page.gameObject.SetActive(false);
            Unlocks.Unlock(EnemyType.Stray);
            Page.gameObject.SetActive(true);
            Assert.False(empty.gameObject.activeSelf);
            Driver.Command("click EnemyButton(Clone)");
            // A form with no listed abilities shows "???" under the abilities heading.
            Assert.Contains("<color=#FF4343>ABILITIES:</color>\n???\n", Text("Content"));
        }
    }
}
