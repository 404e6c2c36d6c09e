/*
 * Loads and caches the images the UI draws: alpha-blended icons and plain bitmaps, both read from
 * resources named "Prireria.img.<name>.png". Each loader checks its own static dictionary first
 * and stores whatever it got, including null for a missing resource. Later calls for a name
 * therefore get the same object, or null, without loading again. The remaining methods map chat
 * states, services and contact presence onto image names and all go through the alpha-image cache.
 */
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Resources;
using Prireria.DotNetUtils;
using Prireria.JiveTalk.Domain;

namespace Prireria.JiveTalk.View
{
    public class ImageSet
    {
        // Alpha images
        static Dictionary<string, AlphaImage> alphaImageCache = new Dictionary<string, AlphaImage>();
        
        // Bitmaps
        static Dictionary<string, Bitmap> bitmapCache = new Dictionary<string, Bitmap>();

        static ImageSet()
        {
        }

        /// <summary>
        /// A hit returns the cached value even when it is null, so callers must handle a null
        /// result for any name without a matching resource. ImageUtils.LoadImageDirect does the
        /// actual loading.
        /// </summary>
        public static AlphaImage GetAlphaImage(string name)
        {
            AlphaImage image;
            if (alphaImageCache.TryGetValue(name, out image)) return image;

            // Images are embedded resources named "Prireria.img.<name>.png".
            IImage cimage = ImageUtils.LoadImageDirect("Prireria.img." + name + ".png");
            if (cimage != null)
            {
                image = new AlphaImage(cimage);
            } else {
                image = null;
            }
            // Storing null as well means a missing name is never looked up again on later calls.
            alphaImageCache[name] = image;

            return image;
        }
        
        public static Bitmap GetBitmap(string name)
        {
            Bitmap bmp;
            if (bitmapCache.TryGetValue(name, out bmp)) return bmp;

            // Unlike GetAlphaImage, this reads the manifest resource stream of the executing
            // assembly directly and decodes it into a Bitmap.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prireria.img." + name + ".png");
            if (stream != null)
            {
                bmp = new Bitmap(stream);
            }
            else
            {
                bmp = null;
            }
            bitmapCache[name] = bmp;

            return bmp;
        }
		
        public static AlphaImage GetServiceImage(string service)
        {
            return GetAlphaImage(service);
        }
        /// <summary>
        /// Looks up the "&lt;service&gt;_bw" variant of the service's image in the same cache.
        /// </summary>
        public static AlphaImage GetServiceImageBW(string service)
        {
            return GetAlphaImage(service + "_bw");
        }
        public static AlphaImage GetActiveChatImage()
        {
            return GetAlphaImage("chat_open");
        }
        public static AlphaImage GetCurrentChatImage()
        {
            return GetAlphaImage("chat_current");
        }
        public static AlphaImage GetActiveChatWithNewMessageImage()
        {
            return GetAlphaImage("chat_newmessage");
        }
        public static AlphaImage GetFileTransferImage()
        {
            return GetAlphaImage("file_transfer");
        }	
        public static AlphaImage GetBuddyPounceImage()
        {
            return GetAlphaImage("buddy_pounce");
        }
        public static AlphaImage GetBlockedImage()
        {
            return GetAlphaImage("blocked");
        }

        /// <summary>
        /// Only an AVAILABLE contact can get the mobile or idle icon. The "mobile" flag is checked
        /// before a positive "idle" value, so a contact that is both shows as mobile. Every other
        /// mode uses its mode icon.
        /// </summary>
        public static AlphaImage GetStatusIcon(Contact c)
        {
            Mode m = c.Mode;
            if (m == Mode.AVAILABLE)
            {
                if (c.GetBoolProperty("mobile"))
                    return GetAlphaImage("mobile");
                if (c.GetIntProperty("idle") > 0)
                    return GetAlphaImage("idle");
            }

            return GetModeIcon(m);
        }

        public static AlphaImage GetModeIcon(Mode m)
        {
            return GetAlphaImage(_getModeImageName( m ));
        }

        /// <summary>
        /// Modes not listed in the switch fall back to the "offline" image.
        /// </summary>
        private static string _getModeImageName(Mode m)
        {
            switch (m)
            {
                case Mode.OFFLINE:      return "offline";
                case Mode.AVAILABLE:    return "online";
                case Mode.AWAY:         return "away";
                case Mode.CHAT:         return "chat";
                case Mode.DND:          return "dnd";
                case Mode.INVISIBLE:    return "invisible";
                case Mode.XA:           return "xa";
            }
            
            return "offline";
        }
    }
}
