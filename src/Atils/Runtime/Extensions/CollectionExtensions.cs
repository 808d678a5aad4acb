namespace Atils.Runtime.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// A random element; the array must not be empty.
        /// </summary>
        public static T GetRandom<T>(this T[] array)
        {
            return array[UnityEngine.Random.Range(0, array.Length)];
        }
    }
}
