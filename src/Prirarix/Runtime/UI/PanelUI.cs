/*
 * Base for switchable screens. Visibility and interactivity are computed from a set of flags and
 * applied to a CanvasGroup. The GameObjects are never toggled, so panels stay enabled and keep
 * their listeners.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public abstract class PanelUI : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;

        private HashSet<PanelState> _panelStates = new HashSet<PanelState>();

        public virtual void Open()
        {
            // Clearing first discards any earlier DisableInteraction, so every Open starts
            // interactive. Example: after Close only InteractionEnabled remains, giving alpha 0,
            // not interactable and no raycasts; after Open both flags are set, giving alpha 1,
            // interactable and blocking raycasts.
            _panelStates.Clear();
            EnableInteraction();
            _panelStates.Add(PanelState.Opened);
            UpdatePanelFromStates();
        }

        public virtual void Close()
        {
            _panelStates.Remove(PanelState.Opened);
            UpdatePanelFromStates();
        }

        public void EnableInteraction()
        {
            _panelStates.Add(PanelState.InteractionEnabled);
            UpdatePanelFromStates();
        }

        public void DisableInteraction()
        {
            _panelStates.Remove(PanelState.InteractionEnabled);
            UpdatePanelFromStates();
        }

        private void UpdatePanelFromStates()
        {
            _canvasGroup.alpha = _panelStates.Contains(PanelState.Opened) ? 1 : 0;
            // Interaction needs both flags. A panel with interaction disabled is still drawn and
            // still blocks clicks to whatever lies behind it.
            _canvasGroup.interactable = _panelStates.Contains(PanelState.Opened) && _panelStates.Contains(PanelState.InteractionEnabled);
            _canvasGroup.blocksRaycasts = _panelStates.Contains(PanelState.Opened);
        }

        private enum PanelState
        {
            Opened,
            InteractionEnabled,
        }
    }
}
