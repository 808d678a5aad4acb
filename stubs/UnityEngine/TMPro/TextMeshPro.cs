// Stand-in for TextMeshPro's text, input field and dropdown: they keep their text, value and
// options and raise the events the code listens to; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Password = 7
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// <summary>
        /// Password hides the text from view; the text itself is kept as typed.
        /// </summary>
        public ContentType contentType { get; set; }

        /// <summary>
        /// Setting a different text raises onValueChanged, as typing does.
        /// </summary>
        public string text
        {
            get => _text;
            set
            {
                value ??= string.Empty;
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetTextWithoutNotify(string input) => _text = input ?? string.Empty;

        public void ForceLabelUpdate()
        {
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private int _value;
        private GameObject _list;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>
        /// The inactive list that Show copies.
        /// </summary>
        public RectTransform template { get; set; }

        /// <summary>
        /// Clamped to the options; a change raises onValueChanged, setting the same value does not.
        /// </summary>
        public int value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            input = Mathf.Clamp(input, 0, options.Count - 1);
            if (input == _value || options.Count == 0) return;
            _value = input;
            if (notify) onValueChanged.Invoke(_value);
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
        }

        /// <summary>
        /// The caption is not drawn, so there is nothing to refresh.
        /// </summary>
        public void RefreshShownValue()
        {
        }

        /// <summary>
        /// Opens the list: a copy of the template, beside the dropdown, active and named
        /// "Dropdown List", as a person's click on the dropdown does.
        /// </summary>
        public void Show()
        {
            if (!isActiveAndEnabled || !IsInteractable() || _list != null || template == null) return;
            _list = Instantiate(template.gameObject, transform.parent);
            _list.name = "Dropdown List";
            _list.SetActive(true);
        }

        /// <summary>
        /// Closes the list; a person's choice of an option is value = index, then Hide.
        /// </summary>
        public void Hide()
        {
            if (_list != null) Destroy(_list);
            _list = null;
        }
    }
}
