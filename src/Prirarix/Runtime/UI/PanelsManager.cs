/*
 * Keeps one panel active from a serialized list. Opening by type closes every panel, stores the
 * old active panel as previous, opens the new one and raises OnActivePanelChangedEvent. Awake
 * closes all panels, so nothing shows until the first OpenPanel call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public class PanelsManager : MonoBehaviour
    {
        [SerializeField] private List<PanelUI> _panels;

        public event Action<PanelUI> OnActivePanelChangedEvent;
        
        public PanelUI ActivePanel { get; private set; }
        public PanelUI PreviousActivePanel { get; private set; }

        private void Awake()
        {
            CloseAllPanels();
        }

        public bool OpenPanel(Type type)
        {
            if (type == null)
            {
                Debug.LogError($"Trying to open a panel of a null type");
                return false;
            }
            
            // Asking for the type that is already active returns true without reopening, so its
            // fields are not reset and no event is raised.
            if (ActivePanel?.GetType() == type)
            {
                return true;
            }

            // Matching is on the exact runtime type, not subclasses. If the list holds duplicates,
            // the first match wins.
            var panelToOpen = _panels.Find(x => x.GetType() == type);
            if (panelToOpen == null)
            {
                Debug.LogError($"Cannot find panel of type {type}");
                return false;
            }

            CloseAllPanels();

            // Only one step of history is kept. Opening A, then B, then calling OpenPreviousPanel
            // reopens A and makes B the previous panel, so repeated calls alternate between the
            // two.
            PreviousActivePanel = ActivePanel;
            ActivePanel = panelToOpen;
            ActivePanel.Open();

            OnActivePanelChangedEvent?.Invoke(ActivePanel);

            return true;
        }

        public bool OpenPanel<T>()
            where T : PanelUI
        {
            return OpenPanel(typeof(T));
        }

        public bool OpenPreviousPanel()
        {
            // With no previous panel, the null type is logged as an error and false is returned.
            return OpenPanel(PreviousActivePanel?.GetType());
        }

        private void CloseAllPanels()
        {
            foreach (var panel in _panels)
            {
                panel.Close();
            }
        }
    }
}
