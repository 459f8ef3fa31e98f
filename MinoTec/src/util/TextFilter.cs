namespace MinoTec.util
{
    using System.Linq;

    /// <summary>
    /// Filters the text typed or pasted as a sip login or a number.
    /// </summary>
    public static class TextFilter
    {
        /// <summary>
        /// Punctuation a login may hold besides letters and digits ('-' joins a PBX login's parts).
        /// </summary>
        private const string LoginPunctuation = "-_.";

        /// <summary>
        /// Characters a number may hold besides digits.
        /// </summary>
        private const string NumberSymbols = "+*#";

        /// <summary>
        /// True when every character may be part of a login.
        /// </summary>
        public static bool IsTextValidLogin(string text)
        {
            return text.All(IsLoginChar);
        }

        /// <summary>
        /// Keeps the characters that may be part of a login.
        /// </summary>
        public static string FilterNonValidCharsInLogin(string text)
        {
            return new string(text.Where(IsLoginChar).ToArray());
        }

        /// <summary>
        /// Keeps the digits, '+', '*' and '#' of a number, so "tel:+1 (555) 010-0001" gives
        /// "+15550100001".
        /// </summary>
        public static string FilterNonValidCharsInNumber(string text)
        {
            return new string(text.Where(c => char.IsDigit(c) || NumberSymbols.IndexOf(c) >= 0).ToArray());
        }

        /// <summary>
        /// True for a letter, a digit or the login's punctuation.
        /// </summary>
        private static bool IsLoginChar(char c)
        {
            return char.IsLetterOrDigit(c) || LoginPunctuation.IndexOf(c) >= 0;
        }
    }
}
