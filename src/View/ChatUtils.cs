using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;

namespace Prireria.JiveTalk.View
{
    /// <summary>
    /// Splits chat text into link, text and word items for display.
    /// </summary>
    public static class ChatUtils
    {
        /// <summary>
        /// Matched against the rich text element to determine if 
        /// it contains emoticons. - HUGE performance boost.
        /// </summary>
        public static bool MayContainEmoticon(string str)
        {
            // True for any of ( ) : ; = | anywhere in the string. This is a cheap pre-check: a
            // false result skips emoticon parsing, and false positives are expected.
            return emoticonRegex.IsMatch(str);
        }

        public static bool ContainsLink(string str)
        {
            return urlRegex.IsMatch(str) ||
                emailRegex.IsMatch(str) ||
                phoneRegex.IsMatch(str);
        }

        /// <summary>
        /// Returns items that cover the text in order: text segments between links, and the links
        /// themselves. When matches start at the same index, email wins over URL, and URL over
        /// phone.
        /// </summary>
        public static List<ChatMessageItem> GetTextLinks(string text)
        {
            List<ChatMessageItem> retval = new List<ChatMessageItem>();
            Match url = urlRegex.Match(text);
            Match email = emailRegex.Match(text);
            Match phone = phoneRegex.Match(text);

            int index = 0;
            int previousMatchIndex = 0;
            while (index < text.Length)
            {
                // find the current closest match...
                // basically walk through all three as one big string.
                int urlMatch = (url.Success) ? url.Index : Int32.MaxValue; ;
                int emailMatch = (email.Success) ? email.Index : Int32.MaxValue;
                int phoneMatch = (phone.Success) ? phone.Index : Int32.MaxValue;

                // The earliest pending match wins; Int32.MaxValue marks a pattern with no match
                // left.
                index = Math.Min(urlMatch, Math.Min(emailMatch, phoneMatch));
                if (index == Int32.MaxValue) // no more links, break out
                    break;

                // if there is some text before this link, encapsulate it
                if (previousMatchIndex < index)
                    retval.Add(GetTextSegment(text, previousMatchIndex, index - previousMatchIndex));

                ChatMessageLink link = new ChatMessageLink();
                if (index == emailMatch) // Email matched
                {
                    link.Item = text.Substring(index, email.Length);
                    link.Type = ChatMessageLink.TYPE_EMAIL;
                }
                else if (index == urlMatch)
                {
                    link.Item = text.Substring(index, url.Length);
                    link.Type = ChatMessageLink.TYPE_URL;
                }
                else
                {
                    // Phone number matched
                    link.Item = text.Substring(index, phone.Length);
                    link.Type = ChatMessageLink.TYPE_PHONE;
                }

                link.Size = DisplayUtils.MeasureString((string)link.Item, Fonts.font_chatLink);
                retval.Add(link);
                // Continues after the link, so a match from another pattern that starts inside it
                // is dropped by the searches below.
                index += ((string)link.Item).Length;
                previousMatchIndex = index;

                //iterate to the next match of whichever matched
                if (url.Success)
                    url = urlRegex.Match(text, index);
                if (email.Success)
                    email = emailRegex.Match(text, index);
                if (phone.Success)
                    phone = phoneRegex.Match(text, index);
            }

            // there is still some non-link text to encapsulate
            if (previousMatchIndex < text.Length)
                retval.Add(GetTextSegment(text, previousMatchIndex, text.Length - previousMatchIndex));

            return retval;
        }

        public static ChatMessageItem GetTextSegment(string text, int start, int length)
        {
            string txt = text.Substring(start, length);
            return new ChatMessageText(txt);
        }

        /// <summary>
        /// Each '\n' ends a line, and the last word of a line is marked BreakLineAfter. An empty
        /// line becomes a single one-space item built with true.
        /// </summary>
        public static List<ChatMessageItem> GetWordsFromTextSegment(string str)
        {
            List<ChatMessageItem> retval = new List<ChatMessageItem>();

            while (str.IndexOf("\n") != -1)
            {
                string line = str.Split('\n')[0];
                string endline = line + '\n';

                str = str.Remove(0, endline.Length);
                if (line.Length == 0)
                {
                    retval.Add(new ChatMessageText(" ", true));
                }
                else
                {
                    List<ChatMessageItem> list = SplitWhitespace(line);
                    // The line is non-empty here, so SplitWhitespace returned at least one item.
                    list[list.Count - 1].BreakLineAfter = true;
                    retval.AddRange(list);
                }
            }

            if (str.Length != 0)
                retval.AddRange(SplitWhitespace(str));

            return retval;
        }


        /// <summary>
        /// Each word keeps its trailing space; for example, "hi there" gives "hi " and "there".
        /// Measuring at Int32.MaxValue width keeps the measured text from wrapping.
        /// </summary>
        private static List<ChatMessageItem> SplitWhitespace(string str)
        {
            List<ChatMessageItem> retval = new List<ChatMessageItem>();

            while (str.IndexOf(" ") != -1)
            {
                string word = str.Substring(0, str.IndexOf(" ") + 1);

                retval.Add(new ChatMessageText(word, 
                        DisplayUtils.MeasureString(word, Fonts.font_chatText, Int32.MaxValue)));

                str = str.Remove(0, word.Length);
            }

            if (str.Length != 0)
                retval.Add(new ChatMessageText(str, 
                    DisplayUtils.MeasureString(str, Fonts.font_chatText, Int32.MaxValue)));

            return retval;
        }

        /// <summary>
        /// RegEx code to match a URL string.
        /// http://snippets.dzone.com/posts/show/1127
        /// </summary>
        private static string urlPattern = @"((https|http|ftp):\/\/)?([a-z]([a-z0-9\-_]*\.)+)([a-z]([a-z0-9\-_]*\.)+)[^ ]+";
        /// <summary>
        /// RegEx code to match an email address
        /// http://www.codeguru.com/csharp/csharp/cs_misc/webserviceclients/article.php/c7619/
        /// </summary>
        private static string emailPattern = @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)";
        /// <summary>
        /// RegEx to match phone numbers, which may have several different forms, including
        /// middle seperators of ' ', '-', and '.' and may be seperated by parenthesis.
        /// Also includes extensions, denoted by 'x', 'ext', etc. 
        /// Plus (+) country code prefixes, such as USA: +1 are supported.
        /// (in C#'s quoted string, '\d' is interpreted as a '\', 'd' -- '\' needs to be quoted too)
        /// </summary>
        private static string phonePattern = "((\\+\\d{1,3}(-| |\\.)?\\(?\\d\\)?(-| |\\.)?\\d{1,5})|(\\(?\\d{2,6}\\)?))(-| |\\.)?(\\d{3,4})(-| |\\.)?(\\d{4})(( x| ext)\\d{1,5}){0,1}";

        /// <summary>
        /// The URL pattern needs two dotted label groups and then runs to the next space.
        /// IgnoreCase lets uppercase schemes and hosts match.
        /// </summary>
        private static Regex urlRegex = new Regex(urlPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex emailRegex = new Regex(emailPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex phoneRegex = new Regex(phonePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Emoticons
        private static string emoticonPattern = @"[():;=\|]";
        /// <summary>
        /// The pattern has no letters, so it needs no case option.
        /// </summary>
        private static Regex emoticonRegex = new Regex(emoticonPattern, RegexOptions.Compiled);

        public static char[] punctuationBreaks = new char[] { '.', '?', '!', ',', '-', ':', ';', '+' };
    }
}
