/*
 * Base popup view. Initialize fills the header, icon and body text, and callers register confirm
 * and close callbacks. Button listeners are attached in OnEnable and removed in OnDisable through
 * virtual Subscribe and UnSubscibe methods that subclasses extend. Pressing confirm runs the
 * confirm callbacks, then the close callbacks with this popup, then destroys the GameObject.
 */
using Atils.Runtime.Extensions;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Prirarix.Runtime.Popups
{
    public class Popup : MonoBehaviour
    {
        [SerializeField] private TMP_Text _header;
        [SerializeField] private Image _image;
        [SerializeField] private TMP_Text _content;
        [SerializeField] private Button _confirmButton;
        /// <summary>
        /// Protected so subclasses can relabel the button, as ConfirmPopup.SetButtonsText does.
        /// </summary>
        [SerializeField] protected TextMeshProUGUI _confirmButtonTextComponent;

        /// <summary>
        /// Both are multicast events, so adding the same handler twice makes it run twice.
        /// </summary>
        private event Action<Popup> _closeCallback;
        private event Action _confirmCallback;

        protected virtual void OnEnable()
        {
            Subscribe();
        }

        protected virtual void OnDisable()
        {
            UnSubscibe();
        }

        public void Initialize(Sprite ico, string header, string content)
        {
            _header.text = header;
            _image.sprite = ico;
            _content.text = content;
        }

        public void AddCloseCallback(Action<Popup> closeCallback)
        {
            _closeCallback += closeCallback;
        }

        public void AddConfirmCallback(Action confirmCallback)
        {
            _confirmCallback += confirmCallback;
        }

        protected virtual void Subscribe()
        {
            _confirmButton.onClick.AddListener(ConfirmActionInvoke);
        }

        protected virtual void UnSubscibe()
        {
            _confirmButton.onClick.RemoveListener(ConfirmActionInvoke);
        }

        /// <summary>
        /// Close callbacks receive this popup before its GameObject is destroyed. Confirm here and
        /// cancel in ConfirmPopup both close through this method.
        /// </summary>
        protected void DestroyPopup()
        {
            _closeCallback?.Invoke(this);

            gameObject.DestroySafely();
        }

        private void ConfirmActionInvoke()
        {
            _confirmCallback?.Invoke();

            DestroyPopup();
        }
    }
}
