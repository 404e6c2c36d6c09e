/*
 * Holds an emoticon's name, image name, the text codes that produce it and a hidden flag.
 */
#region


#endregion

namespace Prireria.JiveTalk.View
{
    class Emoticon
    {

        private string[] texts;

        private string name;

        private string imageName;

        private bool hidden;

        /// <summary>
        /// The three-argument form makes a visible emoticon.
        /// </summary>
        public Emoticon(string name, string imageName, string[] texts) : this(name, imageName, texts, false) {}

        public Emoticon(string name, string imageName, string[] texts, bool hidden)
        {
            this.name = name;
            // The image name is stored with an em_ prefix, so smile becomes em_smile.
            this.imageName = "em_" + imageName;
            this.texts = texts;
            this.hidden = hidden;
        }

        public string ImageName
        {
            get { return imageName; }
        }

        public string[] Texts
        {
            get { return texts; }
        }

        public string Text
        {
            // The first code counts as the primary one; an empty array throws here.
            get { return texts[0]; }
        }

        public string Name
        {
            get { return name; }
        }

        public bool Hidden
        {
            get { return hidden; }
        }
    }
}
