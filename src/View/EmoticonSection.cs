/*
 * Records one emoticon found in a text as a half-open character range, together with the emoticon
 * that matched.
 */
namespace Prireria.JiveTalk.View {
    internal class EmoticonSection {
        private Emoticon emoticon;
        private int startIndex;
        private int endIndex;
        private string text;

        public EmoticonSection(Emoticon emoticon, string text, int startIndex, int endIndex) {
            this.emoticon = emoticon;
            this.text = text;
            this.startIndex = startIndex;
            this.endIndex = endIndex;
        }

        public int StartIndex {
            get { return startIndex; }
        }

        public int EndIndex {
            get { return endIndex; }
        }

        public Emoticon Emoticon {
            get { return emoticon; }
        }

        /// <summary>
        /// Returns the characters from StartIndex up to but not including EndIndex, so in the text
        /// "hi :)" the range 3 to 5 gives ":)".
        /// </summary>
        public string GetAsText {
            get { return text.Substring(startIndex, endIndex - startIndex); }
        }
    }
}
