/*
 * Gathers P/Invoke declarations for coredll, aygshell, wininet and cellcore, together with the
 * constants and structs those calls need. It also holds small managed helpers that wrap them. The
 * helpers cover window styling, device identity strings, registry lookup of device maker and
 * model, connection checks and dialing through the connection manager, and placing a phone call.
 * Most helpers call one native function and pass its result straight back or drop it; none keeps
 * state between calls. Tree-view hit testing and item reading go through the typed SendMessage
 * overloads with TVHITTESTINFO and TVITEM.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using Microsoft.Win32;
using Prireria.JiveTalk;

namespace Prireria.DotNetUtils
{
    /// <summary>
    /// Only static members and nested types are declared, and the class is sealed, so it serves
    /// purely as a namespace for the interop surface.
    /// </summary>
    public sealed class Win32
    {
        /// <summary>
        /// Mode values for the dwMode argument of GradientFill, choosing horizontal or vertical
        /// rectangle fills or triangle fills.
        /// </summary>
        public const int GRADIENT_FILL_RECT_H   = 0x00000000;
        public const int GRADIENT_FILL_RECT_V   = 0x00000001;
        public const int GRADIENT_FILL_TRIANGLE = 0x00000002;


        public struct TRIVERTEX
        {
            public int x;
            public int y;
            public ushort Red;
            public ushort Green;
            public ushort Blue;
            public ushort Alpha; 

            public TRIVERTEX(int x, int y, Color color) :
                this(x, y, (ushort) color.R, 
                     (ushort) color.G, 
                     (ushort) color.B, 
                     (ushort) color.A) {
            }

            public TRIVERTEX(int x, int y,
                             ushort red, ushort green, ushort blue, ushort alpha) 
            {
                this.x = x;
                this.y = y;
                // Each 8-bit channel is moved into the high byte of the 16-bit field. For example,
                // 255 becomes 0xFF00 and 128 becomes 0x8000. Any bits above the low 8 are lost by
                // the ushort cast: 0x1FF becomes 0xFF00.
                this.Red   = (ushort) (red << 8);
                this.Green = (ushort) (green << 8);
                this.Blue  = (ushort) (blue << 8);
                this.Alpha = (ushort) (alpha << 8);
            }
        }

        /// <summary>
        /// UpperLeft and LowerRight are indices into the TRIVERTEX array passed to GradientFill,
        /// not coordinates.
        /// </summary>
        public struct GRADIENT_RECT 
        {
            public uint UpperLeft;
            public uint LowerRight;

            public GRADIENT_RECT(uint ul, uint lr)
            {
                this.UpperLeft = ul;
                this.LowerRight = lr;
            }
        }

        public struct GRADIENT_TRIANGLE
        {
            public uint Vertex1;
            public uint Vertex2;
            public uint Vertex3;

            public GRADIENT_TRIANGLE(uint v1, uint v2, uint v3)
            {
                this.Vertex1 = v1;
                this.Vertex2 = v2;
                this.Vertex3 = v3;
            }
        }

        /// <summary>
        /// The declared signature takes a GRADIENT_RECT mesh. dwNumVertex and dwNumMesh must match
        /// the lengths of the arrays passed.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="GradientFill", SetLastError=true)]
        public static extern bool GradientFill(IntPtr hdc, TRIVERTEX[] pVertex,
                                               uint dwNumVertex, 
                                               GRADIENT_RECT[] pMesh,
                                               uint dwNumMesh, uint dwMode);

        /// <summary>
        /// Values for the nCmdShow argument of ShowWindow.
        /// </summary>
        public const int SW_HIDE            = 0;
        public const int SW_SHOWNORMAL      = 1;
        public const int SW_SHOWMINIMIZED   = 2;
        public const int SW_MAXIMIZE        = 3;
        public const int SW_SHOW_NOACTIVATE = 4;
        public const int SW_SHOW            = 5;
        public const int SW_MINIMIZE        = 6;
        public const int SW_SHOWMINNOACTIVE = 7;
        public const int SW_SHOWNA          = 8;
        public const int SW_RESTORE         = 9;
        public const int SW_SHOWDEFAULT     = 10;
        public const int SW_FORCEMINIMIZE   = 11;

        [DllImport("coredll.dll")] 
        public static extern int ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("coredll.dll")] 
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("coredll.dll")]
        internal static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        /// <summary>
        /// Index for GetDeviceCaps that asks for horizontal pixels per logical inch.
        /// </summary>
        public const int LOGPIXELSX = 88;

        public const int GWL_WNDPROC   = -4;
        public const int GWL_STYLE     = -16;

        /// <summary>
        /// Declared as a class with sequential layout, so the runtime marshals it by reference.
        /// hwndFrom is private but still takes up its place in the layout ahead of idFrom and code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NMHDR {
            IntPtr  hwndFrom;
            public uint  idFrom;
            public uint  code;
        }

        public const uint WM_PAINT            = 0x000F;
        public const uint WM_ERASEBKGND       = 0x0014;
        public const uint WM_KEYDOWN          = 0x0100;
        public const uint WM_KEYUP            = 0x0101;
        public const uint WM_MOUSEMOVE        = 0x0200;
        public const uint WM_LBUTTONDOWN      = 0x0201;
        public const uint WM_LBUTTONUP        = 0x0202;
        public const uint WM_NOTIFY           = 0x004e;

        /// <summary>
        /// These notification codes are small negative numbers stored as uint: NM_CLICK is -2 and
        /// NM_DBLCLK is -3.
        /// </summary>
        public const uint NM_CLICK            = 0xFFFFFFFE;
        public const uint NM_DBLCLK           = 0xFFFFFFFD;
        public const uint NM_RCLICK           = 0xFFFFFFFB;
        public const uint NM_RDBLCLK          = 0xFFFFFFFA;

        public const uint VK_SPACE            = 0x0020;
        public const uint VK_RETURN           = 0x000D;

        public const uint TV_FIRST            = (0x1100);
        /// <summary>
        /// TV_FIRST + 17 gives 0x1111, the message sent with a TVHITTESTINFO through the matching
        /// SendMessage overload.
        /// </summary>
        public const uint TVM_HITTEST         = (TV_FIRST + 17);
        public const uint TVHT_NOWHERE        = 0x0001;
        public const uint TVHT_ONITEMICON     = 0x0002;
        public const uint TVHT_ONITEMLABEL    = 0x0004;
        /// <summary>
        /// This combines the icon, label and state-icon bits: 0x2 | 0x4 | 0x40 = 0x46. A C# const
        /// may refer to TVHT_ONITEMSTATEICON even though it is declared further down.
        /// </summary>
        public const uint TVHT_ONITEM         = (TVHT_ONITEMICON |
                                                 TVHT_ONITEMLABEL |
                                                 TVHT_ONITEMSTATEICON);
        public const uint TVHT_ONITEMINDENT   = 0x0008;
        public const uint TVHT_ONITEMBUTTON    =0x0010;
        public const uint TVHT_ONITEMRIGHT    = 0x0020;
        public const uint TVHT_ONITEMSTATEICON= 0x0040;
        public const uint TVHT_ABOVE          = 0x0100;
        public const uint TVHT_BELOW          = 0x0200;
        public const uint TVHT_TORIGHT        = 0x0400;
        public const uint TVHT_TOLEFT         = 0x0800;
        /// <summary>
        /// The caller fills pt and sends TVM_HITTEST; the control returns the TVHT_ flags in flags
        /// and the hit item in hItem.
        /// </summary>
        public struct TVHITTESTINFO {
            public POINT pt;
            public uint  flags;
            internal IntPtr     hItem;
        }

        /// <summary>
        /// TV_FIRST + 62 gives 0x113E, used with the TVITEM overload of SendMessage.
        /// </summary>
        public const uint TVM_GETITEM        = (TV_FIRST + 62);

        public const uint TVIF_TEXT         = 0x0001;
        public const uint TVIF_IMAGE        = 0x0002;
        public const uint TVIF_PARAM        = 0x0004;
        public const uint TVIF_STATE        = 0x0008;
        public const uint TVIF_HANDLE       = 0x0010;
        public const uint TVIF_SELECTEDIMAGE= 0x0020;
        public const uint TVIF_CHILDREN     = 0x0040;
        public const uint TVIF_DI_SETITEM   = 0x1000;
        /// <summary>
        /// mask holds the TVIF_ bits that say which fields are to be read or filled. Field order
        /// follows the native item struct, because the struct is passed by ref to SendMessage.
        /// </summary>
        public struct TVITEM {
            public Int32 mask;
            internal IntPtr hItem;
            public Int32 state;
            public Int32 stateMask;
            internal IntPtr pszText;
            public Int32 cchTextMax;
            public Int32 iImage;
            public Int32 iSelectedImage;
            public Int32 cChildren;
            internal IntPtr lParam;
        }

        /// <summary>
        /// These are cleared by HideScrollbars and are not visible outside the class.
        /// </summary>
        const  int  WS_VSCROLL            = 0x00200000;
        const  int  WS_HSCROLL            = 0x00100000;

        [DllImport("coredll.dll")]  
        public static extern int SendMessage(IntPtr hwnd, uint msg, 
                                             uint wParam, ref TVHITTESTINFO lParam);
        [DllImport("coredll.dll", SetLastError=true)]  
        public static extern int SendMessage(IntPtr hwnd, uint msg, 
                                             uint wParam, ref TVITEM lParam);
        [DllImport("coredll.dll", SetLastError=true)] 
        private static extern IntPtr CreateWindowEx(
             uint dwExStyle, String lpClassName, String lpWindowName,
             uint dwStyle, int x, int y, int nWidth, int nHeight, 
             IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("coredll.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hwnd, int nIndex);
        [DllImport("coredll.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int newLong);
        /// <summary>
        /// This overload takes and returns IntPtr, so a window procedure pointer can be installed
        /// with GWL_WNDPROC. The int overload above is used for style bits.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="SetWindowLong")]
        public static extern IntPtr SetWindowLong(IntPtr hwnd, int nIndex, 
                                                  IntPtr dwNewLong);
        [DllImport("coredll.dll")]
        public static extern int CallWindowProc(IntPtr lpPrevWndFunc,
                                                IntPtr hwnd, uint msg, 
                                                uint wParam, int lParam);             
        [DllImport("coredll.dll")]
        public static extern int DefWindowProc(IntPtr hwnd, uint msg, 
                                               uint wParam, int lParam);             

        /// <summary>
        /// Returns the cursor position of the last message in the same packed form that
        /// LParamToPoint unpacks.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern uint GetMessagePos();

        [DllImport("aygshell.dll", SetLastError=true)]
        private static extern int SHInitExtraControls();
        private static readonly String WC_SIPPREF =  "SIPPREF";
        private static readonly uint WS_CHILD =       0x40000000;

        /// <summary>
        /// The low 16 bits give X and the high 16 bits give Y. For example, 0x00320014 gives (20,
        /// 50). Each half is read unsigned, so a low word of 0xFFFF gives 65535, not -1.
        /// </summary>
        public static Point LParamToPoint(int lParam)
        {
            uint uValue = (uint)lParam;
            return new Point((int)uValue & 0xffff, 
                             (int)((uValue & 0xffff0000) >> 16));
        }

        /// <summary>
        /// SHInitExtraControls is called first, before a window of the SIPPREF class is created.
        /// The window is a zero-sized child of hWnd, and its handle is returned.
        /// </summary>
        public static IntPtr InitWindow(IntPtr hWnd)
        {
            SHInitExtraControls();
            IntPtr hwndInputPanel = CreateWindowEx(0, WC_SIPPREF, "", WS_CHILD,
                                                   0, 0, 0, 0, hWnd,
                                                   IntPtr.Zero,IntPtr.Zero,IntPtr.Zero);

            return hwndInputPanel;
        }

        /// <summary>
        /// Matches the parameter list of DefWindowProc and the message part of CallWindowProc, so a
        /// handler of this type can pass messages on to either.
        /// </summary>
        public delegate int WndProc(IntPtr hwnd, uint msg, uint wParam, int lParam);

        /// <summary>
        /// Reads the current style and clears only the two scroll bits, keeping all other style
        /// bits. Because style is an int, the private int overload of SetWindowLong is picked. Its
        /// return value, the previous style, is only logged.
        /// </summary>
        public static void HideScrollbars(ScrollableControl c) {
            int style = GetWindowLong(c.Handle, GWL_STYLE);
            style &= ~WS_VSCROLL;
            style &= ~WS_HSCROLL;
            int result = SetWindowLong(c.Handle, GWL_STYLE, style);
            Log.info("result: " + result);
        }

        [DllImport("coredll.dll", SetLastError=true)]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam,
                                                StringBuilder pvParam,
                                                uint fWinIni);

        /// <summary>
        /// Each character is cast to a byte, keeping only its low 8 bits. A 20-byte output buffer
        /// is passed, and that array is returned whatever the native call reports; the returned
        /// length in cbDeviceIdOutput is not used.
        /// </summary>
        public static byte[] GetDeviceID(String appString) { 
            byte[] appdata = new byte[appString.Length];
            for (int i = 0; i < appdata.Length; i++) {
                appdata[i] = (byte) appString[i];
            }
            int cbApplicationData = appdata.Length;

            const int dwDeviceIDMethod = 1;
            byte[] deviceIdOutput = new byte[20];
            uint cbDeviceIdOutput = 20;

            GetDeviceUniqueID(appdata, cbApplicationData, 
                              dwDeviceIDMethod, deviceIdOutput, 
                              out cbDeviceIdOutput); 
            return deviceIdOutput;
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, so 0x0A gives "0A" and the 20-byte ID gives
        /// a 40-character string.
        /// </summary>
        public static String GetDeviceIDAsString(String appString) {
            byte[] bytes = GetDeviceID(appString);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++) {
                builder.Append(bytes[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public const uint SPI_GETPLATFORMTYPE = 257;
        public const uint SPI_GETOEMINFO      = 258;

        /// <summary>
        /// The 200 passed as uiParam matches the builder's capacity. The native return value is not
        /// checked, so the string is whatever the builder holds afterwards.
        /// </summary>
        public static String GetOEMInfo() {
            // Allocate a SB to be filled in with the OEM info.
            StringBuilder builder = new StringBuilder(200);

            // Get system information.
            SystemParametersInfo(SPI_GETOEMINFO, 200, builder, 0);

            return builder.ToString();
        }

        public static String GetPlatformType() {
            // Allocate a SB to be filled in with platform type.
            StringBuilder builder = new StringBuilder(200);

            // Get system information.
            SystemParametersInfo(SPI_GETPLATFORMTYPE, 200, builder, 0);

            return builder.ToString();
        }

        /// <summary>
        /// Walks HKLM\Software\Microsoft\ActiveSync one key at a time and stops quietly at the
        /// first key that is missing. Each output is set only when its value has the string kind
        /// and stays null otherwise, so one can be set while the other is null.
        /// </summary>
        public static void GetManufacturerAndModel(out String manufacturer,
                                                   out String model) {
            manufacturer = null;
            model = null;
            RegistryKey localMachine = null;
            RegistryKey softwareKey = null;
            RegistryKey microsoftKey = null;
            RegistryKey activeSyncKeyName = null;
            try {
                localMachine = Registry.LocalMachine;
                if (localMachine != null) {
                    softwareKey = localMachine.OpenSubKey("Software");
                    if (softwareKey != null) {
                        microsoftKey = softwareKey.OpenSubKey("Microsoft");
                        if (microsoftKey != null) {
                            activeSyncKeyName = microsoftKey.OpenSubKey("ActiveSync");
                            if (activeSyncKeyName != null) {
                                if (activeSyncKeyName.GetValueKind("DeviceManufacturer")
                                        == RegistryValueKind.String) {
                                    manufacturer = 
                                        (String) activeSyncKeyName.
                                                     GetValue("DeviceManufacturer");
                                }
                                if (activeSyncKeyName.GetValueKind("DeviceModel")
                                        == RegistryValueKind.String) {
                                    model = (String) activeSyncKeyName.
                                                      GetValue("DeviceModel");
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Console.Write("read registry error, " + e.Message + "\n" + e.StackTrace);
            } finally {
                // Keys are closed from the innermost outward. Each close is guarded, because a
                // lookup that stopped early leaves the deeper keys null.
                if (activeSyncKeyName != null) activeSyncKeyName.Close();
                if (microsoftKey != null) microsoftKey.Close();
                if (softwareKey != null) softwareKey.Close();
                if (localMachine != null) localMachine.Close();
            }
        }

        [DllImport("coredll.dll", SetLastError=true)]
        private static extern int GetDeviceUniqueID(
                    [In,Out] byte[] appdata, int cbApplictionData, 
                    int dwDeviceIDVersion, 
                    [In,Out] byte[]deviceIDOuput, out uint pcbDeviceIDOutput);

        [DllImport("coredll.dll")]
        public static extern bool ReleaseDC(
                                        IntPtr hwnd,
                                        IntPtr hdc);

        [DllImport("coredll.dll")]
        public static extern IntPtr GetDC(
                                        IntPtr hwnd);

        public const int WM_APP_CONNMGR = 0x0400;  
        public struct POINT {
            public int X;
            public int Y;
        }

        public struct PAINTSTRUCT {
            IntPtr  hdc;
            public bool   fErase;
            public GDIPlus.RECT rcPaint;  
            public bool   fRestore;  
            public bool   fIncUpdate;  
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[]  rgbReserved;  
        }

        [DllImport("coredll.dll")]  
        public static extern IntPtr BeginPaint(IntPtr hwnd, ref PAINTSTRUCT ps);

        [DllImport("coredll.dll")]  
        public static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);

        [DllImport("wininet.dll", SetLastError=true)] 
        internal static extern bool InternetGetConnectedState( 
            ref uint flags, uint dwReserved); 
 
        /// <summary>
        /// The flags filled in by the call are only logged at debug level; callers get just the
        /// boolean.
        /// </summary>
        public static bool IsInternetConnectionPossible() { 
            uint flags = 0; 
            bool isConnected = InternetGetConnectedState(
                ref flags, 0);
            if (Log.IsDebugEnabled) Log.debug(
                "conn: " + isConnected + ", status=" + flags); 
            return isConnected; 
        } 

        [DllImport("cellcore.dll", SetLastError=true)]
        internal static extern int ConnMgrMapURL( 
             string pwszUrl, 
             ref Guid pguid, 
             System.IntPtr pdwIndex ); 
 
        /// <summary>
        /// The status returned by ConnMgrMapURL is not checked. The guid is returned as the call
        /// leaves it.
        /// </summary>
        public static Guid MapURL(string url) { 
            Guid retGuid = Guid.Empty; 
            ConnMgrMapURL(url, ref retGuid, IntPtr.Zero); 
            return retGuid; 
        } 

        public const int CONNMGR_PARAM_GUIDDESTNET = 0x00000001; 
 
        // Set priority of connection 
        // These may need changing if your devices uses a different network 
        public const uint CONNMGR_PRIORITY_USERINTERATIVE = 0x00008000; 
        public const uint CONNMGR_PRIORITY_USERBACKGROUND = 0x00002000; 
        public const uint CONNMGR_PRIORITY_USERIDLE = 0x00000800; 
        /// <summary>
        /// Sequential layout keeps the native field order. cbSize must hold the marshaled size
        /// before the struct is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ConnectionInfo { 

            public uint cbSize; 
            public uint dwParams; 
            public uint dwFlags; 
            public uint dwPriority; 
            public Int32 bExclusive; 
            public Int32 bDisabled; 
             public Guid guidDestNet; 
            public IntPtr hWnd; 
            public uint uMsg; 
            public uint lParam; 
            public uint ulMaxCost; 
            public uint ulMinRcvBw; 
            public uint ulMaxConnLatency; 
        } 
 
        [DllImport("cellcore.dll", SetLastError=true)]
        internal static extern int ConnMgrEstablishConnectionSync( 
            ref ConnectionInfo ConnInfo, out IntPtr phConnection, 
            uint dwTimeout, out uint pdwStatus); 
 
        /// <summary>
        /// Priority is picked in order: idle wins over background, and background wins over
        /// interactive. For example, idle = false and background = true gives
        /// CONNMGR_PRIORITY_USERBACKGROUND. dwParams marks only guidDestNet as set.
        /// </summary>
        public static bool DialupInternetConnection(Guid destinationGuid, 
                                bool exclusive, bool background, bool idle) { 
            ConnectionInfo ci = new ConnectionInfo(); 
            ci.guidDestNet = destinationGuid; 
            // The size is taken from the struct's marshaled layout.
            ci.cbSize = (uint) Marshal.SizeOf(ci); 
            ci.dwParams = CONNMGR_PARAM_GUIDDESTNET; 
            ci.dwFlags = 0; 
            ci.dwPriority = idle ? CONNMGR_PRIORITY_USERIDLE 
                                 : background ? CONNMGR_PRIORITY_USERBACKGROUND 
                                              : CONNMGR_PRIORITY_USERINTERATIVE; 
            ci.bExclusive = exclusive? 1 : 0; 
            ci.bDisabled = 0; 
            ci.hWnd = (IntPtr) 0; 
            ci.uMsg = WM_APP_CONNMGR; 
            ci.lParam = 0; 
 
            uint result; 
            IntPtr connHandle; 
            // The call waits up to 0x7FFFFFFF milliseconds. The result is true only when the
            // native call returns 0; the connection handle and status are not passed back.
            int iRetValue = ConnMgrEstablishConnectionSync(ref ci, out connHandle, 
                                                           0x7FFFFFFF, out result); 
            return iRetValue == 0; 
        } 

		[DllImport("coredll.dll", SetLastError=true)] 
		internal static extern void SystemIdleTimerReset(); 

		[DllImport("coredll.dll", SetLastError=true)] 
		internal static extern bool PowerPolicyNotify(int dwMessage, int dwData); 

		/// <summary>
		/// Each member is a single distinct bit, so members can be OR-combined for the int
		/// stateFlags of SetSystemPowerState.
		/// </summary>
		internal enum PowerStateFlags:int 
			{ 
			ON = 0x00010000, 
			OFF = 0x00020000, 
			CRITICAL = 0x00040000, 
			BOOT = 0x00080000, 
			IDLE = 0x00100000, 
			SUSPEND = 0x00200000, 
			UNATTENDED = 0x00400000, 
			RESET = 0x00800000, 
			USER_IDLE = 0x01000000, 
			BACKLIGHT_ON = 0x02000000, 
			PASSWORD_PROTECTED = 0x04000000 
			} 

		[DllImport("coredll.dll", SetLastError=true)] 
		internal static extern int SetSystemPowerState(string psState, 
			int stateFlags, int options); 

		/// <summary>
		/// Fills buffer with the name of the current power state, up to bufferLength characters,
		/// and sets powerStateFlags.
		/// </summary>
		[DllImport("coredll.dll")] 
		internal static extern int GetSystemPowerState(StringBuilder buffer, 
			uint bufferLength, ref uint powerStateFlags); 

		[DllImport("cellcore.dll", SetLastError=true)] 
		internal static extern int tapiRequestMakeCall(string sAddr, 
			string lpszAppName, string lpszCalledParty, string lpszComment); 

		/// <summary>
		/// Only the number is passed; the name, party and comment arguments are null. The native
		/// result is dropped.
		/// </summary>
		public static void MakePhoneCall(string phoneNumber) { 
			tapiRequestMakeCall(phoneNumber, null, null, null); 
		}

        public const int PPN_UNATTENDEDMODE = 3;
    }
}
