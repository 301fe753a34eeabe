using System.Collections.Generic;
using Jotunn.GUI;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Blot
{
    // Valheim's own menu chrome. The style is lifted from the live inventory at runtime, so the panels sit
    // in the game's wood with its title font and text colours.
    // Only when that cannot be found does it fall back to Jotunn's woodpanel - still the game's artwork.
    internal static class UiKit
    {
        private static bool _loggedPanel;
        private static InventoryGui Inv => InventoryGui.instance;

        /// <summary>
        /// Panel parents to CustomGUIFront and the text and button helpers read InventoryGui, so
        /// call them only once this is true.
        /// </summary>
        public static bool Ready => Inv != null && GUIManager.Instance != null && GUIManager.CustomGUIFront != null;

        public static GameObject Panel(string name, float width, Vector2 anchor, Vector2 pivot, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            // The 200 height is only a starting value: the fitter below sets the height from the
            // content, while the width stays as given.
            rt.sizeDelta = new Vector2(width, 200f);

            var img = go.AddComponent<Image>();
            var skin = PanelImage();
            if (skin != null)
            {
                img.sprite = skin.sprite;
                img.type = skin.type;
                img.material = skin.material;
                img.color = skin.color;
                img.pixelsPerUnitMultiplier = skin.pixelsPerUnitMultiplier;
                img.fillCenter = skin.fillCenter;
            }
            else
            {
                GUIManager.Instance.ApplyWoodpanelStyle(go.transform);
            }

            var vlg = go.AddComponent<VerticalLayoutGroup>();
            // Children get the width minus 52 for the left and right padding, e.g. a 400 wide
            // panel lays its rows out in 348.
            vlg.padding = new RectOffset(26, 26, 22, 22);
            vlg.spacing = 4f;
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            var fit = go.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            // Movable by dragging.
            try { go.AddComponent<DragWindowCntrl>(); } catch {}
            return go;
        }

        // The backdrop of every game panel is the one with the most wood, not the first image found - the
        // inventory also carries small slot and label frames, and any of those on a Blot panel look wrong.
        private static Image PanelImage()
        {
            if (Inv == null) return null;
            Image best = null;
            // The first 40 distinct sprite names are gathered only for the one-time log line
            // below.
            var seen = new List<string>();
            foreach (var root in new[] { Inv.m_container, Inv.m_player, Inv.transform })
            {
                if (root == null) continue;
                // A later root is searched only when the earlier ones found nothing, so the area
                // restarts while best is still null.
                float bestArea = 0;
                foreach (var img in root.GetComponentsInChildren<Image>(true))
                {
                    if (img.sprite == null) continue;
                    var name = img.sprite.name.ToLowerInvariant();
                    if (seen.Count < 40 && !seen.Contains(name)) seen.Add(name);
                    if (!name.Contains("woodpanel") || name.Contains("mask")) continue;
                    // The colour is copied onto the panel, so a faded image would make the panel
                    // see-through.
                    if (img.color.a < 0.5f) continue;
                    var r = img.rectTransform.rect;
                    // The bonus makes woodpanel_container win over any larger wood image, e.g.
                    // 300x300 scores 90000 + 1e9 against 240000 for a 600x400 one.
                    var area = Mathf.Abs(r.width * r.height) + (name == "woodpanel_container" ? 1e9f : 0f);
                    if (best == null || area > bestArea)
                    {
                        best = img;
                        bestArea = area;
                    }
                }
                if (best != null) break;
            }
            // The static flag limits the log to the first panel of the session, though every panel
            // runs this search.
            if (!_loggedPanel)
            {
                _loggedPanel = true;
                BlotPlugin.Log.LogInfo(best != null
                    ? $"Blot panels copy the inventory background '{best.sprite.name}' ({best.type}, alpha {best.color.a:0.##}); text styles from InventoryGui (title font '{Inv.m_containerName?.font?.name}', size {Inv.m_containerName?.fontSize})."
                    : "No wood panel in the inventory - Blot panels use Jotunn's copy of the game's wood panel.");
                BlotPlugin.Log.LogInfo("Inventory sprites seen: " + string.Join(", ", seen));
            }
            return best;
        }

        // Game's own fonts, sizes and colours are taken from InventoryGui's texts: the container title for
        // headers, the recipe description for body text, the weight label for small text. Falls back to
        // plain TMP only if those are somehow missing.
        public static TMP_Text Header(Transform parent, string text) =>
            Text(parent, text, Inv != null ? Inv.m_containerName : null, 1f);

        public static TMP_Text Body(Transform parent, string text) =>
            Text(parent, text, Inv != null ? (Inv.m_recipeDecription ?? Inv.m_weight) : null, 1f);

        public static TMP_Text Small(Transform parent, string text) =>
            Text(parent, text, Inv != null ? (Inv.m_weight ?? Inv.m_recipeDecription) : null, 1f);

        private static TMP_Text Text(Transform parent, string text, TMP_Text style, float scale)
        {
            var go = new GameObject("text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (style != null)
            {
                t.font = style.font;
                t.fontSharedMaterial = style.fontSharedMaterial;
                t.fontSize = style.fontSize * scale;
                t.color = style.color;
                t.fontStyle = style.fontStyle;
                t.characterSpacing = style.characterSpacing;
            }
            else
            {
                t.fontSize = 18f;
                t.color = GUIManager.Instance.ValheimBeige;
            }
            // Auto sizing stays off so the copied size holds and long text wraps instead of
            // shrinking.
            t.enableAutoSizing = false;
            t.richText = true;
            t.enableWordWrapping = true;
            t.alignment = TextAlignmentOptions.TopLeft;
            // Texts would otherwise take the pointer events meant for the buttons and the drag
            // handler underneath.
            t.raycastTarget = false;
            t.text = text ?? "";
            return t;
        }

        // A copy of the inventory's Take All button so it looks at home; Jotunn creates one only when that
        // is missing. The copy's UIGamePad components are removed so the game's gamepad handling leaves it alone.
        public static Button Button(Transform parent, string label, UnityAction onClick, bool interactable = true, float width = 0f)
        {
            GameObject go;
            var template = Inv != null ? Inv.m_takeAllButton : null;
            if (template != null)
            {
                // The copy keeps the template's layout values (worldPositionStays false) and is
                // laid out by the parent's layout group.
                go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
                go.name = "button";
                var gp = go.GetComponent<UIGamePad>();
                if (gp != null) UnityEngine.Object.Destroy(gp);
                foreach (var extra in go.GetComponentsInChildren<UIGamePad>(true))
                    UnityEngine.Object.Destroy(extra);
                // The template may be inactive while the inventory is closed, and the copy would
                // then start hidden.
                go.SetActive(true);
            }
            else
            {
                go = GUIManager.Instance.CreateButton(label, parent, Vector2.zero, Vector2.zero, Vector2.zero, 160f, 32f);
            }

            var button = go.GetComponent<Button>();
            // A fresh event drops the listeners copied with the template, so the copy never runs
            // the inventory's own Take All.
            button.onClick = new Button.ButtonClickedEvent();
            if (onClick != null) button.onClick.AddListener(onClick);
            button.interactable = interactable;

            var tmp = go.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null) tmp.text = label;
            else
            {
                var legacy = go.GetComponentInChildren<Text>(true);
                if (legacy != null) legacy.text = label;
            }

            // Row heights depend on where they are used; the buttons are the one thing here that must align.
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            // Height follows the template but never drops under 28, e.g. a 24 high template gives
            // 28; the Jotunn button uses 32.
            float preferred = template != null ? Mathf.Max(28f, ((RectTransform)template.transform).rect.height) : 32f;
            le.minHeight = le.preferredHeight = preferred;
            if (width > 0f)
            {
                le.minWidth = le.preferredWidth = width;
                // Without this a fixed-width button would still stretch over the free width of its
                // row.
                le.flexibleWidth = 0f;
            }
            return button;
        }

        public static Transform Row(Transform parent, float spacing = 8f)
        {
            var go = new GameObject("row", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            return go.transform;
        }

        // Lets an element take the free width of its row; elements left without it keep their own width.
        public static void Grow(Component c)
        {
            (c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>()).flexibleWidth = 1f;
        }

        public static void Space(Transform parent, float h)
        {
            var go = new GameObject("space", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Setting min and preferred both keeps the gap at h even when the layout is short of
            // room.
            go.AddComponent<LayoutElement>().minHeight = go.GetComponent<LayoutElement>().preferredHeight = h;
        }

        public static void Clear(GameObject panel)
        {
            if (panel == null) return;
            // Destroy only takes effect at the end of the frame, so each child is also deactivated
            // to leave the layout and the view at once.
            for (var i = panel.transform.childCount - 1; i >= 0; i--)
            {
                var child = panel.transform.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>
        /// These tags show as colour only because Text turns rich text on.
        /// </summary>
        public static string Orange(string s) => $"<color=#FFA500>{s}</color>";
        public static string Grey(string s) => $"<color=#A0A0A0>{s}</color>";
    }
}
