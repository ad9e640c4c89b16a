/*
 * Adds a "Transformations" page to each shop terminal, built from a copy of the Enemies page and
 * its button. A Harmony postfix on `ShopZone.Start` calls `Install`. `Install` reads the copied
 * `EnemyInfoPage`'s private control fields by name, removes that component and gives the controls
 * to a new `TerminalPage`. Whenever the page is enabled, `Rebuild` lists one button per entry in
 * `Unlocks.All`. Clicking a button fills the shared title, text and preview area through `Show`.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTransform
{
    // A second page in every shop's terminal, cloned from the Enemies page
    // so the roster and its preview behave exactly the same way.
    [HarmonyPatch(typeof(ShopZone), "Start")]
    internal static class AddTerminalSection
    {
        /// <summary>
        /// Any exception is caught and logged, so a failure in one shop does not leave
        /// `ShopZone.Start` by way of this patch.
        /// </summary>
        private static void Postfix(ShopZone __instance)
        {
            try { TerminalPage.Install(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Terminal section failed on {__instance.name}: {e}"); }
        }
    }

    internal sealed class TerminalPage : MonoBehaviour
    {
        /// <summary>
        /// Each name must match a field on `EnemyInfoPage`. `Install` reads these by index, so
        /// their order matters.
        /// </summary>
        private static readonly string[] Fields =
        {
            "enemyPageTitle", "enemyEntryTitle",
            "enemyPageContent", "enemyPreviewWrapper",
            "wickedNoise", "enemyList",
            "buttonTemplate", "buttonTemplateBackground",
            "buttonTemplateForeground", "buttonTemplateWickedNoise",
        };

        private TMP_Text pageTitle, entryTitle, content, emptyText;
        private Transform previewWrapper, list;
        private GameObject wickedNoise, buttonTemplate;
        private Image templateBg, templateFg, templateNoise;

        public static void Install(ShopZone shop)
        {
            var enemiesPage = shop.GetComponentsInChildren<EnemyInfoPage>(true).FirstOrDefault();
            // A sibling already named "Transformations" means this shop was already set up, so a
            // second call adds nothing.
            if (!enemiesPage || enemiesPage.transform.parent.Find("Transformations")) return;

            var enemiesButton = shop.GetComponentsInChildren<ShopButton>(true)
                .FirstOrDefault(b => b.toActivate != null && b.toActivate.Contains(enemiesPage.gameObject));
            if (!enemiesButton) { Plugin.Log.LogWarning($"No Enemies button in {shop.name}"); return; }

            // Clone the Enemies page inactive and take over its controls.
            var pageGo = Instantiate(enemiesPage.gameObject, enemiesPage.transform.parent);
            pageGo.name = "Transformations";
            pageGo.SetActive(false);
            var c = pageGo.GetComponent<EnemyInfoPage>();
            // Reference the info page's own controls instead of our own UI.
            var pt = Traverse.Create(c);
            var page = pageGo.AddComponent<TerminalPage>();
            page.pageTitle = pt.Field(Fields[0]).GetValue<TMP_Text>();
            page.entryTitle = pt.Field(Fields[1]).GetValue<TMP_Text>();
            page.content = pt.Field(Fields[2]).GetValue<TMP_Text>();
            page.previewWrapper = pt.Field(Fields[3]).GetValue<Transform>();
            page.wickedNoise = pt.Field(Fields[4]).GetValue<GameObject>();
            page.list = pt.Field(Fields[5]).GetValue<Transform>();
            page.buttonTemplate = pt.Field(Fields[6]).GetValue<GameObject>();
            page.templateBg = pt.Field(Fields[7]).GetValue<Image>();
            page.templateFg = pt.Field(Fields[8]).GetValue<Image>();
            page.templateNoise = pt.Field(Fields[9]).GetValue<Image>();
            // The copied `EnemyInfoPage` is removed at once, after its references have been read,
            // so only `TerminalPage` drives these controls.
            DestroyImmediate(c);
            // Only texts that read exactly "Enemies" are renamed.
            foreach (var text in pageGo.GetComponentsInChildren<TMP_Text>(true))
                if (text.text == "Enemies") text.text = "Transformations";

            var buttonGo = Instantiate(enemiesButton.gameObject, enemiesButton.transform.parent);
            buttonGo.name = "TransformationsButton";
            // Places the new button directly after the Enemies button.
            buttonGo.transform.SetSiblingIndex(enemiesButton.transform.GetSiblingIndex() + 1);
            var button = buttonGo.GetComponent<ShopButton>();
            // Swaps the Enemies page for the clone in both lists, so this button toggles the new
            // page instead of the old one.
            button.toActivate = button.toActivate.Select(g => g == enemiesPage.gameObject ? pageGo : g).ToArray();
            button.toDeactivate = button.toDeactivate.Select(g => g == enemiesPage.gameObject ? pageGo : g).ToArray();
            var buttonText = buttonGo.GetComponentInChildren<TMP_Text>(true);
            if (buttonText) buttonText.text = "Transformations";
            var col = enemiesButton.transform.parent.GetComponent<VerticalLayoutGroup>();
            // Shrinks the gap to make room for the extra button; for example, spacing 10 becomes
            // 6.
            if (col && col.spacing > 0) col.spacing *= 0.6f;
            Plugin.Log.LogInfo($"Terminal section added to {shop.name}");
        }

        /// <summary>
        /// Rebuilt on every enable, so newly unlocked types appear the next time the page opens.
        /// </summary>
        private void OnEnable() => Rebuild();

        private void Rebuild()
        {
            if (!list || !buttonTemplate) return;
            // Walks backwards while destroying children. The template is kept because every new
            // button is copied from it.
            for (int i = list.childCount - 1; i >= 0; i--)
            {
                var child = list.GetChild(i).gameObject;
                if (child != buttonTemplate) Destroy(child);
            }
            var owned = Unlocks.All.ToList();
            foreach (var type in owned)
            {
                var sp = Prefabs.Spawnable(type);
                // Types without a spawnable entry get no button, but they still count in
                // `owned.Count`. The empty message therefore shows only when `Unlocks.All` is
                // empty.
                if (!sp) continue;
                // The template is styled before each copy, so each clone takes that type's colour
                // and icon. The template itself ends with the last type's look but is hidden
                // below.
                templateNoise.enabled = false;
                templateBg.color = sp.backgroundColor;
                templateFg.sprite = sp.gridIcon;
                var btn = Instantiate(buttonTemplate, list);
                btn.SetActive(true);
                btn.GetComponentInChildren<ShopButton>().deactivated = false;
                var button = btn.GetComponentInChildren<Button>();
                button.onClick.RemoveAllListeners();
                // `sp` is a new variable on each loop pass, so each button shows its own type.
                button.onClick.AddListener(() => Show(sp));
            }
            buttonTemplate.SetActive(false);

            if (owned.Count == 0)
            {
                if (!emptyText)
                {
                    // The empty message is made once, as a copy of the page title stretched over
                    // the list's parent. Later rebuilds reuse it.
                    emptyText = Instantiate(pageTitle, list.parent);
                    emptyText.rectTransform.anchorMin = Vector2.zero;
                    emptyText.rectTransform.anchorMax = Vector2.one;
                    emptyText.rectTransform.offsetMin = Vector2.zero;
                    emptyText.rectTransform.offsetMax = Vector2.zero;
                    emptyText.alignment = TextAlignmentOptions.Center;
                    emptyText.enableWordWrapping = true;
                }
                emptyText.text = "NO ENEMY CARDS";
                emptyText.gameObject.SetActive(true);
            }
            else if (emptyText) emptyText.gameObject.SetActive(false);
        }

        private void Show(SpawnableObject so)
        {
            // `For` may give null; `Describe` then prints "???" as the ability list.
            var form = Forms.Form.For(so.enemyType);
            pageTitle.text = so.objectName;
            entryTitle.text = so.objectName;
            content.text = Describe(so, form);
            // Put the text back at the top.
            var rt = content.rectTransform;
            rt.localPosition = new Vector3(rt.localPosition.x, 0f, rt.localPosition.z);

            // Clears any preview left from an earlier selection.
            for (int i = previewWrapper.childCount - 1; i >= 0; i--)
                Destroy(previewWrapper.GetChild(i).gameObject);
            wickedNoise.SetActive(false);
            if (!so.preview) return;
            var model = Instantiate(so.preview, previewWrapper);
            var layer = previewWrapper.gameObject.layer;
            // Moves every part of the model onto the wrapper's layer, matching the rest of the
            // preview.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            model.transform.localPosition = so.menuOffset;
            // `menuScale` multiplies the prefab's own scale axis by axis.
            model.transform.localScale = Vector3.Scale(model.transform.localScale, so.menuScale);
            var spin = model.AddComponent<Spin>();
            spin.spinDirection = Vector3.up;
            spin.speed = 10f;
        }

        // Type, health, the form's full ability list, and the prefab's own
        // description, if it has one.
        private static string Describe(SpawnableObject so, Forms.Form form)
        {
            var sb = new StringBuilder();
            sb.Append(C).Append("TYPE:</color> ").Append(so.type).Append("\n");
            var eid = so.gameObject ? so.gameObject.GetComponentInChildren<EnemyIdentifier>(true) : null;
            // Up to two decimals, and no trailing zeros: 12.5 shows as "12.5", 10 as "10".
            if (eid) sb.Append(C).Append("HEALTH:</color> ").Append(BaseHealth(so.gameObject, eid).ToString("0.##")).Append("\n");
            sb.Append("\n").Append(C).Append("ABILITIES:</color>").Append("\n");
            if (form == null) sb.Append("???").Append("\n");
            else foreach (var a in form.Abilities)
                sb.Append(a.Input == "passive" ? "" : "[" + a.Input.ToUpperInvariant() + "] ")
                  .Append(a.Name.ToUpperInvariant()).Append(" - ").Append(a.Description).Append("\n");
            if (!string.IsNullOrEmpty(so.description))
                sb.Append("\n").Append(C).Append("DATA:</color>").Append("\n").Append(so.description);
            return sb.ToString();
        }

        /// <summary>
        /// Opening colour tag for labels; each label closes it with `&lt;/color&gt;`.
        /// </summary>
        private const string C = "<color=#FF4343>";

        private static float BaseHealth(GameObject prefab, EnemyIdentifier eid)
        {
            var machine = prefab.GetComponentInChildren<Enemy>(true);
            // Uses the `Enemy` component's health when it is positive, otherwise the identifier's
            // health.
            return machine && machine.health > 0 ? machine.health : eid.health;
        }
    }
}
