/*
 * On-screen log overlay that survives scene loads and appends each Unity error and exception, with
 * its stack trace, to a TextMeshPro text. Pressing Space toggles between a full view and a faded
 * view with the background hidden.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Prirarix.Runtime.Utils
{
    public class LogCanvas : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _textComponent;
        [SerializeField] private CanvasGroup _textCanvasGroup;
        [SerializeField] private CanvasGroup _backgroundCanvasGroup;

        private bool _isFullyVisible;

        private void OnEnable()
        {
            Application.logMessageReceived += HandleLog;
        }

        private void OnDisable()
        {
            Application.logMessageReceived -= HandleLog;
        }

        private void Start()
        {
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Space is ignored while a TMP or legacy input field has focus, so typing a space in a
        /// form does not toggle the overlay.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyUp(KeyCode.Space))
            {
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
                {
                    if (EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() != null || 
                        EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null)
                    {
                        return;
                    }
                }

                // In the faded state the text is at half opacity and the background is
                // transparent; in the full state both are opaque.
                _isFullyVisible = !_isFullyVisible;
                _textCanvasGroup.alpha = _isFullyVisible ? 1 : 0.5f;
                _backgroundCanvasGroup.alpha = _isFullyVisible ? 1 : 0;
            }
        }

        /// <summary>
        /// Appends one line: at 14:03:09 with this as sender, message x gives "[14:03:09]
        /// LogCanvas: x". A null sender drops the name, giving "[14:03:09]: x".
        /// </summary>
        public void Log(string message, object sender)
        {
            string senderName = sender != null ? $" {sender.GetType().Name}" : "";
            string timeStamp = DateTime.Now.ToString("HH:mm:ss");
            _textComponent.text += $"[{timeStamp}]{senderName}: {message}\n";
        }

        /// <summary>
        /// Warnings, asserts and plain logs are ignored.
        /// </summary>
        private void HandleLog(string logString, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                Log($"Error: {logString}; StackTrace: {stackTrace}", this);
            }
        }
    }
}
