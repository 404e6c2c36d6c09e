using System;
using System.Runtime.InteropServices;

namespace Prireria.DotNetUtils
{
    public class PlatformAPIs
    {
        /// <summary>
        /// Native alpha blend from coredll on Windows Mobile. The source and destination rectangles
        /// may differ in size.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "AlphaBlend")]
        public static extern int AlphaBlend
        (
             IntPtr hdcDest, // handle to destination DC
             int xDest,      // x-coord of upper-left corner of dest rect.
             int yDest,      // y-coord of upper-left corner of dest rect.
             int cxDest,     // destination width
             int cyDest,     // destination height
             IntPtr hdcSrc,  // handle to source DC
             int xSrc,       // x-coord of upper-left corner of source rect.
             int ySrc,       // y-coord of upper-left corner of source rect.
             int cxSrc,      // source width
             int cySrc,      // source height
             BlendFunction blendFunction    // alpha-blending function
        );
    }
}
