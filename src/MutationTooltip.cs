/*
 * Shows a card on hover or focus listing a UI element's mutations, or a single boss trait, built
 * fresh under the shared Root transform each time it is shown. Attach installs or reuses the
 * component, makes its graphic raycastable and stores a callback that reads the current ids.
 * AttachAspect replaces that callback with a single trait id. The static owner allows only one
 * card at a time: Show clears the previous card first, and exit, deselect, disable and destroy
 * each tear it down.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Creatures {
    internal sealed class MutationTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
        System.Func<IList<string>> read;
        // a trait whose effect names a boss
        string aspect;
        RectTransform card;
        static MutationTooltip owner;

        /// <summary>
        /// Calling this again on the same object hides any open card, replaces the reader and drops
        /// any aspect.
        /// </summary>
        internal static void Attach (GameObject target, System.Func<IList<string>> read) {
            MutationTooltip hover = target.GetComponent<MutationTooltip>();
            if (hover == null) hover = target.AddComponent<MutationTooltip>();
            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic == null) graphic = target.GetComponentInChildren<Graphic>();
            if (graphic != null) graphic.raycastTarget = true;
            hover.Hide();
            hover.read = read;
            hover.aspect = null;
        }

        internal static void AttachAspect (GameObject target, string id) {
            // The null reader makes the card depend on the aspect alone.
            Attach(target, () => null);
            target.GetComponent<MutationTooltip>().aspect = id;
        }

        internal static void Focus (GameObject target) {
            MutationTooltip hover = target.GetComponent<MutationTooltip>();
            hover?.Show(RectTransformUtility.WorldToScreenPoint(null, target.transform.position));
        }
        internal static void Clear () { if (owner != null) owner.Hide(); }

        // a 350-px card finds its own vertical room
        void Show (Vector2 screen) {
            Clear();
            IList<string> ids = read?.Invoke();
            // Nothing is shown when there are neither ids nor an aspect, or when there is no UI
            // root.
            if ((ids == null || ids.Count == 0) && aspect == null || Root.Transform == null) return;
            card = TipParts.Card(Root.Transform, "MutationTooltip", 350f);
            owner = this;
            // The card does not block raycasts, so it cannot intercept pointer events meant for
            // what lies beneath it.
            card.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            if (aspect != null) {
                Lines(BossAspectRules.Names(aspect), BossAspectInfoRules.Description(aspect));
            } else foreach (string id in ids) if (MutationCatalog.TryGet(id, out MutationDef def)) {
                Lines(NameplateRules.MutationText(id), def.ShownText);
            }
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0f, 1f);
            // Layout is rebuilt immediately so that card.rect holds the fitted size before
            // clamping.
            LayoutRebuilder.ForceRebuildLayoutImmediate(card);
            RectTransform root = (RectTransform)Root.Transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, null, out Vector2 at);
            // With a top-left pivot, the card sits 16 px right of and below the point, then is
            // clamped so its right edge and bottom stay inside the root. For example, near the
            // right edge x becomes xMax minus the card width.
            card.anchoredPosition = new Vector2(
                Mathf.Clamp(at.x + 16f, root.rect.xMin, root.rect.xMax - card.rect.width),
                Mathf.Clamp(at.y - 16f, root.rect.yMin + card.rect.height, root.rect.yMax));
        }

        void Lines (string name, string description) {
            TextMeshProUGUI title = Kit.Label(card, "Trait", name);
            Theme.StyleText(title, TextRole.Item);
            Kit.WrapText(title);
            Kit.WrapText(Kit.Label(card, "Description", description));
        }

        void Hide () {
            // Deactivating first hides the card at once, since Destroy takes effect only later in
            // the frame.
            if (card != null) { card.gameObject.SetActive(false); Destroy(card.gameObject); }
            card = null;
            // Only the owning instance clears the static, so hiding an instance with no card
            // leaves another card's ownership intact.
            if (owner == this) owner = null;
        }
        public void OnPointerEnter (PointerEventData e) { Show(e.position); }
        public void OnPointerExit (PointerEventData e) { Hide(); }
        public void OnSelect (BaseEventData e) { Show(RectTransformUtility.WorldToScreenPoint(null, transform.position)); }
        public void OnDeselect (BaseEventData e) { Hide(); }
        void OnDisable () { Hide(); }
        void OnDestroy () { Hide(); }
    }
}
