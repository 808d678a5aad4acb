/*
 * Wraps Application.platform so callers read the current runtime platform through one static
 * method.
 */
using UnityEngine;

namespace Prirarix.Runtime.Utils
{
    public static class RuntimePlatformUtils
    {
        public static RuntimePlatform GetRuntimePlatform()
        {
            return Application.platform;
        }
    }
}
