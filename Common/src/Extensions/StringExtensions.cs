using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;

namespace Common.Extensions
{
    /// <summary>
    /// Null-safe string helpers: every method here takes a null string as empty.
    /// </summary>
    public static class StringExtensions
    {
        private static readonly char[] WordSeparators = { ' ', '\t', '\r', '\n', '-' };

        public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsNotNullOrWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

        public static string ToLowerTrim(this string value) => (value ?? string.Empty).Trim().ToLowerInvariant();

        public static string ToUpperTrim(this string value) => (value ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// Lower case with every white space removed, so "07700 900 123" equals "07700900123".
        /// </summary>
        public static string ToLowerTrimSpaces(this string value) => new string((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

        public static string SetDefaultWhenNull(this string value, string defaultValue) => value ?? defaultValue;

        /// <summary>
        /// The text with every occurrence of part taken out.
        /// </summary>
        public static string Remove(this string value, string part) => part.IsNullOrEmpty() ? value : value?.Replace(part, string.Empty);

        /// <summary>
        /// A blank value becomes a single space, so a bound text block keeps its line height.
        /// </summary>
        public static string EscapeBlank(this string value) => value.IsNullOrWhiteSpace() ? " " : value;

        /// <summary>
        /// Trims the text and capitalises its first letter, leaving the rest as written.
        /// </summary>
        public static string ToTitleFormat(this string value)
        {
            string text = (value ?? string.Empty).Trim();
            return text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
        }

        /// <summary>
        /// True when every word of words is one of this text's words, ignoring case. Words are
        /// split at white space and hyphens, so "Mary-Jane Ann" contains "jane" and "Ann Mary". A
        /// blank on either side never matches.
        /// </summary>
        public static bool ContainWords(this string value, string words)
        {
            if (value.IsNullOrWhiteSpace() || words.IsNullOrWhiteSpace())
            {
                return false;
            }

            var valueWords = value.ToLowerTrim().Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
            return words.ToLowerTrim().Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).All(w => valueWords.Contains(w));
        }

        /// <summary>
        /// True when any of the texts contains the words.
        /// </summary>
        public static bool ContainWords(this IEnumerable<string> values, string words) => values != null && values.Any(v => v.ContainWords(words));

        public static bool IsValidEmailAddress(this string value)
        {
            if (value.IsNullOrWhiteSpace())
            {
                return false;
            }

            string email = value.Trim();
            // MailAddress also accepts a display name such as "Ann <ann@x.example>", so the parsed
            // address must be the whole text, and the domain must have a dot.
            return MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.');
        }

        /// <summary>
        /// True for an absolute http or https address.
        /// </summary>
        public static bool IsValidUri(this string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
