using UnityEngine;

namespace Atils.Runtime.Extensions
{
    public static class UnityObjectExtensions
    {
        /// <summary>
        /// Stops the coroutine if it runs and clears the reference.
        /// </summary>
        public static void KillCoroutine(this MonoBehaviour monoBehaviour, ref Coroutine coroutine)
        {
            if (coroutine != null)
            {
                monoBehaviour.StopCoroutine(coroutine);
                coroutine = null;
            }
        }

        /// <summary>
        /// Destroys the object unless it is already destroyed.
        /// </summary>
        public static void DestroySafely(this GameObject gameObject)
        {
            if (gameObject != null)
            {
                Object.Destroy(gameObject);
            }
        }
    }
}
