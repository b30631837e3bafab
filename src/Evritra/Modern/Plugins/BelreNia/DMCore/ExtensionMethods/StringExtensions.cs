namespace Evritra.Modern.Plugins.BelreNia.DMCore.ExtensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text after the last delimiter, or an empty string when there is none. For example,
        /// "a=b=\"c\"" after "=" gives "\"c\"".
        /// </summary>
        public static string AfterLast(this string s, string delimiter)
        {
            int index = s.LastIndexOf(delimiter, System.StringComparison.Ordinal);
            return index < 0 ? string.Empty : s.Substring(index + delimiter.Length);
        }
    }
}
