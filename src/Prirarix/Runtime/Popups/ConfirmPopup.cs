/*
 * Adds a cancel button to the base popup. It extends the virtual subscribe hooks to wire that
 * button, lets callers set both button labels and collect cancel callbacks, and on cancel runs
 * those callbacks before closing through the base DestroyPopup path.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Prirarix.Runtime.Popups
{
    public class ConfirmPopup : Popup
    {
        [SerializeField] private Button _cancelButton;
        [SerializeField] private TextMeshProUGUI _cancelButtonTextComponent;

        private event Action _cancelCallback;

        protected override void Subscribe()
        {
            // The base hook runs first, so the confirm listener is also attached and detached
            // along with the cancel listener.
            base.Subscribe();

            _cancelButton.onClick.AddListener(CancelActionInvoke);
        }

        protected override void UnSubscibe()
        {
            base.UnSubscibe();

            _cancelButton.onClick.RemoveListener(CancelActionInvoke);
        }

        public void SetButtonsText(string confirmText = "Yes", string cancelText = "No")
        {
            // Writes the protected confirm label from the base class. Calling with no arguments
            // gives "Yes" and "No".
            _confirmButtonTextComponent.text = confirmText;
            _cancelButtonTextComponent.text = cancelText;
        }

        public void AddCancelCallback(Action cancelCallback)
        {
            _cancelCallback += cancelCallback;
        }

        private void CancelActionInvoke()
        {
            // Cancel callbacks run before DestroyPopup, so close callbacks fire after them.
            _cancelCallback?.Invoke();

            DestroyPopup();
        }
    }
}
