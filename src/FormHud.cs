/*
 * Builds a bottom-right HUD overlay in code and refreshes it every frame from the current
 * transformation. Ensure creates at most one HUD, and only once the player movement singleton
 * exists. Build lays out the panel, texts and health bar, then leaves the panel hidden. Update
 * shows the panel only while a transformation is active, rebuilds the ability columns only when
 * the form object changes, and rewrites health and footer every frame. OnDestroy clears the static
 * reference so a later Ensure call can build a new HUD.
 */
using System.Collections.Generic;
using EnemyTransform.Forms;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTransform
{
    /// <summary>
    /// Bottom-right overlay shown while transformed: form name and health over a red health bar,
    /// the ground and air abilities, and the return/view keys. Uses the game's HUD font.
    /// Built at runtime - no asset bundle.
    /// </summary>
    internal sealed class FormHud : MonoBehaviour
    {
        /// <summary>
        /// Unity's overloaded null check makes a destroyed HUD count as absent here, so Ensure can
        /// rebuild it.
        /// </summary>
        private static FormHud instance;

        private GameObject panel;
        private TMP_Text title;
        private TMP_Text health;
        private TMP_Text ground;
        private TMP_Text air;
        private TMP_Text footer;
        private Image barFill;
        /// <summary>
        /// Form last written into the title and ability texts; Update compares it by reference to
        /// skip rebuilding those strings each frame.
        /// </summary>
        private Form shownForm;

        public static void Ensure()
        {
            // Ensure can be called repeatedly; it returns early while a HUD exists or while there
            // is no player.
            if (instance || !MonoSingleton<NewMovement>.Instance) return;
            var go = new GameObject("EnemyTransform HUD");
            instance = go.AddComponent<FormHud>();
            instance.Build();
        }

        /// <summary>The game's own HUD font, so our text matches it. Falls back to TMP default.</summary>
        private static TMP_FontAsset GameFont(out Material mat)
        {
            mat = null;
            var style = MonoSingleton<StyleHUD>.Instance;
            // The true argument includes inactive children, so a hidden style text still supplies
            // the font.
            var src = style ? style.GetComponentInChildren<TMP_Text>(true) : null;
            if (!src) // StyleHUD might not be built yet during early boot
            {
                // Fallback takes the first loaded text component that has a font assigned.
                foreach (var t in Object.FindObjectsOfType<TMP_Text>())
                    if (t.font) { src = t; break; }
            }
            if (src) mat = src.fontSharedMaterial;
            return src ? src.font : null;
        }

        /// <summary>
        /// Each call looks the game font up again. Positions are in reference-resolution units from
        /// the parent's bottom-left corner.
        /// </summary>
        private TMP_Text Text(Transform parent, string name, Vector2 pos, Vector2 size, float fontSize, TextAlignmentOptions align, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0, 0);
            // With pivot and anchors at (0,0), anchoredPosition is the text's bottom-left offset
            // from the parent's bottom-left.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0); // corner anchors
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = GameFont(out var mat);
            if (font) t.font = font;
            if (mat) t.fontSharedMaterial = mat;
            t.fontSize = fontSize;
            t.alignment = align;
            t.color = color;
            t.enableWordWrapping = false;
            // Turning off raycasts keeps the overlay from catching mouse input.
            t.raycastTarget = false;
            return t;
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 50 draws this canvas over overlay canvases with a lower sorting order.
            canvas.sortingOrder = 50;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match of 1 scales by height only: at 2560x1440 the scale is 1440/1080, about 1.33,
            // so the 520x250 panel covers about 693x333 pixels.
            scaler.matchWidthOrHeight = 1f;

            // Bottom-right corner.
            panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(transform, false);
            var prt = (RectTransform)panel.transform;
            prt.pivot = new Vector2(1, 0);
            prt.anchorMin = prt.anchorMax = new Vector2(1, 0);
            // Pivot and anchors at (1,0) place the panel's bottom-right corner 30 units left of
            // and 30 units above the screen's corner.
            prt.anchoredPosition = new Vector2(-30, 30);
            prt.sizeDelta = new Vector2(520, 250);
            var panelImg = panel.AddComponent<Image>();
            panelImg.color = new Color(0, 0, 0, 0.55f);
            panelImg.raycastTarget = false;

            var red = new Color(1f, 0.26f, 0.26f);
            title = Text(panel.transform, "Title", new Vector2(16, 200), new Vector2(490, 40), 34, TextAlignmentOptions.Left, red);
            // Shares the title row (y 200) and overlaps its right end. The title is left-aligned
            // and the number right-aligned.
            health = Text(panel.transform, "Health", new Vector2(390, 200), new Vector2(116, 40), 26, TextAlignmentOptions.Right, Color.white);

            // Thin red health bar.
            var barBg = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            barBg.transform.SetParent(panel.transform, false);
            var brt = (RectTransform)barBg.transform;
            brt.pivot = new Vector2(0, 0);
            brt.anchorMin = brt.anchorMax = new Vector2(0, 0);
            // Sits just under the title row, which starts at y 200.
            brt.anchoredPosition = new Vector2(16, 186);
            brt.sizeDelta = new Vector2(488, 10);
            barBg.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 0.9f);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(barBg.transform, false);
            var frt = (RectTransform)fill.transform;
            frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one;
            // Zero offsets with full anchors stretch the fill over the whole dark background.
            frt.offsetMin = frt.offsetMax = Vector2.zero;
            barFill = fill.GetComponent<Image>();
            barFill.color = new Color(1f, 0.15f, 0.15f);
            barFill.type = Image.Type.Filled;
            barFill.fillMethod = Image.FillMethod.Horizontal;
            // A Filled image needs a sprite to crop, so a plain white one is made from the
            // built-in white texture.
            barFill.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);

            // Ability lists ("LMB  SPIKE"): ground on the left, air on the right.
            ground = Text(panel.transform, "Ground", new Vector2(16, 40), new Vector2(240, 140), 19, TextAlignmentOptions.TopLeft, Color.white);
            air = Text(panel.transform, "Air", new Vector2(264, 40), new Vector2(240, 140), 19, TextAlignmentOptions.TopLeft, new Color(0.7f, 0.85f, 1f));

            // Footer: keys to return and to switch view (keybinds are configurable).
            footer = Text(panel.transform, "Footer", new Vector2(16, 10), new Vector2(490, 26), 17, TextAlignmentOptions.Left,
                new Color(1f, 1f, 1f, 0.55f));

            // Stays hidden until Update finds an active transformation.
            panel.SetActive(false);
        }

        private void Update()
        {
            var t = Transformation.Instance;
            bool show = t && t.Active && MonoSingleton<NewMovement>.Instance;
            // SetActive is called only when visibility actually changes.
            if (panel.activeSelf != show) panel.SetActive(show);
            if (!show) return;

            if (!ReferenceEquals(shownForm, t.Form))
            {
                shownForm = t.Form;
                title.text = Names.Pretty(t.Form.Type).ToUpperInvariant();
                // Ground abilities in one column, air abilities in the other.
                var grounds = new List<string>();
                var airs = new List<string>();
                foreach (var ab in t.Form.Abilities)
                {
                    // Abilities whose input is exactly "passive" get no line.
                    if (ab.Input == "passive") continue; // not bound to anything - nothing to show
                    bool isAir = ab.Input.Contains("(air)");
                    // For example, Input "RMB (air)" goes to the air column as "RMB", followed by
                    // two spaces and the upper-cased name.
                    string input = ab.Input.Replace(" (air)", "");
                    var line = "<color=#FF4343>" + input + "</color>  " + ab.Name.ToUpperInvariant();
                    (isAir ? airs : grounds).Add(line);
                }
                ground.text = string.Join("\n", grounds);
                // The faded AIR header appears only when there is at least one air ability.
                // Otherwise the column is emptied.
                air.text = airs.Count > 0 ? "<color=#FFFFFF80>AIR</color>\n" + string.Join("\n", airs) : "";
            }

            // The 0.01 floor prevents division by zero. With health 30 and max 120 the bar fills
            // to 0.25, and negative health clamps to empty.
            float max = Mathf.Max(0.01f, t.MaxHealth);
            barFill.fillAmount = Mathf.Clamp01(t.Health / max);
            // Rounds up, so 0.2 health shows 1. Negative health shows 0.
            health.text = Mathf.CeilToInt(Mathf.Max(0, t.Health)).ToString();
            // Rebuilt every frame so key changes and camera mode show at once. The label names the
            // view that pressing the key switches to.
            footer.text = "<color=#FF4343>" + Plugin.TurnBackKey.Value + "</color>  RETURN     <color=#FF4343>"
                        + Plugin.ViewKey.Value + "</color>  " + (FormCamera.ThirdPerson ? "FIRST PERSON" : "THIRD PERSON");
        }

        private void OnDestroy()
        {
            // Only the registered HUD clears the reference, so destroying any other FormHud leaves
            // the current one in place.
            if (instance == this) instance = null;
        }
    }
}
