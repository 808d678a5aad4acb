/*
 * Moves UI focus with the Tab key. Each frame, when Tab is pressed and something is selected, it
 * asks Unity navigation for the selectable below the current one, or above it while either Shift
 * key is held. When navigation finds nothing, it wraps to the first entry of
 * Selectable.allSelectablesArray.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Prirarix.Runtime.Inputs
{
    public class UITabButtonHandler : MonoBehaviour
    {
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Tab) && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
            {
                // A selected object without a Selectable component is left alone, so Tab does
                // nothing there.
                if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.TryGetComponent<Selectable>(out Selectable currentSelectable))
                {
                    Selectable nextSelectable = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? currentSelectable.FindSelectableOnUp() : currentSelectable.FindSelectableOnDown();

                    // Navigation returns null at the end of a chain, so focus jumps to the first
                    // selectable instead of staying put.
                    if (nextSelectable == null)
                    {
                        nextSelectable = FindFirstSelectable();
                    }

                    if (nextSelectable != null)
                    {
                        nextSelectable.Select();
                    }
                }
            }
        }

        private Selectable FindFirstSelectable()
        {
            Selectable[] selectables = Selectable.allSelectablesArray;

            // An empty array makes this return null, and the guard in Update then skips Select.
            if (selectables.Length == 0)
            {
                return null;
            }

            return selectables[0];
        }
    }
}
