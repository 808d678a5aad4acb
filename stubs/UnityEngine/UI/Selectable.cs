// Stand-in for uGUI's Selectable, Button and InputField: interaction state, selection through the
// EventSystem, and navigation by screen position. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        private static readonly List<Selectable> _all = new List<Selectable>();

        /// <summary>
        /// The enabled selectables on active objects, in the order they were enabled.
        /// </summary>
        public static Selectable[] allSelectablesArray => _all.ToArray();

        public bool interactable { get; set; } = true;

        protected virtual void OnEnable() => _all.Add(this);
        protected virtual void OnDisable() => _all.Remove(this);

        /// <summary>
        /// True while interactable and no CanvasGroup on this object or above it (up to one that
        /// ignores parent groups) forbids interaction.
        /// </summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// A press on the object selects it when it can be used.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsInteractable()) Select();
        }

        public Selectable FindSelectableOnUp() => FindSelectable(new Vector2(0, 1));
        public Selectable FindSelectableOnDown() => FindSelectable(new Vector2(0, -1));

        /// <summary>
        /// The interactable selectable whose centre lies most nearly in the direction (screen y
        /// grows upwards) and closest: the best direction.dot(offset) / offset's length squared.
        /// </summary>
        private Selectable FindSelectable(Vector2 direction)
        {
            Vector3 here = transform.position;
            Selectable best = null;
            float bestScore = 0;
            foreach (var other in _all)
            {
                if (other == this || !other.IsInteractable()) continue;
                Vector3 there = other.transform.position;
                float dx = there.x - here.x, dy = there.y - here.y;
                float along = direction.x * dx + direction.y * dy;
                if (along <= 0) continue;
                float score = along / (dx * dx + dy * dy);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }
            return best;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// A person's click: reaches onClick only while the button is active, enabled and
        /// interactable.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
    }
}
