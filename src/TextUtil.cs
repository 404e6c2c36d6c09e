/*
 * Escapes text for XML markup and offers null-or-empty string tests. The escaper replaces <, >, &,
 * double quote, tab, LF and CR with entity references. It walks the characters once, copying
 * unescaped runs in bulk and appending an entity for each special character. When nothing needed
 * escaping it returns the input string itself.
 */
using System;

namespace Prireria.JiveTalk
{
    public class TextUtil
    {
        /// <summary>
        /// Entity text appended in place of each special character. The numeric forms for tab, LF
        /// and CR keep those characters from being normalised to spaces when the text sits in an
        /// XML attribute value.
        /// </summary>
        private const string QUOTE_ENCODE   = "&quot;";
        private const string AMP_ENCODE     = "&amp;";
        private const string LT_ENCODE      = "&lt;";
        private const string GT_ENCODE      = "&gt;";
        private const string LF_ENCODE      = "&#xA;";
        private const string TAB_ENCODE     = "&#x9;";
        private const string CR_ENCODE      = "&#xD;";

        /// <summary>
        /// Returns null for null input. Example: for "a&lt;b" the loop copies "a", appends
        /// "&amp;lt;" and moves lastEmit to 2; the tail "b" is appended after the loop, giving
        /// "a&amp;lt;b".
        /// </summary>
        public static string EscapeForXML(string source)
        {
            if (source == null)
            {
                return null;
            }
            char[] chars = source.ToCharArray();
            char c;
            // lastEmit marks the first character not yet copied to temp. Each escape copies
            // chars[lastEmit..start) and then moves lastEmit past the escaped character.
            int start = 0, lastEmit = 0, end = chars.Length;
            System.Text.StringBuilder temp = new System.Text.StringBuilder(chars.Length);
            for (; start < end; start++)
            {
                c = chars[start];
                // Every handled character (tab, LF, CR, double quote, '&', '<', '>') has a code at
                // or below '>', so anything above it is copied later as part of a run.
                if (c > '>')
                {
                    continue;
                }
                if (c == '<')
                {
                    if (start > lastEmit)
                    { // append string
                        temp.Append(chars, lastEmit, start - lastEmit);
                    }
                    lastEmit = start + 1;

                    temp.Append(LT_ENCODE);
                    continue;
                }
                if (c == '>')
                {
                    if (start > lastEmit)
                    { // append string
                        temp.Append(chars, lastEmit, start - lastEmit);
                    }
                    lastEmit = start + 1;

                    temp.Append(GT_ENCODE);
                    continue;
                }
                if (c == '&')
                {
                    // A reference like "&#123;" with exactly three digits is kept as written; any
                    // other & becomes &amp;. "&#12;" is escaped.
                    if (!((end > start + 5)
                        && ('#' == chars[start + 1])
                        && Char.IsDigit(chars[start + 2])
                        && Char.IsDigit(chars[start + 3])
                        && Char.IsDigit(chars[start + 4])
                        && (';' == chars[start + 5])))
                    {
                        // end > start + 5 keeps chars[start + 5] inside the array, so a reference
                        // that ends the string, as in "x&#123;", still qualifies. A kept reference
                        // leaves lastEmit untouched and is copied with the surrounding run.
                        if (start > lastEmit)
                        { // append string
                            temp.Append(chars, lastEmit, start - lastEmit);
                        }
                        lastEmit = start + 1;

                        temp.Append(AMP_ENCODE);
                    }
                    continue;
                }
                if (c == '"')
                {
                    if (start > lastEmit)
                    { // append string
                        temp.Append(chars, lastEmit, start - lastEmit);
                    }
                    lastEmit = start + 1;

                    temp.Append(QUOTE_ENCODE);
                    continue;
                }
                if (c == '\t')
                {
                    if (start > lastEmit)
                    { // append string
                        temp.Append(chars, lastEmit, start - lastEmit);
                    }
                    lastEmit = start + 1;

                    temp.Append(TAB_ENCODE);
                    continue;
                }
                if (c == '\n')
                {
                    if (start > lastEmit)
                    { // append string
                        temp.Append(chars, lastEmit, start - lastEmit);
                    }
                    lastEmit = start + 1;

                    temp.Append(LF_ENCODE);
                    continue;
                }
                if (c == '\r')
                {
                    if (start > lastEmit)
                    { // append string
                        temp.Append(chars, lastEmit, start - lastEmit);
                    }
                    lastEmit = start + 1;

                    temp.Append(CR_ENCODE);
                    continue;
                }
            }
            // lastEmit stays 0 only when no character was replaced, since kept three-digit
            // references don't move it. The original string is then returned and temp is
            // discarded.
            if (lastEmit == 0)
            { // no escape chars found
                return source;
            }
            // Copies the run after the last escaped character; start equals end here.
            if (start > lastEmit)
            { // append string
                temp.Append(chars, lastEmit, start - lastEmit);
            }
            return temp.ToString();
        }

        /// <summary>
        /// True only for a non-null string with at least one character; isEmpty is its exact
        /// negation.
        /// </summary>
        public static bool isNotEmpty(string str)
        {
            return str != null && str.Length > 0;
        }
        public static bool isEmpty(string str)
        {
            return str == null || str.Length == 0;
        }    
    }
}
