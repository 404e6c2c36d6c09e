using System;
using System.Collections.Generic;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// One service's emoticon set and the scan that finds its codes in a text.
	/// </summary>
	internal class EmoticonPack
	{
		private Emoticon[] emoticons;

		public EmoticonPack(Emoticon[] emoticons)
		{
			this.emoticons = emoticons;
		}

		public Emoticon[] EmoticonsArray
		{
			get { return emoticons; }
		}

		/// <summary>
		/// The sections in text order, never overlapping and never null. At each position the
		/// first code in array order that starts there wins, and the scan goes on after it.
		/// </summary>
		public EmoticonSection[] scanForEmoticons(string text)
		{
			List<EmoticonSection> found = new List<EmoticonSection>();
			for(int i = 0; i < text.Length; i++)
			{
				EmoticonSection section = match(text, i);
				if(section == null) continue;
				found.Add(section);
				i = section.EndIndex - 1;
			}
			return found.ToArray();
		}

		private EmoticonSection match(string text, int start)
		{
			foreach(Emoticon e in emoticons)
			{
				foreach(string code in e.Texts)
				{
					// Ordinal and case-sensitive: the sets list each case they accept.
					if(String.CompareOrdinal(text, start, code, 0, code.Length) == 0)
						return new EmoticonSection(e, text, start, start + code.Length);
				}
			}
			return null;
		}
	}
}
