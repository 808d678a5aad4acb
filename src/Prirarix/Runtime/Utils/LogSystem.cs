/*
 * Wraps Unity's Debug log calls, prefixing each message with a green rich-text "[Network]" tag
 * that the Unity console shows in color.
 */
using UnityEngine;

namespace Prirarix.Runtime.Utils
{
    public static class LogSystem
    {   
        public static void Log(string message)
        {
            Debug.Log($"<color=green>[Network]</color> {message}");    
        }
        
        public static void LogWarning(string message)
        {
            Debug.LogWarning($"<color=green>[Network]</color> {message}");    
        }

        public static void LogError(string message)
        {
            Debug.LogError($"<color=green>[Network]</color> {message}");    
        }
    }
}
