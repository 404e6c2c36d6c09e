/*
 * Mirrors native Windows CE shell notification structures and flag values so that managed code can
 * pass them through P/Invoke. Each struct uses sequential layout with Unicode strings, so field
 * order and sizes must stay in step with the native definitions.
 */
using System;
using System.Runtime.InteropServices;
namespace syritia.windowsce.forms
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NMSHN
    {
        /// <summary>
        /// The window handle, id and code come first, as in the standard notification header, and
        /// the remaining ints are taken as raw values.
        /// </summary>
        public IntPtr hwndFrom;
        public int idFrom;
        public SHNN code;
        public int lParam;
        public int dwReturn;
        public int union1;
        public int union2;
    }
    internal enum SHNF : int
    {
        /// <summary>
        /// Each value is a distinct bit, so several can be OR'ed into grfFlags.
        /// </summary>
        STRAIGHTTOTRAY = 0x01,
        CRITICAL = 0x02,  // not supported on desktop
        FORCEMESSAGE = 0x08,
        DISPLAYON = 0x10,
        SILENT = 0x20,
        TITLETIME = 0x80,
        SPINNERS = 0x100,
        SHNF_ALERTONUPDATE = 0x200
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SHNOTIFICATIONDATA
    {
        [MarshalAsAttribute(UnmanagedType.I4)]
        public int cbStruct;

        [MarshalAsAttribute(UnmanagedType.I4)]
        public int dwID;

        public SHNP npPriority;

        [MarshalAsAttribute(UnmanagedType.I4)]
        public int csDuration;

        public IntPtr hicon;

        public SHNF grfFlags;

        public Guid clsid;

        public IntPtr hwndSink;

        [MarshalAsAttribute(UnmanagedType.LPWStr)]
        public string pszHTML;

        [MarshalAsAttribute(UnmanagedType.LPWStr)]
        public string pszTitle;

        [MarshalAsAttribute(UnmanagedType.I4)]
        public int lParam;

        /// <summary>
        /// The soft keys are embedded by value, and each adds a string pointer plus two uints to
        /// the layout.
        /// </summary>
        public SOFTKEYNOTIFY leftSoftKey;

        public SOFTKEYNOTIFY rightSoftKey;

        [MarshalAsAttribute(UnmanagedType.LPWStr)]
        public string pszTodaySK;

        [MarshalAsAttribute(UnmanagedType.LPWStr)]
        public string pszTodayExec;
    }
    internal enum SHNP : int
    {
        INFORM = 0x1B1,
        ICONIC = 0x00
    }
    internal enum SHNUM : int
    {
        /// <summary>
        /// Every value is a single bit, so members can be OR'ed into one mask.
        /// </summary>
        PRIORITY = 1,
        DURATION = 2,
        ICON = 4,
        HTML = 8,
        TITLE = 16,
        SOFTKEYS = 32,
        TODAYKEY = 64,
        TODAYEXEC = 128,
        SOFTKEYCMDS = 256,      // uses the skc structures
        FLAGS = 512,
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SOFTKEYCMD
    {
        public uint wpCmd;
        public uint grfFlags;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SOFTKEYNOTIFY
    {
        [MarshalAsAttribute(UnmanagedType.LPWStr)]
        public string pszTitle;
        public SOFTKEYCMD skc;
    }
    public enum SoftKeyType : uint
    {
        /// <summary>
        /// Dismiss is zero, so it is the value that results when no other bit is set.
        /// </summary>
        Dismiss =   0x00,
        Hide    =   0x01,
        StayOpen =  0x02,
        Submit  =   4,
        Disabled =  0x08
    }
}
