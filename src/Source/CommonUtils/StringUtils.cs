using System.Text.RegularExpressions;

namespace CommonUtils
{
    public static class StringUtils
    {
        // '*' matches any run of characters and '?' any one character; the expression is not anchored,
        // so it also matches within a longer text
        public static string WildCardToRegex(string wildCard)
        {
            // Escaping comes first so other regex characters stay literal. For example, "a*.cat"
            // becomes "a.*\.cat".
            return Regex.Escape(wildCard).Replace(@"\*", ".*").Replace(@"\?", ".");
        }
    }
}
