/*
 * Measures and paints one chat entry, for both portrait and landscape widths. The constructor
 * measures the message once, picks a layout by the concrete subclass, wraps the text into lines of
 * text, link and emoticon items, and caches the sizes and lines for each orientation. Each
 * renderer points to the one before it, and its top Y is that renderer's bottom Y, so the
 * renderers stack into one tall list. PaintMessage fills the background and passes the cached size
 * and lines to the subclass's PaintChatMessage, which may call renderMessage to draw the lines and
 * record where each link landed.
 */
using System;
using System.Collections.Generic;
using SD = System.Drawing;

namespace Prireria.JiveTalk.View
{
    /*
     * Chat messages are rendered therough this class.
     * To change the way chat messages are rendered subclass this.
     */
    public abstract class ChatMessageRenderer
    {
        /// <summary>
        /// Shared palette read by the subclasses and by getSenderTextColor; the fields are static
        /// and writable, so a change affects every message painted afterwards.
        /// </summary>
        public static SD.Color background = SD.Color.FromArgb(0xF9FFF9);
        
        public static SD.Color background_incoming = SD.Color.FromArgb(0xB9E668);
        public static SD.Color background_outgoing = SD.Color.FromArgb(0x7BB5EE);

        public static SD.Color text_incoming = SD.Color.FromArgb(0x000000);
        public static SD.Color text_outgoing = SD.Color.FromArgb(0x000000);

        public static SD.Color text_incoming_backlog = SD.Color.FromArgb(0x434343);
        public static SD.Color text_outgoing_backlog = SD.Color.FromArgb(0x434343);

        public static SD.Color text_error = SD.Color.FromArgb(0xFF0000);

        public static SD.Color text_color_date_line = SD.Color.FromArgb(0x757575);
        public static SD.Color text_color_status_available = SD.Color.FromArgb(0x619D24);
        public static SD.Color text_color_status_busy = SD.Color.FromArgb(0xFF2424);
        public static SD.Color text_color_status_away = SD.Color.FromArgb(0xE3A91B);
        /// <summary>
        /// Offline status reuses the date-line grey, copied when the class initialises; a later
        /// change to the date-line colour does not follow.
        /// </summary>
        public static SD.Color text_color_status_offline = text_color_date_line;
        public static SD.Color text_color_link = SD.Color.Blue;
        
        public static SD.Color sender_incoming = SD.Color.FromArgb(15,5,149);
        public static SD.Color sender_outgoing = SD.Color.FromArgb(220,5,0);

        public static SD.Color tooltip_background = SD.Color.FromArgb(0xFFFFDD);

        /// <summary>
        /// Size of one character, measured once; its height is the line height that every wrapped
        /// line and every link hit rectangle uses.
        /// </summary>
        public static SD.Size charSize = DisplayUtils.MeasureString("a", Fonts.font_chatText, 100);

        protected const int MESSAGE_INSET_LEADING = 14;
        protected const int MESSAGE_INSET_TRAILING = 30;

        protected const int MESSAGE_INSET_TOP = 5;
        protected const int MESSAGE_INSET_BOTTOM = 6;

        protected const int MESSAGE_OS_INSET_TOP = 3; //old school has less leading space
        protected const int MESSAGE_OS_INSET_BOTTOM = 3;

        protected const int MESSAGE_CLASSIC_INSET_TOP = 2;
        protected const int MESSAGE_CLASSIC_INSET_BOTTOM = 2;

        protected const int MESSAGE_MARGIN_LEFT = 2;
        protected const int MESSAGE_MARGIN_RIGHT = 2;
        protected const int MESSAGE_MARGIN_TOP = 0;
        protected const int MESSAGE_MARGIN_BOTTOM = 1;

        protected const int MESSAGE_HEADER_PADDING = 5;
        protected const int MESSAGE_HEADERBOX_PADDING = 1;

        protected const int EMOTICON_PADDING = 4;
        /// <summary>
        /// blockWidth = 2 + 10 + 2 = 14 px of width that the bubble and error layouts reserve
        /// beside the text.
        /// </summary>
        protected const int blockWidth = 2 + 10 + 2; 
        protected const int blockHeight = 2 + 7 + 2;

        protected const int TIMESTAMP_WIDTH = 100;
        
        /// <summary>
        /// Measured results, one set per orientation, filled in by the constructor and never
        /// recomputed, so preference changes affect only renderers created later.
        /// </summary>
        private SD.Size portraitTextSize;
        private SD.Size portraitSize;
        private SD.Size landscapeTextSize;
        private SD.Size landscapeSize;
        private List<ChatMessageLine> landscapeLines;
        private List<ChatMessageLine> portraitLines;


        /// <summary>
        /// Top Y of this message within the stacked list, copied from the previous renderer's
        /// bottom when measured.
        /// </summary>
        private int portraitYTop; //top Y coordinates
        private int landscapeYTop;
        private ChatMessageRenderer previous;
        private int index;
        private ChatMessage chatMessage;

        /// <summary>
        /// Decided once at measuring time; renderMessage reads them again to choose the same
        /// drawing path that built the lines.
        /// </summary>
        private bool hasEmoticons;
        private bool hasLinks;
        /// <summary>
        /// Rebuilt on every rich-path render with the rectangles where links were drawn; stays null
        /// until one such render happens.
        /// </summary>
        private List<ChatMessageLink> links;

        /// <summary>
        /// The previous renderer must already be measured, because this constructor reads its
        /// bottom Y to place itself.
        /// </summary>
        public ChatMessageRenderer(ChatMessage chatMessage, ChatMessageRenderer previous, int index)
        {
            this.chatMessage = chatMessage;
            this.previous = previous;
            this.index = index;

            measureDimenstions();
        }
        /// <summary>
        /// Computes sizes for both orientations up front so that switching orientation needs no new
        /// measuring.
        /// </summary>
        private void measureDimenstions()
        {
            // Non-normal messages skip emoticon and link detection and get no line list, so their
            // line fields stay null.
            if (!chatMessage.IsNormalMessage) //error messages for instance
            {
                measureDimentionsErrorMessage(DisplayUtils.LandscapeWidth, chatMessage.Message, out landscapeTextSize, out landscapeSize);
                measureDimentionsErrorMessage(DisplayUtils.PortraitWidth, chatMessage.Message, out portraitTextSize, out portraitSize);
            }
            else
            {
                // Emoticon scanning happens only when the preference is on; links are looked for
                // regardless.
                hasEmoticons = Preferences.INSTANCE.IsChatDisplayEmoticons ? ChatUtils.MayContainEmoticon(chatMessage.Message) : false;
                hasLinks = ChatUtils.ContainsLink(chatMessage.Message);

                // Runs inside the base constructor, yet the type checks still see the concrete
                // subclass. A normal message whose renderer is none of these three types keeps
                // zero sizes and null lines.
                if (this is ChatMessageBubbles) //chat bubbles
                {
                    measureDimensionsChatBubble(DisplayUtils.LandscapeWidth, chatMessage,
                        hasEmoticons, hasLinks,
                        out landscapeTextSize, out landscapeSize, out landscapeLines);
                    measureDimensionsChatBubble(DisplayUtils.PortraitWidth, chatMessage,
                        hasEmoticons, hasLinks,
                        out portraitTextSize, out portraitSize, out portraitLines);
                }
                else if (this is ChatMessageClassic) 
                {
                    measureDimensionsClassic(DisplayUtils.LandscapeWidth, chatMessage, hasEmoticons, hasLinks,
                        out landscapeTextSize, out landscapeSize, out landscapeLines);
                    measureDimensionsClassic(DisplayUtils.PortraitWidth, chatMessage, hasEmoticons, hasLinks,
                        out portraitTextSize, out portraitSize, out portraitLines);
                }else if(this is ChatMessageOldSchool)
                {
                    measureDimensionsOldSchool(DisplayUtils.LandscapeWidth, chatMessage, hasEmoticons, hasLinks,
                        out landscapeTextSize, out landscapeSize, out landscapeLines);
                    measureDimensionsOldSchool(DisplayUtils.PortraitWidth, chatMessage, hasEmoticons, hasLinks,
                        out portraitTextSize, out portraitSize, out portraitLines);
                }
                    
            }

            // Stacking rule: with a previous message at top 0 and height 40, this one starts at
            // 40; the first message starts at 0.
            portraitYTop = (previous == null) ? 0 : previous.PortraitYBottom;
            landscapeYTop = (previous == null) ? 0 : previous.LandscapeYBottom;
        }

        //bubbles
        private static void measureDimensionsChatBubble(int canvasWidth, ChatMessage msg,
            bool hasEmoticons, bool hasLinks,
            out SD.Size textSize, out SD.Size overallSize,
            out List<ChatMessageLine> chatLines)
        {
            // Reserves the trailing inset, the block and both margins: on a 240 px canvas the text
            // may use 240 - 30 - 14 - 2 - 2 = 192 px.
            int availableWidth = canvasWidth
                                 - MESSAGE_INSET_TRAILING
                                 - blockWidth
                                 - MESSAGE_MARGIN_LEFT
                                 - MESSAGE_MARGIN_RIGHT;

            // Bubbles omit the sender and put the timestamp above the text only when the timestamp
            // preference is on.
            MeasureChatMessage(msg, availableWidth, false, Preferences.INSTANCE.IsChatDisplayTimestamps,
                hasEmoticons, hasLinks,
                out textSize,
                out chatLines);

            // Adds 14 + 14 = 28 px of width and 5 + 6 + 1 = 12 px of height around the text.
            overallSize = new SD.Size(textSize.Width + MESSAGE_INSET_LEADING + blockWidth,
                textSize.Height + (MESSAGE_INSET_TOP + MESSAGE_INSET_BOTTOM + MESSAGE_MARGIN_BOTTOM));
        }

        private static void measureDimensionsClassic(int canvasWidth, ChatMessage msg,
            bool hasEmoticons, bool hasLinks,
            out SD.Size textSize, out SD.Size overallSize,
            out List<ChatMessageLine> chatLines)
        {
            // Classic layout uses the full canvas minus 2 px margins on each side, e.g. 240 - 4 =
            // 236 px.
            int availableWidth = canvasWidth - MESSAGE_MARGIN_LEFT - MESSAGE_MARGIN_RIGHT;

            // The four-argument form passes false for both the sender and the top timestamp.
            MeasureChatMessage(msg, availableWidth,
                hasEmoticons, hasLinks,
                out textSize,
                out chatLines); //false = do not include user name

            // Height adds one character-height line above the text plus 1 + 5 + 2 + 2 + 1 = 11 px
            // of padding, insets and margin.
            overallSize = new SD.Size(textSize.Width + MESSAGE_MARGIN_LEFT + MESSAGE_MARGIN_RIGHT,
                textSize.Height + charSize.Height + MESSAGE_HEADERBOX_PADDING  + MESSAGE_HEADER_PADDING + MESSAGE_CLASSIC_INSET_TOP + MESSAGE_CLASSIC_INSET_BOTTOM + MESSAGE_MARGIN_BOTTOM);
        }

        //OS = Old School - like MSN 9 old style layout, all left with sender and optional timestamp on first line
        private static void measureDimensionsOldSchool(int canvasWidth, ChatMessage msg,
            bool hasEmoticons, bool hasLinks,
            out SD.Size textSize, out SD.Size overallSize,
            out List<ChatMessageLine> chatLines)
        {
            int availableWidth = canvasWidth - MESSAGE_MARGIN_LEFT - MESSAGE_MARGIN_RIGHT;

            // Old school puts the sender at the front of the first line and never a timestamp line
            // above it.
            MeasureChatMessage(msg, availableWidth,
                true, false,
                hasEmoticons, hasLinks,
                out textSize,
                out chatLines);

            // Height adds 0 + 3 + 3 + 1 = 7 px; the width adds back the 4 px of margins.
            overallSize = new SD.Size(textSize.Width + MESSAGE_MARGIN_LEFT + MESSAGE_MARGIN_RIGHT,
                textSize.Height + MESSAGE_MARGIN_TOP + MESSAGE_OS_INSET_TOP + MESSAGE_OS_INSET_BOTTOM + MESSAGE_MARGIN_BOTTOM);

        }

        private static void measureDimentionsErrorMessage(int canvasWidth, string msgText, out SD.Size textSize, out SD.Size overallSize)
        {
            // On a 240 px canvas this leaves 240 - 28 - 4 = 208 px for the text.
            int availableWidth = canvasWidth
                                 - (MESSAGE_INSET_LEADING + blockWidth)
                                 - MESSAGE_MARGIN_LEFT
                                 - MESSAGE_MARGIN_RIGHT;

            // Error text is measured as a single string, with no emoticon or link handling.
            textSize = DisplayUtils.MeasureString(msgText, Fonts.font_chatText, availableWidth);
            
            // Width is the bare text width; height adds 5 + 1 + 1 = 7 px.
            overallSize = new SD.Size(textSize.Width,
                textSize.Height + MESSAGE_INSET_TOP + MESSAGE_HEADERBOX_PADDING + MESSAGE_MARGIN_BOTTOM);
        }

        /*
         * chatMessage - message to be rendered
         * availableWidth - width of the smallest part of the display (portrait - the view is not that bug)
         * hasEmoticons
         * out textSize, - resulting size
         * out lines - resulting lines chopped to fit given width
         */ 
        protected static void MeasureChatMessage(ChatMessage chatMessage, int availableWidth,
            bool hasEmoticons, bool hasLinks,
            out SD.Size textSize, out List<ChatMessageLine> lines)
        {
            // Delegates to the six-argument form with the sender and the top timestamp both off.
            MeasureChatMessage(chatMessage, availableWidth, false, false, hasEmoticons, hasLinks, out textSize, out lines); //do not include timestamp by default
        }

        /*
         * MeasureTextOnly - faster measurement in case of no emoticons/links in text
         */
        protected static void MeasureTextOnly(ChatMessage chatMessage, int availableWidth,
            bool includeSender, bool includeTSAtTop,
            out SD.Size textSize, out List<ChatMessageLine> lines)
        {
            // Plain text path: sender and timestamp are merged into the message string, so every
            // line holds exactly one text item.
            string msgText = chatMessage.Message;
            lines = new List<ChatMessageLine>();
            // The sender prefix is added first, then the timestamp plus a newline goes in front of
            // everything, so the timestamp ends up above the sender.
            if (includeSender)
                msgText = addSenderInfo(chatMessage, availableWidth) + msgText;

            if (includeTSAtTop)
                msgText = GetTimestampDisplay(chatMessage) + "\n" + msgText;

            // When the measured width fits, the whole string becomes one item with this measured
            // size.
            textSize = DisplayUtils.MeasureString(msgText, Fonts.font_chatText, availableWidth);

            if (textSize.Width > availableWidth) //wider than canvas
            {
                string part = msgText;

                int maxWidth = 0;
                int maxHeight = 0;

                // Cuts the string into lines one at a time until nothing is left; each pass hands
                // back the remainder in part.
                while (part.Length > 0)
                {
                    string line;
                    DisplayUtils.GetCharsForWidthBreakPunctuation(part, availableWidth, out line, out part);

                    ChatMessageLine l = new ChatMessageLine();
                    l.Add(new ChatMessageText(line));
                    lines.Add(l);

                    maxWidth = l.Width > maxWidth ? l.Width : maxWidth;
                    // Height counts one character height per produced line, so three lines with a
                    // character height of 13 give 39.
                    maxHeight += charSize.Height;

                }
                
                textSize = new SD.Size(maxWidth, maxHeight);
            }
            else
            {
                ChatMessageLine l = new ChatMessageLine();
                l.Add(new ChatMessageText(msgText, textSize));
                lines.Add(l);
            }
        }

        /*
         * chatMessage - message to be rendered
         * availableWidth - width of the smallest part of the display (portrait - the view is not that bug)
         * includeSender - prepend ListEntryName:[timestamp] in front of each chat line
         * hasEmoticons
         * out textSize, - resulting size
         * out lines - resulting lines chopped to fit given width
         */ 
        protected static void MeasureChatMessage(ChatMessage chatMessage, int availableWidth,
            bool includeSender, bool includeTSAtTop,
            bool hasEmoticons, bool hasLinks,
            out SD.Size textSize, out List<ChatMessageLine> lines)
        {
            // Without emoticons or links, the cheaper string-only measuring is used; otherwise the
            // text is broken into separate items and laid out greedily.
            if (!hasEmoticons && !hasLinks)
            {
                MeasureTextOnly(chatMessage, availableWidth, includeSender, includeTSAtTop, out textSize, out lines);
            }
            else
            {
                string msgText = chatMessage.Message;

                // Only the timestamp goes into the string here; the sender is added later as its
                // own leading item.
                if (includeTSAtTop)
                    msgText = GetTimestampDisplay(chatMessage) + "\n" + msgText;

                int maxWidth = 0;
                int maxHeight = 0;

                lines = new List<ChatMessageLine>();
                //construct item list preserving line breaks
                List<ChatMessageItem> items = new List<ChatMessageItem>();
                // Splits the text into link items and plain segments; links are kept whole and
                // never scanned for emoticons.
                List<ChatMessageItem> lineItems = ChatUtils.GetTextLinks(msgText);

                foreach (ChatMessageItem lineItem in lineItems)
                {
                    if (lineItem is ChatMessageLink) //no emoticons in links
                    {
                        items.Add(lineItem);
                    }
                    else
                    {
                        string lineText = (string)lineItem.Item;
                        // Each emoticon found is taken as a start and end index into this segment;
                        // the text between matches becomes word items.
                        EmoticonSection[] emots = Emoticons.scanForEmoticons(lineText, chatMessage.Service);

                        int textIndex = 0;
                        for (int i = 0; i < emots.Length; i++)
                        {
                            // Adds the words before this emoticon; if two emoticons sit next to
                            // each other nothing is added between them.
                            if (textIndex < emots[i].StartIndex)
                                items.AddRange(ChatUtils.GetWordsFromTextSegment
                                    (lineText.Substring(textIndex, emots[i].StartIndex - textIndex)));

                            AlphaImage img = ImageSet.GetAlphaImage(emots[i].Emoticon.ImageName);
                            // The emoticon image is scaled before its size is used for line
                            // fitting.
                            img = img.ResizeByScale();
                            items.Add(new ChatMessageImage(img));

                            // The next text run starts where this emoticon ends.
                            textIndex = emots[i].EndIndex;
                        }

                        // Adds any text after the last emoticon, or the whole segment when no
                        // emoticon was found.
                        if (textIndex < lineText.Length)
                            items.AddRange(ChatUtils.GetWordsFromTextSegment
                                (lineText.Substring(textIndex, lineText.Length - textIndex)));
                    }
                }

                if (includeSender)
                {
                    string line = addSenderInfo(chatMessage, availableWidth); //field to be added
                    ChatMessageText i = new ChatMessageText(line);
                    // Put at the front so the sender heads the first line and wraps like any other
                    // item.
                    items.Insert(0, i);
                }

                // Each pass builds one line from the front of the list and removes what it used;
                // the loop ends once every item has been placed.
                while (items.Count != 0)
                {
                    ChatMessageLine cLine = new ChatMessageLine();
                    int used = 0;
                    // Greedy fill: items are taken in order while the line's width plus the item
                    // still fits the available width.
                    foreach (ChatMessageItem item in items)
                    {
                        if (item.Size.Width + cLine.Width <= availableWidth)
                        {
                            cLine.Add(item);
                            if (Log.IsDebugEnabled)
                                Log.debug("Added to msg: " + item.Item);

                            used++;

                            // An item marked to break the line ends this line even if more would
                            // fit.
                            if (item.BreakLineAfter) //item requested break
                                break;
                        }
                        else
                        {
                            // Stops at the first item that does not fit, so items are never
                            // reordered to fill gaps.
                            break;
                        }
                    }

                    // Reached only when the first item alone is wider than the line; the item is
                    // split by hand and its rest goes back to the front of the list.
                    if (cLine.IsEmpty && items.Count > 0) //crop by brute force
                    {
                        string lineText = (string)items[0].Item;
                        if (items[0] is ChatMessageLink)
                        {
                            ChatMessageLink link = (ChatMessageLink)items[0];
                            items.Remove(link);
                            // A too-wide link is cut at the number of characters that fit, and
                            // both pieces keep the same target.
                            int i = DisplayUtils.GetCharsOnFirstLine(lineText, availableWidth);
                            cLine.Add(new ChatMessageLink(lineText.Substring(0, i), link.Link));
                            items.Insert(0, new ChatMessageLink(lineText.Substring(i), link.Link));
                        }
                        else
                        {
                            ChatMessageText text = (ChatMessageText)items[0];
                            items.Remove(text);

                            int charsOnFirstLine = DisplayUtils.GetCharsOnFirstLine(lineText, availableWidth);

                            //separate at first punctuation - spaces have been removed already
                            bool found = false;
                            // Takes the first punctuation mark in the order of punctuationBreaks
                            // that falls after index 0 and before the fitting limit, and breaks
                            // just after it.
                            foreach (char c in ChatUtils.punctuationBreaks)
                            {
                                int sep = lineText.IndexOf(c);
                                // Example: with 10 chars fitting and a mark at index 4, the line
                                // gets chars 0 to 4 and the rest starts at 5.
                                if (sep > 0 && sep < charsOnFirstLine)
                                {
                                    cLine.Add(new ChatMessageText(lineText.Substring(0, sep + 1)));
                                    items.Insert(0, new ChatMessageText(lineText.Substring(sep + 1)));
                                    found = true;
                                    break;
                                }
                            }

                            // With no usable punctuation, the text is cut at the exact character
                            // count that fits.
                            if (!found) //cut in the middle of a word when nothing helps
                            {
                                cLine.Add(new ChatMessageText(lineText.Substring(0, charsOnFirstLine)));
                                items.Insert(0, new ChatMessageText(lineText.Substring(charsOnFirstLine)));
                            }
                        }
                    }

                    // In the split case used is 0, because the split item was already removed and
                    // its rest reinserted, so nothing more is removed here.
                    items.RemoveRange(0, used);
                    maxWidth = cLine.Width > maxWidth ? cLine.Width : maxWidth;
                    // Lines holding an emoticon are EMOTICON_PADDING (4 px) taller, matching the
                    // extra offset renderMessage gives them.
                    maxHeight += charSize.Height + (cLine.HasEmoticon ? EMOTICON_PADDING : 0);

                    lines.Add(cLine);
                }

                textSize = new SD.Size(maxWidth, maxHeight);
            }
        }

        /// <summary>
        /// Builds the sender label and, when timestamps are shown, a separate " (time): " suffix;
        /// without timestamps the colon goes straight after the name.
        /// </summary>
        protected static void getSenderInfo(ChatMessage chatMessage, int availableWidth,
            out string from, out string timestamp)
        {
            from = chatMessage.From;
            timestamp = "";
            

            // Name length limits in characters: 35 without a timestamp, 22 with one, because the
            // timestamp takes room on the same line.
            int maxNameWidth = 35;
            if (Preferences.INSTANCE.IsChatDisplayTimestamps)
            {
                timestamp = string.Format(" ({0}): ", GetTimestampDisplay(chatMessage));
                maxNameWidth = 22;
            }
            else
            {
                from = from + ": ";
            }
   
            // Tests the raw name's character count; shorter names are returned without any
            // truncation.
            if (chatMessage.From.Length < maxNameWidth)
                return;

            //take part of the name - truncate, enough space
            int tsWidth = Preferences.INSTANCE.IsChatDisplayTimestamps ? TIMESTAMP_WIDTH : 0;
                // Long names are shortened with an ellipsis to the pixel width, less 100 px kept
                // for the timestamp when timestamps are shown.
                from = DisplayUtils.GetElipsisText(from, availableWidth - tsWidth);
            
        }

        /// <summary>
        /// Joined label, e.g. "name (time): " with timestamps or "name: " without them.
        /// </summary>
        protected static string addSenderInfo(ChatMessage chatMessage, int availableWidth)
        {
            string from;
            string timestamp;
            getSenderInfo(chatMessage, availableWidth, out from, out timestamp);

            return from + timestamp;
        }
        
        /// <summary>
        /// Left-aligned form of the renderer below.
        /// </summary>
        protected void renderMessage(SD.Graphics graphics,
                        List<ChatMessageLine> lines, int lineLeft, int lineTop, 
                                            SD.Color c, SD.Size textSize)
        {
            renderMessage(graphics, lines, lineLeft, lineTop, c, textSize, false);
        }

        /// <summary>
        /// Draws the cached lines starting at msgTop; the path used must match the one that built
        /// the lines, which holds because both read the same hasEmoticons and hasLinks.
        /// </summary>
        protected void renderMessage(SD.Graphics graphics,
                                List<ChatMessageLine> lines, int msgLeft, int msgTop, 
                                SD.Color c, SD.Size textSize,
                                bool alignRight)
        {
            int y = msgTop; //start new line
            // Emoticon padding of the first line only, used to push the old-school sender overlay
            // down with that line.
            int linePadding = 0;

            //handle possible links and emoticons --> views
            if (!hasEmoticons && !hasLinks)
            {
                // The string format is disposed after the lines are drawn; right alignment here is
                // done by the format, not by moving x.
                using (SD.StringFormat sf = new SD.StringFormat())
                {
                    sf.Alignment = alignRight ? SD.StringAlignment.Far : SD.StringAlignment.Near;

                    foreach (ChatMessageLine line in lines)
                    {
                        int lineHeight = 0;

                        int x = msgLeft;
                        foreach (ChatMessageItem item in line.Items)
                        {
                            // Cast is valid because the plain path builds lines of text items
                            // only.
                            ChatMessageText cText = (ChatMessageText)item;
                            string text = (string)item.Item;
                            // An empty item colour or a null item font falls back to the caller's
                            // colour and the default chat font.
                            SD.Color color = cText.Color.IsEmpty ? c : cText.Color;
                            SD.Font font = cText.Font == null ? Fonts.font_chatText : cText.Font;
                            if (Log.IsDebugEnabled) Log.debug("writing text: " + text);
                            graphics.DrawString(text, font, NativeResources.SolidBrush(color),
                                new SD.RectangleF(x, y, item.Size.Width, item.Size.Height), sf);

                            x += item.Size.Width;
                            // Line height is the tallest item in the line, so y advances by
                            // measured heights rather than by charSize.
                            lineHeight = lineHeight > item.Size.Height ? lineHeight : item.Size.Height;
                        }

                        y += lineHeight;
                    }
                }
            }
            else
            {
                // Offsets of link rectangles from the message top, starting at the 3 px old-school
                // inset and growing with each line and emoticon padding.
                int linkTopOffset = MESSAGE_OS_INSET_TOP;
                int lineIndex = 0;
                // Replaced on every render, so the link rectangles always reflect the last paint.
                links = new List<ChatMessageLink>();
                foreach (ChatMessageLine line in lines)
                {
                    int x = alignRight ? msgLeft + (textSize.Width - line.Width) : msgLeft;

                    // Emoticon lines move down by 4 px first, the same padding the measuring added
                    // to their height.
                    if (line.HasEmoticon)
                    {
                        y += EMOTICON_PADDING;
                        if (lineIndex == 0)
                            linePadding += EMOTICON_PADDING;
                        linkTopOffset += EMOTICON_PADDING;
                    } 

                    foreach (ChatMessageItem item in line.Items)
                    {
                        if (item is ChatMessageLink)
                        {
                            ChatMessageLink lItem = (ChatMessageLink)item;
                            string text = (string)item.Item;
                            if (Log.IsDebugEnabled) Log.debug("writing link: " + text);
                            // Every drawn piece of a link gets a character-height hit rectangle,
                            // and the link object keeps it for later hit tests through Links.
                            SD.Rectangle areaRect = new SD.Rectangle(x, y, item.Size.Width, charSize.Height);

                            lItem.Rect = areaRect;
                            lItem.MessageTopOffset = linkTopOffset;
                            links.Add(lItem);
                            graphics.DrawString(text, Fonts.font_chatLink, NativeResources.SolidBrush(text_color_link), areaRect);
                        }
                        else if(item is ChatMessageText)
                        {
                            ChatMessageText tItem = (ChatMessageText)item;
                            string text = (string)item.Item;
                            SD.Color color = tItem.Color.IsEmpty ? c : tItem.Color;
                            SD.Font font = tItem.Font == null ? Fonts.font_chatText : tItem.Font;
                            if (Log.IsDebugEnabled) Log.debug("writing text: " + text);
                            graphics.DrawString(text, font, NativeResources.SolidBrush(color),
                                new SD.RectangleF(x, y, item.Size.Width, charSize.Height));
                        }
                        else
                        {
                            AlphaImage img = (AlphaImage)item.Item;
                            if (Log.IsDebugEnabled) Log.debug("writing emoticon");
                            // Drawn 4 px above the line's y, inside the padding added above this
                            // line.
                            img.Draw(graphics, x, y - EMOTICON_PADDING);
                        }

                        x += item.Size.Width;
                    }

                    // Rich lines always advance by one character height, not by item height.
                    y += charSize.Height;
                    linkTopOffset += charSize.Height;
                    lineIndex++;
                }
            }

            //add user info overlapped (on first line of first part of message)
            if (this is ChatMessageOldSchool)
            {
                // Old school only: the sender label is drawn again over the start of the first
                // line in the sender colour, over the prefix already drawn there.
                string from, timestamp;
                getSenderInfo(chatMessage, textSize.Width, out from, out timestamp);
                // Incoming senders get the blue-ish colour, outgoing ones the red-ish colour, the
                // same choice getSenderTextColor makes.
                SD.Color color = !chatMessage.IsOutgoing ? ChatMessageRenderer.sender_incoming : ChatMessageRenderer.sender_outgoing;

                SD.Size senderSize = DisplayUtils.MeasureString(from, Fonts.font_chatText, textSize.Width);

                graphics.DrawString(from, Fonts.font_chatText, NativeResources.SolidBrush(color),
                    new SD.RectangleF(msgLeft, msgTop + linePadding,
                    senderSize.Width, senderSize.Height));

                // The timestamp goes straight after the sender label, at its measured width.
                if (Preferences.INSTANCE.IsChatDisplayTimestamps)
                {
                    SD.Size tsSize = DisplayUtils.MeasureString(timestamp, Fonts.font_chatText, textSize.Width);
                    graphics.DrawString(timestamp, Fonts.font_chatText, NativeResources.SolidBrush(color),
                        new SD.RectangleF(msgLeft + senderSize.Width, msgTop + linePadding,
                        tsSize.Width, tsSize.Height));
                }
            }
        }

        public static string GetTimestampDisplay(ChatMessage chatMessage)
        {
            // Long time format of the current culture, with no date part.
            return chatMessage.Timestamp.ToLongTimeString();
        }

        public static SD.Color getSenderTextColor(bool isOutgoing)
        {
            return isOutgoing ? ChatMessageRenderer.sender_outgoing : ChatMessageRenderer.sender_incoming;
        }

        public ChatMessage GetChatMessage
        {
            get { return chatMessage; }
        }
        /// <summary>
        /// Heights are the whole measured area including insets and margins, not just the text.
        /// </summary>
        public int PortraitHeight
        {
            get { return portraitSize.Height;}
        }

        public int LandscapeHeight
        {
            get { return landscapeSize.Height;}
        }

        public int GetHeight(bool isPortrait)
        {
            return (isPortrait) ? PortraitHeight : LandscapeHeight;
        }

        public int PortraitYTop
        {
            get { return portraitYTop; }
        }

        public int PortraitYBottom
        {
            // Bottom Y is the next renderer's top Y.
            get { return (portraitYTop + PortraitHeight); }
        }

        public int LandscapeYBottom
        {
            get { return (landscapeYTop + LandscapeHeight); }
        }

        public int LandscapeYTop
        {
            get { return landscapeYTop; }
        }

        public int GetYTop(bool isPortrait)
        {
            return (isPortrait) ? portraitYTop : landscapeYTop;
        }

        public int GetYBottom(bool isPortrait)
        {
            return (isPortrait) ? PortraitYBottom : LandscapeYBottom ;
        }

        public ChatMessageRenderer Previous
        {
            get { return previous; }
        }

        /// <summary>
        /// Half-open range: y at the top is inside, y at top plus height belongs to the next
        /// message.
        /// </summary>
        public bool Contains(int y, bool isPortrait)
        {
            if (isPortrait)
                return y >= PortraitYTop && y < PortraitYTop + PortraitHeight;
            else
                return y >= LandscapeYTop && y < LandscapeYTop + LandscapeHeight;
        }

        public int Index
        {
            get { return index; }
        }

        /// <summary>
        /// Null until a render has gone through the emoticon and link path.
        /// </summary>
        public List<ChatMessageLink> Links
        {
            get { return links; }
        }

        /// <summary>
        /// bottomY is the lower edge of this message; the area painted reaches up by the message's
        /// height for the chosen orientation.
        /// </summary>
        public void PaintMessage(SD.Graphics g, int bottomY, bool isPortrait, bool isActiveChat)
        {
            SD.Size overallSize = isPortrait ? portraitSize : landscapeSize;
            SD.Size textSize = isPortrait ? portraitTextSize : landscapeTextSize;
            int canvasWidth = isPortrait ? DisplayUtils.PortraitWidth : DisplayUtils.LandscapeWidth;

            List<ChatMessageLine> lines = isPortrait ? portraitLines : landscapeLines;

            // Background spans the full canvas width, wider than the measured message, so the
            // previous paint under it is covered.
            SD.Rectangle area = new SD.Rectangle(0, bottomY - overallSize.Height, canvasWidth, overallSize.Height);
            //fill with background color

            g.FillRectangle(NativeResources.SolidBrush(ListViewConstants.bgcolor), area);
            

            //choose drawing strategy
            PaintChatMessage(g, bottomY, isPortrait, isActiveChat, overallSize, textSize, lines, canvasWidth);
        }

        //template method - chatview calls this to paint one message
        protected abstract void PaintChatMessage(SD.Graphics g, int bottomY, bool isPortrait, bool isActiveChat,
                                    SD.Size overallSize, SD.Size textSize, 
                                    List<ChatMessageLine> lines,
                                    int canvasWidth);
        
    }
}
