/*
 * Picks a per-service table of emoticon codes and scans chat text with it. Each service key
 * selects one static EmoticonPack, built once from a static Emoticon array, and scanForEmoticons
 * hands the text to that pack's own scanner, returning its EmoticonSection results unchanged.
 * Every Emoticon pairs a display name and a lowercase key with the text codes that stand for it.
 * The keys repeat across tables, so one picture can answer to different codes for each service.
 * All state is static, is never reassigned within this class, and works only because the arrays
 * are built before the packs that read them.
 */
using System;
using Prireria;

namespace Prireria.JiveTalk.View
{
	/// <summary>
	/// Holds only static data and static methods, and nothing here creates an instance. Static
	/// initializers run in the order the fields appear, which is why QUOTE comes before the msim
	/// table and the pack fields come last.
	/// </summary>
	class Emoticons
	{
		/// <summary>
		/// Maps a service key to its pack by exact, case-sensitive ordinal comparison, so "AIM" or
		/// " aim" fall through to ALL_PACK. Equals is called on the literal rather than on service,
		/// so a null service returns ALL_PACK instead of throwing. The same pack instance comes
		/// back on every call, so all callers share it.
		/// </summary>
		public static EmoticonPack GetEmoticonPack(String service)
		{
			// Checks run in sequence and the first match returns. The literals are distinct, so at
			// most one can match.
			if ("aim".Equals(service))
				return AIM_PACK;
			if ("gtalk".Equals(service))
				return GTALK_PACK;
			// icq has no table of its own and reuses the aim pack, so both keys recognise exactly
			// the same codes.
			if ("icq".Equals(service))
				return AIM_PACK;
			if ("msn".Equals(service))
				return MSN_PACK;
			if ("yahoo".Equals(service))
				return YAHOO_PACK;
			// msim selects the tag-based table, which lists no punctuation codes such as :).
			if ("msim".Equals(service))
				return MSIM_PACK;
			// Any key not listed above, including null or the empty string, gets the combined
			// fallback table.
			return ALL_PACK;
		}

		/// <summary>
		/// Resolves the pack the same way GetEmoticonPack does and returns that pack's scan of
		/// text. An unknown service is therefore scanned against the combined table rather than
		/// rejected.
		/// </summary>
		public static EmoticonSection[] scanForEmoticons(String text, String service)
		{
			// No check on text happens here, so whatever the pack's scanner does with null or
			// empty input is what the caller gets.
			return GetEmoticonPack(service).scanForEmoticons(text);
		}


		/// <summary>
		/// Must stay declared above MSIM_EMOTICONS. Static fields initialize top to bottom, and if
		/// this came later it would still be null when the msim codes are built. String
		/// concatenation treats null as empty, so the first code would become &lt;i n=bigsmile/&gt;
		/// with no quotes.
		/// </summary>
		private static String QUOTE = "\"";

		/// <summary>
		/// Codes here are whole inline tags rather than typed punctuation; the first entry's code
		/// is the text &lt;i n="bigsmile"/&gt;. The first argument repeats the tag's n value, and
		/// the second is the key shared with the other tables. So the happi tag carries "smile",
		/// winc carries "wink", worried carries "frown" and scared carries "surprise", lining them
		/// up with the punctuation codes elsewhere. No entry here passes the fourth constructor
		/// argument.
		/// </summary>
		private static Emoticon[] MSIM_EMOTICONS = new Emoticon[]
		{
		   new Emoticon("bigsmile", "big_smile",  new String[]{ "<i n=" + QUOTE + "bigsmile"  + QUOTE + "/>" }),
		   new Emoticon("growl", "growl",  new String[]{ "<i n=" + QUOTE + "growl"  + QUOTE + "/>" }),
		   new Emoticon("mad", "mad",  new String[]{ "<i n=" + QUOTE + "mad"  + QUOTE + "/>" }),
		   new Emoticon("scared", "surprise",  new String[]{ "<i n=" + QUOTE + "scared"  + QUOTE + "/>" }),
		   new Emoticon("tongue", "tongue",  new String[]{ "<i n=" + QUOTE + "tongue"  + QUOTE + "/>" }),
		   new Emoticon("devil", "devil",  new String[]{ "<i n=" + QUOTE + "devil"  + QUOTE + "/>" }),
		   new Emoticon("happi", "smile",  new String[]{ "<i n=" + QUOTE + "happi"  + QUOTE + "/>" }),
		   new Emoticon("messed", "wink_tongue",  new String[]{ "<i n=" + QUOTE + "messed"  + QUOTE + "/>" }),
		   new Emoticon("sidefrown", "sidefrown",  new String[]{ "<i n=" + QUOTE + "sidefrown"  + QUOTE + "/>" }),
		   new Emoticon("upset", "upset",  new String[]{ "<i n=" + QUOTE + "upset"  + QUOTE + "/>" }),
		   new Emoticon("frazzled", "frazzled",  new String[]{ "<i n=" + QUOTE + "frazzled"  + QUOTE + "/>" }),
		   new Emoticon("heart", "heart",  new String[]{ "<i n=" + QUOTE + "heart"  + QUOTE + "/>" }),
		   new Emoticon("nerd", "nerd",  new String[]{ "<i n=" + QUOTE + "nerd"  + QUOTE + "/>" }),
		   new Emoticon("sinister", "sinister",  new String[]{ "<i n=" + QUOTE + "sinister"  + QUOTE + "/>" }),
		   new Emoticon("winc", "wink",  new String[]{ "<i n=" + QUOTE + "winc"  + QUOTE + "/>" }),
		   new Emoticon("geek", "geek",  new String[]{ "<i n=" + QUOTE + "geek"  + QUOTE + "/>" }),
		   new Emoticon("laugh", "laugh",  new String[]{ "<i n=" + QUOTE + "laugh"  + QUOTE + "/>" }),
		   new Emoticon("oops", "oops",  new String[]{ "<i n=" + QUOTE + "oops"  + QUOTE + "/>" }),
		   new Emoticon("smirk", "smirk",  new String[]{ "<i n=" + QUOTE + "smirk"  + QUOTE + "/>" }),
		   new Emoticon("worried", "frown",  new String[]{ "<i n=" + QUOTE + "worried"  + QUOTE + "/>" }),
		   new Emoticon("googles", "googles",  new String[]{ "<i n=" + QUOTE + "googles"  + QUOTE + "/>" }),
		   new Emoticon("mohawk", "mohawk",  new String[]{ "<i n=" + QUOTE + "mohawk"  + QUOTE + "/>" }),
		   new Emoticon("pirate", "pirate",  new String[]{ "<i n=" + QUOTE + "pirate"  + QUOTE + "/>" }),
		   new Emoticon("straight", "straight_faced",  new String[]{ "<i n=" + QUOTE + "straight"  + QUOTE + "/>" }),
		   new Emoticon("kiss", "kiss",  new String[]{ "<i n=" + QUOTE + "kiss"  + QUOTE + "/>" }), 

		};

		/// <summary>
		/// Table for gtalk. Codes that begin other codes sit in later entries: Laugh with :)) comes
		/// before Smile with :), Big Grin's :DD before Grin's :D, and Hug's &gt;:D&lt; before
		/// Evil's &gt;:D. Whether that order matters depends on how EmoticonPack scans, so check
		/// that before reordering. Compared with the other tables, this one adds ;^) to Wink and
		/// &lt;3 to Heart, and it sets the fourth constructor argument to true on many entries.
		/// </summary>
		private static Emoticon[] GTALK_EMOTICONS = new Emoticon[]
        {
            new Emoticon("Laugh", "laugh", new String[]{ ":))" }, true),
			new Emoticon("Rolling Laugh", "rolling_laugh", new String[]{ "=))" }, true),
			new Emoticon("Hug", "hug", new String[]{ ">:D<" }, true),
            new Emoticon("Cry", "crying", new String[]{ ":'(", ":((", ":'-(" } ),
			new Emoticon("Smile", "smile", new String[]{ ":-)", ":)" }),
			new Emoticon("Wink", "wink", new String[]{ ";-)", ";)", ";^)" }),
			new Emoticon("Frown", "frown", new String[]{ ":-(", ":(" }),
			new Emoticon("Big Grin", "big_smile", new String[]{ ":DD", ":-DD" },true),
			new Emoticon("Grin", "grin", new String[]{ ":-D", ":D" }),
            new Emoticon("Beer", "beer", new String[]{ "(B)", "(b)" }, true),
            new Emoticon("Cocktail", "cocktail", new String[]{ "(D)", "(d)" }, true),
            new Emoticon("Coffee", "coffee", new String[]{ "(C)", "(c)" }, true),
            new Emoticon("Rose", "rose", new String[]{ "(F)", "(f)" }, true),
            new Emoticon("Wilted Rose", "wilted_rose", new String[]{ "(W)", "(w)" }, true),
			new Emoticon("Wink & Tongue", "wink_tongue", new String[]{ ";-p", ";-P", ";P", ";p" }, true),
			new Emoticon("Grinning Wink", "grinning_wink", new String[]{ ";-D", ";D" }, true),
			new Emoticon("Tongue", "tongue", new String[]{ ":-p", ":-P", ":p", ":P" }),
			new Emoticon("Shout / Angry", "shouting", new String[]{ ">:o", ":@", ">:O", ">:-O", ">:-o", ":-@", ">:-@", ">:@", ">:-V", ">:V", ":-V", ":V" }, true),
			new Emoticon("Mad", "mad", new String[]{ ">:(", ">:-(" }, true),
            new Emoticon("Excuse Me", "blasphemy", new String[]{ ":-%", ":%" }, true),
            new Emoticon("Blushing", "blushing", new String[]{ ":-]", ":\">",  ":]", ":-`" }, true),
			new Emoticon("Confused", "confused", new String[]{ ":-/", ":S", ":s", ":-?", ":-S", ":?", ":-s" }),
			new Emoticon("Smirk", "smirk", new String[]{ ":->", ":>" }, true),
			new Emoticon("Straight Face", "straight_faced", new String[]{ ":-|", ":|", ":-I", ":I" }),
			new Emoticon("Cool", "cool", new String[]{ "B-)", "8-)", "(h)", "(H)", "8)", "B)" }),
			new Emoticon("Embarrassed", "embarrassed", new String[]{ ":-[", ":$" }, true),
			new Emoticon("Evil", "evil", new String[]{ ">:D", ">:-D" }, true),
			new Emoticon("Surprise", "surprise", new String[]{ ":-o", "=-O", ":-O",  ":o", ":O", "=-o" }),
			new Emoticon("Grimmace", "grimmace", new String[]{ "x-(", "X-(", "x(", "X(" }),
			new Emoticon("Angel / Innocent", "innocent", new String[]{ "O:-)", "(A)", "(a)", "o:)", "o:-)", "O:)" }, true),
			new Emoticon("Kiss", "kiss", new String[]{ ":-*", "(K)", ":*", "(k)" }, true),
			new Emoticon("Lips Are Sealed", "lips_are_sealed", new String[]{ ":-X", ":-#" }, true),
			new Emoticon("Mischievous", "mischievous", new String[]{ ">:)", ">:-)" }, true),
			new Emoticon("Money Mouth", "money_mouth", new String[]{ ":-$" }),
			new Emoticon("Not Amused", "not_amused", new String[]{ ">:|", ">:-|", ">:-I", ">:I" }, true),
			new Emoticon("Oops", "oops", new String[]{ ":-!", ":!" }, true),
			new Emoticon("Sleeping", "sleeping", new String[]{ "|-)", "I-)", "|-|", "I-|", "|-I", "|-*", "|-." }, true),
			new Emoticon("Undecided", "undecided", new String[]{ ":-\\", ":\\" }, true),
			new Emoticon("Heart", "heart", new String[]{ "<3", "(l)", ":x", "(L)", ":X"}),
			new Emoticon("Broken Heart", "heart_broken", new String[]{ "(u)", "=((", "(U)" }, true),
			new Emoticon("Thumbs Up", "thumbs_up", new String[]{ "(y)", "(Y)" }, true),
			new Emoticon("Thumbs Down", "thumbs_down", new String[]{ "(n)", "(N)" }, true),
			new Emoticon("High Five / Clap", "clap", new String[]{ "(h5)", "=D>", "(H5)" }, true),
			new Emoticon("Fingers Crossed", "cross_fingers", new String[]{ "(yn)", "(YN)", "(Yn)", "(yN)" }, true)
        };

        /// <summary>
        /// Table for yahoo. It has no Shout entry, so :@ and &gt;:O are not among its codes, and
        /// the x-( family is filed as Angry under the "shouting" key rather than under "grimmace".
        /// :-$ belongs to Lips Are Sealed, there is no Money Mouth entry, and Cry lists :(( first.
        /// Several entries that pass true in the gtalk table, such as Laugh, Hug and Smirk, omit it
        /// here.
        /// </summary>
        private static Emoticon[] YAHOO_EMOTICONS = new Emoticon[]
        {
            new Emoticon("Laugh", "laugh", new String[]{ ":))" }),
			new Emoticon("Rolling Laugh", "rolling_laugh", new String[]{ "=))" }),
			new Emoticon("Hug", "hug", new String[]{ ">:D<" }),
            new Emoticon("Cry", "crying", new String[]{ ":((", ":'(", ":'-(" } ),
			new Emoticon("Smile", "smile", new String[]{ ":-)", ":)" }),
			new Emoticon("Wink", "wink", new String[]{ ";-)", ";)" }),
			new Emoticon("Frown", "frown", new String[]{ ":-(", ":(" }),
			new Emoticon("Big Grin", "big_smile", new String[]{ ":DD", ":-DD" },true),
			new Emoticon("Grin", "grin", new String[]{ ":-D", ":D" }),
            new Emoticon("Beer", "beer", new String[]{ "(B)", "(b)" }, true),
            new Emoticon("Cocktail", "cocktail", new String[]{ "(D)", "(d)" }, true),
            new Emoticon("Coffee", "coffee", new String[]{ "(C)", "(c)" }, true),
            new Emoticon("Rose", "rose", new String[]{ "(F)", "(f)" }, true),
            new Emoticon("Wilted Rose", "wilted_rose", new String[]{ "(W)", "(w)" }, true),
			new Emoticon("Wink & Tongue", "wink_tongue", new String[]{ ";-p", ";-P", ";P", ";p" }, true),
			new Emoticon("Grinning Wink", "grinning_wink", new String[]{ ";-D", ";D" }, true),
			new Emoticon("Tongue", "tongue", new String[]{ ":-p", ":-P", ":p", ":P" }),
			new Emoticon("Mad", "mad", new String[]{ ">:(", ">:-(" }, true),
            new Emoticon("Excuse Me", "blasphemy", new String[]{ ":-%", ":%" }, true),
            new Emoticon("Blushing", "blushing", new String[]{ ":\">", ":-]", ":]", ":-`" }),
			new Emoticon("Confused", "confused", new String[]{ ":-/", ":S", ":s", ":-?", ":-S", ":?", ":-s" }),
			new Emoticon("Smirk", "smirk", new String[]{ ":->", ":>" }),
			new Emoticon("Straight Face", "straight_faced", new String[]{ ":-|", ":|", ":-I", ":I" }),
			new Emoticon("Cool", "cool", new String[]{ "B-)", "8-)", "(h)", "(H)", "8)", "B)" }),
			new Emoticon("Embarrassed", "embarrassed", new String[]{ ":-[", ":$" }, true),
			new Emoticon("Evil", "evil", new String[]{ ">:D", ">:-D" }, true),
			new Emoticon("Surprise", "surprise", new String[]{ ":-O", "=-O", ":-o", ":o", ":O", "=-o" }),
			new Emoticon("Angry", "shouting", new String[]{ "x-(", "X-(", "x(", "X(" }),
			new Emoticon("Angel / Innocent", "innocent", new String[]{ "O:-)", "(A)", "(a)", "o:)", "o:-)", "O:)" }),
			new Emoticon("Kiss", "kiss", new String[]{ ":-*", "(K)", ":*", "(k)" }),
			new Emoticon("Lips Are Sealed", "lips_are_sealed", new String[]{ ":-$", ":-#" }),
			new Emoticon("Mischievous", "mischievous", new String[]{ ">:)", ">:-)" }, true),
			new Emoticon("Not Amused", "not_amused", new String[]{ ">:|", ">:-|", ">:-I", ">:I" }, true),
			new Emoticon("Oops", "oops", new String[]{ ":-!", ":!" }, true),
			new Emoticon("Sleeping", "sleeping", new String[]{ "|-)", "I-)", "|-|", "I-|", "|-I", "|-*", "|-." }),
			new Emoticon("Undecided", "undecided", new String[]{ ":-\\", ":\\" }),
			new Emoticon("Heart", "heart", new String[]{ ":x", "(l)", "(L)", ":X"}),
			new Emoticon("Broken Heart", "heart_broken", new String[]{ "=((", "(u)", "(U)" }),
			new Emoticon("Thumbs Up", "thumbs_up", new String[]{ "(y)", "(Y)" }, true),
			new Emoticon("Thumbs Down", "thumbs_down", new String[]{ "(n)", "(N)" }, true),
			new Emoticon("High Five / Clap", "clap", new String[]{ "(h5)", "=D>", "(H5)" }, true),
			new Emoticon("Fingers Crossed", "cross_fingers", new String[]{ "(yn)", "(YN)", "(Yn)", "(yN)" }, true)
        };

        /// <summary>
        /// Table for msn. It uses the same keys as the gtalk table but lacks ;^) and &lt;3. Beer,
        /// Cocktail, Coffee, Rose, Wilted Rose, the two thumbs, High Five and Fingers Crossed omit
        /// the fourth argument. Code order within several entries also differs: Cool starts with
        /// (h), Kiss with (K) and Embarrassed with :$.
        /// </summary>
        private static Emoticon[] MSN_EMOTICONS = new Emoticon[]
        {
            new Emoticon("Laugh", "laugh", new String[]{ ":))" }, true),
			new Emoticon("Rolling Laugh", "rolling_laugh", new String[]{ "=))" }, true),
			new Emoticon("Hug", "hug", new String[]{ ">:D<" }, true),
            new Emoticon("Cry", "crying", new String[]{ ":'(", ":((", ":'-(" } ),
			new Emoticon("Smile", "smile", new String[]{ ":-)", ":)" }),
			new Emoticon("Wink", "wink", new String[]{ ";-)", ";)" }),
			new Emoticon("Frown", "frown", new String[]{ ":-(", ":(" }),
			new Emoticon("Big Grin", "big_smile", new String[]{ ":DD", ":-DD" },true),
			new Emoticon("Grin", "grin", new String[]{ ":-D", ":D" }),
            new Emoticon("Beer", "beer", new String[]{ "(B)", "(b)" }),
            new Emoticon("Cocktail", "cocktail", new String[]{ "(D)", "(d)"} ),
            new Emoticon("Coffee", "coffee", new String[]{ "(C)", "(c)" }),
            new Emoticon("Rose", "rose", new String[]{ "(F)", "(f)" }),
            new Emoticon("Wilted Rose", "wilted_rose", new String[]{ "(W)", "(w)" }),
			new Emoticon("Wink & Tongue", "wink_tongue", new String[]{ ";-p", ";-P", ";P", ";p" }, true),
			new Emoticon("Grinning Wink", "grinning_wink", new String[]{ ";-D", ";D" }, true),
			new Emoticon("Tongue", "tongue", new String[]{ ":-p", ":-P", ":p", ":P" }),
			new Emoticon("Shout / Angry", "shouting", new String[]{ ":@", ">:o", ">:O", ">:-O", ">:-o", ":-@", ">:-@", ">:@", ">:-V", ">:V", ":-V", ":V" }),
			new Emoticon("Mad", "mad", new String[]{ ">:(", ">:-(" }, true),
            new Emoticon("Excuse Me", "blasphemy", new String[]{ ":-%", ":%" }, true),
            new Emoticon("Blushing", "blushing", new String[]{ ":-]", ":\">",  ":]", ":-`" }, true),
			new Emoticon("Confused", "confused", new String[]{ ":S", ":s", ":-/", ":-?", ":-S", ":?", ":-s" }),
			new Emoticon("Smirk", "smirk", new String[]{ ":->", ":>" }, true),
			new Emoticon("Straight Face", "straight_faced", new String[]{ ":-|", ":|", ":-I", ":I" }),
			new Emoticon("Cool", "cool", new String[]{ "(h)", "8-)", "B-)", "(H)", "8)", "B)" }),
			new Emoticon("Embarrassed", "embarrassed", new String[]{ ":$", ":-[" }),
			new Emoticon("Evil", "evil", new String[]{ ">:D", ">:-D" }, true),
			new Emoticon("Surprise", "surprise", new String[]{ ":-o", "=-O", ":-O",  ":o", ":O", "=-o" }),
			new Emoticon("Grimmace / Angry", "grimmace", new String[]{ "x-(", "X-(", "x(", "X(" }, true),
			new Emoticon("Angel / Innocent", "innocent", new String[]{ "(A)", "O:-)", "(a)", "o:)", "o:-)", "O:)" }),
			new Emoticon("Kiss", "kiss", new String[]{ "(K)", ":-*", ":*", "(k)" }),
			new Emoticon("Lips Are Sealed", "lips_are_sealed", new String[]{ ":-#", ":-X" }),
			new Emoticon("Mischievous", "mischievous", new String[]{ ">:)", ">:-)" }, true),
			new Emoticon("Money Mouth", "money_mouth", new String[]{ ":-$" }),
			new Emoticon("Not Amused", "not_amused", new String[]{ ">:|", ">:-|", ">:-I", ">:I" }, true),
			new Emoticon("Oops", "oops", new String[]{ ":-!", ":!" }, true),
			new Emoticon("Sleeping", "sleeping", new String[]{ "|-)", "I-)", "|-|", "I-|", "|-I", "|-*", "|-." }),
			new Emoticon("Undecided", "undecided", new String[]{ ":-\\", ":\\" }, true),
			new Emoticon("Heart", "heart", new String[]{ "(l)", ":x", "(L)", ":X"}),
			new Emoticon("Broken Heart", "heart_broken", new String[]{ "(u)", "=((", "(U)" }),
			new Emoticon("Thumbs Up", "thumbs_up", new String[]{ "(y)", "(Y)" }),
			new Emoticon("Thumbs Down", "thumbs_down", new String[]{ "(n)", "(N)" }),
			new Emoticon("High Five / Clap", "clap", new String[]{ "(h5)", "=D>", "(H5)" }),
			new Emoticon("Fingers Crossed", "cross_fingers", new String[]{ "(yn)", "(YN)", "(Yn)", "(yN)" })
        };

        /// <summary>
        /// Table for aim, also served for icq. Unlike the gtalk and msn tables it has no Mad entry,
        /// so &gt;:( and &gt;:-( are not among its codes. Confused, Straight Face and Heart pass
        /// true here, though not in those two tables.
        /// </summary>
        private static Emoticon[] AIM_EMOTICONS = new Emoticon[]
        {
            new Emoticon("Laugh", "laugh", new String[]{ ":))" }, true),
			new Emoticon("Rolling Laugh", "rolling_laugh", new String[]{ "=))" }, true),
			new Emoticon("Hug", "hug", new String[]{ ">:D<" }, true),
            new Emoticon("Cry", "crying", new String[]{ ":'(", ":((", ":'-(" } ),
			new Emoticon("Smile", "smile", new String[]{ ":-)", ":)" }),
			new Emoticon("Wink", "wink", new String[]{ ";-)", ";)" }),
			new Emoticon("Frown", "frown", new String[]{ ":-(", ":(" }),
			new Emoticon("Big Grin", "big_smile", new String[]{ ":DD", ":-DD" },true),
			new Emoticon("Grin", "grin", new String[]{ ":-D", ":D" }),
            new Emoticon("Beer", "beer", new String[]{ "(B)", "(b)" }, true),
            new Emoticon("Cocktail", "cocktail", new String[]{ "(D)", "(d)" }, true),
            new Emoticon("Coffee", "coffee", new String[]{ "(C)", "(c)" }, true),
            new Emoticon("Rose", "rose", new String[]{ "(F)", "(f)" }, true),
            new Emoticon("Wilted Rose", "wilted_rose", new String[]{ "(W)", "(w)" }, true),
			new Emoticon("Wink & Tongue", "wink_tongue", new String[]{ ";-p", ";-P", ";P", ";p" }, true),
			new Emoticon("Grinning Wink", "grinning_wink", new String[]{ ";-D", ";D" }, true),
			new Emoticon("Tongue", "tongue", new String[]{ ":-p", ":-P", ":p", ":P" }),
			new Emoticon("Shout / Angry", "shouting", new String[]{ ">:o",  ":@", ">:O", ">:-O", ">:-o", ":-@", ">:-@", ">:@", ">:-V", ">:V", ":-V", ":V" }),
            new Emoticon("Excuse Me", "blasphemy", new String[]{ ":-%", ":%" }, true),
            new Emoticon("Blushing", "blushing", new String[]{ ":-]", ":\">", ":]", ":-`" }, true),
			new Emoticon("Confused", "confused", new String[]{ ":S", ":s", ":-/", ":-?", ":-S", ":?", ":-s" }, true),
			new Emoticon("Smirk", "smirk", new String[]{ ":->", ":>" }, true),
			new Emoticon("Straight Face", "straight_faced", new String[]{ ":-|", ":|", ":-I", ":I" }, true),
			new Emoticon("Cool", "cool", new String[]{ "8-)", "(h)", "B-)", "(H)", "8)", "B)" }),
			new Emoticon("Embarrassed", "embarrassed", new String[]{ ":-[", ":$" }),
			new Emoticon("Evil", "evil", new String[]{ ">:D", ">:-D" }, true),
			new Emoticon("Surprise", "surprise", new String[]{ "=-O", ":-o", ":-O", ":o", ":O", "=-o" }),
			new Emoticon("Grimmace / Angry", "grimmace", new String[]{ "x-(", "X-(", "x(", "X(" }, true),
			new Emoticon("Angel / Innocent", "innocent", new String[]{ "O:-)", "(A)", "(a)", "o:)", "o:-)", "O:)" }),
			new Emoticon("Kiss", "kiss", new String[]{ ":-*", "(K)", ":*", "(k)" }),
			new Emoticon("Lips Are Sealed", "lips_are_sealed", new String[]{ ":-X", ":-#" }),
			new Emoticon("Mischievous", "mischievous", new String[]{ ">:)", ">:-)" }, true),
			new Emoticon("Money Mouth", "money_mouth", new String[]{ ":-$" }),
			new Emoticon("Not Amused", "not_amused", new String[]{ ">:|", ">:-|", ">:-I", ">:I" }, true),
			new Emoticon("Oops", "oops", new String[]{ ":-!", ":!" }),
			new Emoticon("Sleeping", "sleeping", new String[]{ "|-)", "I-)", "|-|", "I-|", "|-I", "|-*", "|-." }, true),
			new Emoticon("Undecided", "undecided", new String[]{ ":-\\", ":\\" }),
			new Emoticon("Heart", "heart", new String[]{ "(l)", ":x", "(L)", ":X"}, true),
			new Emoticon("Broken Heart", "heart_broken", new String[]{ "(u)", "=((", "(U)" }, true),
			new Emoticon("Thumbs Up", "thumbs_up", new String[]{ "(y)", "(Y)" }, true),
			new Emoticon("Thumbs Down", "thumbs_down", new String[]{ "(n)", "(N)" }, true),
			new Emoticon("High Five / Clap", "clap", new String[]{ "(h5)", "=D>", "(H5)" }, true),
			new Emoticon("Fingers Crossed", "cross_fingers", new String[]{ "(yn)", "(YN)", "(Yn)", "(yN)" }, true)
        };

        /// <summary>
        /// Fallback table for every other service key, including null. It uses the same keys as the
        /// aim table and likewise has no Mad entry. It passes the fourth argument only on Beer,
        /// Cocktail, Coffee, Rose and Wilted Rose.
        /// </summary>
        private static Emoticon[] ALL_EMOTICONS = new Emoticon[]
        {
            new Emoticon("Laugh", "laugh", new String[]{ ":))" }),
			new Emoticon("Rolling Laugh", "rolling_laugh", new String[]{ "=))" }),
			new Emoticon("Hug", "hug", new String[]{ ">:D<" }),
            new Emoticon("Cry", "crying", new String[]{ ":'(", ":((", ":'-(" } ),
			new Emoticon("Smile", "smile", new String[]{ ":-)", ":)" }),
			new Emoticon("Wink", "wink", new String[]{ ";-)", ";)" }),
			new Emoticon("Frown", "frown", new String[]{ ":-(", ":(" }),
			new Emoticon("Big Grin", "big_smile", new String[]{ ":DD", ":-DD" }),
			new Emoticon("Grin", "grin", new String[]{ ":-D", ":D" }),
            new Emoticon("Beer", "beer", new String[]{ "(B)", "(b)" }, true),
            new Emoticon("Cocktail", "cocktail", new String[]{ "(D)", "(d)" }, true),
            new Emoticon("Coffee", "coffee", new String[]{ "(C)", "(c)" }, true),
            new Emoticon("Rose", "rose", new String[]{ "(F)", "(f)" }, true),
            new Emoticon("Wilted Rose", "wilted_rose", new String[]{ "(W)", "(w)" }, true),
			new Emoticon("Wink & Tongue", "wink_tongue", new String[]{ ";-p", ";-P", ";P", ";p" }),
			new Emoticon("Grinning Wink", "grinning_wink", new String[]{ ";-D", ";D" }),
			new Emoticon("Tongue", "tongue", new String[]{ ":-p", ":-P", ":p", ":P" }),
			new Emoticon("Shout", "shouting", new String[]{ ">:o", ":@", ">:O", ">:-O", ">:-o", ":-@", ">:-@", ">:@", ">:-V", ">:V", ":-V", ":V" }),
			new Emoticon("Excuse Me", "blasphemy", new String[]{ ":-%", ":%" }),
            new Emoticon("Blushing", "blushing", new String[]{ ":-]", ":\">", ":]", ":-`" }),
			new Emoticon("Confused", "confused", new String[]{ ":S", ":s", ":-/", ":-?", ":-S", ":?", ":-s" }),
			new Emoticon("Smirk", "smirk", new String[]{ ":->", ":>" }),
			new Emoticon("Straight Face", "straight_faced", new String[]{ ":-|", ":|", ":-I", ":I" }),
			new Emoticon("Cool", "cool", new String[]{ "8-)", "(h)", "B-)", "(H)", "8)", "B)" }),
			new Emoticon("Embarrassed", "embarrassed", new String[]{ ":-[", ":$" }),
			new Emoticon("Evil", "evil", new String[]{ ">:D", ">:-D" }),
			new Emoticon("Surprise", "surprise", new String[]{ "=-O", ":-o", ":-O", ":o", ":O", "=-o" }),
			new Emoticon("Grimmace / Angry", "grimmace", new String[]{ "x-(", "X-(", "x(", "X(" }),
			new Emoticon("Angel / Innocent", "innocent", new String[]{ "O:-)", "(A)", "(a)", "o:)", "o:-)", "O:)" }),
			new Emoticon("Kiss", "kiss", new String[]{ ":-*", "(K)", ":*", "(k)" }),
			new Emoticon("Lips Are Sealed", "lips_are_sealed", new String[]{ ":-X", ":-#" }),
			new Emoticon("Mischievous", "mischievous", new String[]{ ">:)", ">:-)" }),
			new Emoticon("Money Mouth", "money_mouth", new String[]{ ":-$" }),
			new Emoticon("Not Amused", "not_amused", new String[]{ ">:|", ">:-|", ">:-I", ">:I" }),
			new Emoticon("Oops", "oops", new String[]{ ":-!", ":!" }),
			new Emoticon("Sleeping", "sleeping", new String[]{ "|-)", "I-)", "|-|", "I-|", "|-I", "|-*", "|-." }),
			new Emoticon("Undecided", "undecided", new String[]{ ":-\\", ":\\" }),
			new Emoticon("Heart", "heart", new String[]{ "(l)", ":x", "(L)", ":X"}),
			new Emoticon("Broken Heart", "heart_broken", new String[]{ "(u)", "=((", "(U)" }),
			new Emoticon("Thumbs Up", "thumbs_up", new String[]{ "(y)", "(Y)" }),
			new Emoticon("Thumbs Down", "thumbs_down", new String[]{ "(n)", "(N)" }),
			new Emoticon("High Five / Clap", "clap", new String[]{ "(h5)", "=D>", "(H5)" }),
			new Emoticon("Fingers Crossed", "cross_fingers", new String[]{ "(yn)", "(YN)", "(Yn)", "(yN)" })
        };

		/// <summary>
		/// These pack fields must stay below every array. Each initializer reads its array at that
		/// moment, and a pack placed above its array would receive null. Each pack is created once,
		/// when the class initializes, and is then shared by every GetEmoticonPack caller.
		/// </summary>
		private static EmoticonPack AIM_PACK = new EmoticonPack(AIM_EMOTICONS);
		/// <summary>
		/// Backs only the gtalk key; no other key maps here.
		/// </summary>
		private static EmoticonPack GTALK_PACK = new EmoticonPack(GTALK_EMOTICONS);
		private static EmoticonPack MSN_PACK = new EmoticonPack(MSN_EMOTICONS);
		/// <summary>
		/// Built from the tag table. Its place after both QUOTE and MSIM_EMOTICONS is what gives it
		/// quoted, complete tags.
		/// </summary>
		private static EmoticonPack MSIM_PACK = new EmoticonPack(MSIM_EMOTICONS);
		private static EmoticonPack YAHOO_PACK = new EmoticonPack(YAHOO_EMOTICONS);
		/// <summary>
		/// Built from the fallback table and returned whenever GetEmoticonPack matches none of its
		/// literals.
		/// </summary>
		private static EmoticonPack ALL_PACK = new EmoticonPack(ALL_EMOTICONS);

	}

}
