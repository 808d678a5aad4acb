/*
 * Adds a fire-and-forget helper that lets a task run unawaited while still sending any exception
 * it ends with to the Unity log.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Prirarix.Runtime.Utils.Extensions
{
    public static class TaskExtensions
    {
        public static void Except(this Task task)
        {
            // Cancelled tasks are skipped; the method returns at once without waiting for the
            // task.
            task.ContinueWith(t =>
            {
                if (t.Exception != null)
                    Debug.LogException(t.Exception);
            }, TaskContinuationOptions.NotOnCanceled);
        }
    }
}
