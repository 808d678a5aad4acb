/*
 * Creates popups from per-type data inside one container and shows a shared background while any
 * popup is open. Each popup is tracked in a set from creation until its close callback removes it.
 * The object persists across scene loads.
 */
using System;
using System.Collections.Generic;
using Prirarix.Runtime.Popups;
using UnityEngine;

namespace Prirarix.Runtime.UI
{
    public class PopupPanel : MonoBehaviour
    {
        [SerializeField] private PopupsData _popupsData;
        
        [SerializeField] private Transform _popupsContainer;
        [SerializeField] private GameObject _backgroundObject;

        private readonly HashSet<Popup> _popups = new();
        
        private void Start()
        {
            DontDestroyOnLoad(gameObject);
        }

        public Popup CreatePopup(PopupType type, string content, Action<Popup> onClose = null)
        {
            return CreatePopup(_popupsContainer, type, content, onClose);
        }

        private Popup CreatePopup(Transform parent, PopupType type, string content, Action<Popup> onClose = null)
        {
            PopupData popupData = _popupsData[type];

            var popup = Instantiate(popupData.PopupPrefab, parent);
            _popups.Add(popup);
            popup.Initialize(popupData.Ico, popupData.Header, content);
            // OnPopupClose removes the popup from the set and refreshes the background. The
            // caller's onClose is registered as an additional close callback.
            popup.AddCloseCallback(OnPopupClose);
            popup.AddCloseCallback(onClose);

            UpdateVisuals();
            
            return popup;
        }
        
        private void OnPopupClose(Popup popup)
        {
            _popups.Remove(popup);
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            // Example: with two popups open, closing one leaves a count of 1 and the background
            // stays. Closing the second brings the count to 0 and hides the background.
            SetActiveBackground(_popups.Count > 0);
        }
        
        private void SetActiveBackground(bool isActive)
        {
            _backgroundObject.SetActive(isActive);
        }
    }
}
