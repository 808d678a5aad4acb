/*
 * Extension that escapes spaces and parentheses by putting two backslash characters before each,
 * so "My File (1)" becomes My\\ File\\ \\(1\\). Null, empty or whitespace input throws
 * ArgumentException.
 */
using System;
using Atils.Runtime.Extensions;

namespace Prirarix.Runtime.Utils
{
    public static class MacOSHelper
    {
        public static string FormatString(this string str)
        {
            if (str.IsNullOrEmptyOrWhiteSpace())
            {
                throw new ArgumentException("Argument cannot be null, empty or whitespace", nameof(str));
            }

            return str.Replace(" ", "\\\\ ")
                .Replace("(", "\\\\(")
                .Replace(")", "\\\\)");
        }
    }
}
