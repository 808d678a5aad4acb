namespace Atils.Runtime.Extensions
{
    /// <summary>
    /// Null-safe string checks and cutting.
    /// </summary>
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// The first length characters; the whole string when it is shorter, empty when length is
        /// not positive.
        /// </summary>
        public static string SubstringSafely(this string str, int length)
        {
            if (length <= 0)
            {
                return string.Empty;
            }

            return str.Length <= length ? str : str.Substring(0, length);
        }
    }
}
