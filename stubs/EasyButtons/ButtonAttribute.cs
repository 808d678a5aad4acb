// Stands in for the EasyButtons editor package: its attribute only adds buttons to the inspector,
// so at run time it does nothing.
using System;

namespace EasyButtons
{
    public enum ButtonMode
    {
        EnabledInPlayMode
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ButtonAttribute : Attribute
    {
        public ButtonMode Mode { get; set; }
    }
}
