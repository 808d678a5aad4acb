// The start's stand-in for a person at the screen: acts on the scene as a person's mouse and keyboard
// would, and prints what a person would see.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Prirarix.Host
{
    /// <summary>
    /// Commands: click PATH, type PATH [TEXT], choose PATH OPTION (text or index), key KEY [shift],
    /// hover PATH, unhover PATH, show, wait SECONDS, quit. Objects are named by their path.
    /// </summary>
    internal sealed class Person
    {
        private readonly World _world;
        private DateTime _waitUntil;
        private Transform _hovered;

        internal Person(World world)
        {
            _world = world;
        }

        internal bool Running { get; private set; } = true;
        internal bool Waiting => DateTime.UtcNow < _waitUntil;

        internal void Handle(string line)
        {
            // The text typed or chosen is the rest of the line after one space, kept as typed.
            string[] words = line.TrimStart().TrimEnd('\r').Split(new[] { ' ' }, 3);
            if (words[0].Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            Console.WriteLine("> " + line.Trim());
            string arg = words.Length > 1 ? words[1] : "";
            string rest = words.Length > 2 ? words[2] : "";
            try
            {
                switch (words[0])
                {
                    case "quit": Running = false; break;
                    case "show": Console.Write(Show()); break;
                    case "wait": _waitUntil = DateTime.UtcNow.AddSeconds(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "key": Key(arg, rest == "shift"); break;
                    case "click": Click(Find(arg)); break;
                    case "type": Type(Find(arg), rest); break;
                    case "choose": Choose(Find(arg), rest); break;
                    case "hover": Hover(Find(arg)); break;
                    case "unhover": Unhover(Find(arg)); break;
                    default: Say("unknown command; use click, type, choose, key, hover, unhover, show, wait, quit"); break;
                }
            }
            catch (Exception e)
            {
                Say(e.Message);
            }
        }

        private static void Say(string message) => Console.WriteLine("  " + message);

        /// <summary>
        /// The name a person reads: clones lose their "(Clone)".
        /// </summary>
        private static string Name(Transform t) => t.name.Replace("(Clone)", "");

        private string Path(Transform t) => t.parent == null || _world.Roots.Contains(t) ? Name(t) : Path(t.parent) + "/" + Name(t);

        /// <summary>
        /// Among same-named objects, the last one shown wins (the newest popup of a type).
        /// </summary>
        private Transform Find(string path)
        {
            IEnumerable<Transform> level = _world.Roots;
            Transform found = null;
            foreach (string part in path.Split('/'))
            {
                found = level.Where(t => Name(t) == part).OrderBy(t => t.gameObject.activeInHierarchy).LastOrDefault()
                    ?? throw new ArgumentException($"nothing at {path}");
                level = found.Cast<Transform>();
            }
            return found;
        }

        /// <summary>
        /// Shown: active, and no canvas group above it fully transparent.
        /// </summary>
        private static bool Shown(Transform t) => t.gameObject.activeInHierarchy && t.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0);

        /// <summary>
        /// Why a person can't use the object, or null: hidden, behind an open popup's dimmed
        /// background, or not interactable.
        /// </summary>
        private string Unusable(Transform t)
        {
            if (!Shown(t))
            {
                return "not shown";
            }
            if (_world.Popups.Find("Background").gameObject.activeSelf && !t.GetComponentsInParent<Transform>().Contains(_world.Popups))
            {
                return "behind an open popup";
            }
            Selectable selectable = t.GetComponent<Selectable>();
            return selectable == null ? "nothing to use there" : selectable.IsInteractable() ? null : "can't be used now";
        }

        private void Click(Transform t)
        {
            string why = Unusable(t);
            if (why != null)
            {
                Say(why);
                return;
            }
            var press = new PointerEventData(EventSystem.current);
            t.GetComponent<Selectable>().OnPointerDown(press);
            t.GetComponent<Button>()?.OnPointerClick(press);
            t.GetComponent<TMP_Dropdown>()?.Show();
        }

        /// <summary>
        /// Focuses the field and sets its text, which raises onValueChanged.
        /// </summary>
        private void Type(Transform t, string text)
        {
            var field = t.GetComponent<TMP_InputField>() ?? throw new ArgumentException("not a text field");
            string why = Unusable(t);
            if (why != null)
            {
                Say(why);
                return;
            }
            field.Select();
            field.text = text;
        }

        /// <summary>
        /// Picks an option as from the opened list: the value changes (notifying only on a change)
        /// and the list closes.
        /// </summary>
        private void Choose(Transform t, string option)
        {
            var dropdown = t.GetComponent<TMP_Dropdown>() ?? throw new ArgumentException("not a dropdown");
            string why = Unusable(t);
            int index = dropdown.options.FindIndex(o => o.text == option);
            if (index < 0 && (!int.TryParse(option, out index) || index < 0 || index >= dropdown.options.Count))
            {
                why = why ?? "no such option";
            }
            if (why != null)
            {
                Say(why);
                return;
            }
            dropdown.Select();
            dropdown.value = index;
            dropdown.Hide();
        }

        /// <summary>
        /// Presses a key for one frame, with Shift held if asked; the release comes next frame, so
        /// the next command sees both.
        /// </summary>
        private static void Key(string name, bool shift)
        {
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            Input.SetKey(KeyCode.LeftShift, shift);
            Input.SetKey(key, true);
            Input.SetKey(key, false);
            Input.SetKey(KeyCode.LeftShift, false);
            PlayerLoop.RunFrame();
        }

        /// <summary>
        /// Moves the pointer to the object's centre: it leaves the object it was on, enters this one.
        /// </summary>
        private void Hover(Transform t)
        {
            if (_hovered != null && _hovered != t)
            {
                Unhover(_hovered);
            }
            Input.SetMousePosition(t.position);
            _hovered = t;
            foreach (var handler in t.GetComponents<IPointerEnterHandler>())
            {
                handler.OnPointerEnter(new PointerEventData(EventSystem.current));
            }
        }

        /// <summary>
        /// Moves the pointer off the object, to a bare corner of the screen.
        /// </summary>
        private void Unhover(Transform t)
        {
            Input.SetMousePosition(new Vector3(-1, -1, 0));
            _hovered = null;
            foreach (var handler in t.GetComponents<IPointerExitHandler>())
            {
                handler.OnPointerExit(new PointerEventData(EventSystem.current));
            }
        }

        /// <summary>
        /// What is on the screen: the open panel, each shown part's widgets with their paths, popups,
        /// the busy indicator, the log overlay, the focus and the pointer.
        /// </summary>
        private string Show()
        {
            var text = new StringBuilder();
            text.AppendLine("open panel: " + (_world.Panels.ActivePanel == null ? "none" : Name(_world.Panels.ActivePanel.transform)));
            foreach (Transform root in _world.Roots)
            {
                var lines = new List<string>();
                if (root.GetComponent<ProgressIndicatorCanvas>() != null)
                {
                    text.AppendLine("busy indicator: " + (root.Find("Spinner").gameObject.activeSelf ? "shown" : "hidden"));
                }
                else if (root.GetComponent<LogCanvas>() != null)
                {
                    var log = root.Find("Text");
                    text.AppendLine($"log overlay ({(log.GetComponent<CanvasGroup>().alpha < 1 ? "dimmed" : "shown")}):");
                    // One line an entry: its stack trace is left out.
                    foreach (string line in log.GetComponent<TMP_Text>().text.Split('\n').Where(l => l.StartsWith("[")))
                    {
                        text.AppendLine("  " + Regex.Replace(line, "; StackTrace:.*", ""));
                    }
                }
                else if (Shown(root))
                {
                    Walk(root, lines);
                    string note = root.GetComponent<PopupPanel>() != null ? root.Find("Background").gameObject.activeSelf ? " (over a dimmed background)" : null
                        : root.GetComponent<CanvasGroup>()?.interactable == false ? " (can't be used now)" : "";
                    if (lines.Count > 0)
                    {
                        text.AppendLine(Name(root) + note + ":").Append(string.Concat(lines));
                    }
                }
            }
            GameObject focus = EventSystem.current?.currentSelectedGameObject;
            text.AppendLine($"focus: {(focus == null ? "none" : Path(focus.transform))}; pointer on: {(_hovered == null ? "nothing" : Path(_hovered))}");
            return text.ToString();
        }

        private void Walk(Transform t, List<string> lines)
        {
            if (!Shown(t) || t.name == "Label")
            {
                return;
            }
            string line = Describe(t, Path(t));
            if (line != null)
            {
                lines.Add("  " + line.Replace("\n", "\n      ") + "\n");
            }
            foreach (Transform child in t)
            {
                Walk(child, lines);
            }
        }

        private static string Describe(Transform t, string path)
        {
            string note = t.GetComponent<Selectable>()?.IsInteractable() == false ? " (can't be used now)" : "";
            if (t.GetComponent<Button>() is Button button)
            {
                return $"[{Clean(button.transform.Find("Label").GetComponent<TMP_Text>().text)}] {path}{note}";
            }
            if (t.GetComponent<TMP_InputField>() is TMP_InputField field)
            {
                string value = field.contentType == TMP_InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
                return $"{path}: \"{value}\"{note}";
            }
            if (t.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
            {
                return $"{path}: " + (dropdown.options.Count == 0 ? "no options" : string.Join(" | ", dropdown.options.Select((o, i) => i == dropdown.value ? $"[{o.text}]" : o.text))) + note;
            }
            if (t.name == "Dropdown List")
            {
                return $"{path}: list open, {((RectTransform)t).sizeDelta.y} high";
            }
            if (t.GetComponent<RawImage>() is RawImage image)
            {
                return $"{path}: " + (image.texture == null ? "no picture" : $"picture {image.texture.width}x{image.texture.height} {image.texture.name}".TrimEnd());
            }
            if (t.GetComponent<TMP_Text>() is TMP_Text label && !string.IsNullOrEmpty(label.text))
            {
                return $"{path}: {Clean(label.text)}";
            }
            return null;
        }

        /// <summary>
        /// Rich-text tags are styling, not words a person reads.
        /// </summary>
        private static string Clean(string text) => Regex.Replace(text, "<[^>]*>", "");
    }
}
