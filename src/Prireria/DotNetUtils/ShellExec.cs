/*
 * Launches a file through the Windows CE shell by calling ShellExecuteEx from coredll.dll. The
 * file path is copied as UTF-16 into a zero-filled native buffer, and a SHELLEXECUTEEX record
 * pointing at that buffer is passed to the call. Only the file path is set; verb, parameters and
 * directory stay null. The buffer comes from LocalAlloc and is released with LocalFree in a
 * finally block, whether the call succeeds or throws.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Prireria.DotNetUtils
{
    public class ShellExec
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order so the native side finds each one
        /// at the offset it expects; the IntPtr fields carry native string pointers or handles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHELLEXECUTEEX
        {
            public uint    cbSize;
            public uint    fMask;
            public IntPtr  hwnd;
            public IntPtr  lpVerb;    // _In_opt_  LPCTSTR lpVerb;
            public IntPtr  lpFile;    // _In_      LPCTSTR lpFile;
            public IntPtr  lpParameters;  // _In_opt_  LPCTSTR lpParameters;
            public IntPtr  lpDirectory;   // _In_opt_  LPCTSTR lpDirectory;
            public int     nShow;
            public IntPtr  hInstApp;  // [Out]     HINSTANCE hInstApp;
            public IntPtr  lpIDList;  // _In_opt_  LPVOID lpIDList;
            public IntPtr  lpClass;   // _In_opt_  LPCTSTR lpClass;
            public IntPtr  hKeyClass;    // _In_opt_  HKEY hKeyClass;
            public uint    dwHotKey; // DWORD dwHotKey;
            public IntPtr  hIcon; // union {HANDLE hIcon;  HANDLE hMonitor;}
            public IntPtr  hProcess;// [Out]     HANDLE hProcess;
        }

        /// <summary>
        /// All three imports resolve from coredll.dll, so this class can only run where that
        /// library exists.
        /// </summary>
        [DllImport("coredll.dll")]
        static extern int ShellExecuteEx(ref SHELLEXECUTEEX ex);

        [DllImport("coredll.dll")]
        static extern IntPtr LocalAlloc(int flags, int size);

        [DllImport("coredll.dll")]
        static extern void LocalFree(IntPtr ptr);

        public static void ExecuteFile(string file)
        {
            // Two bytes per UTF-16 char plus two for the terminator, e.g. "abc" gives 3 * 2 + 2 =
            // 8 bytes.
            int length = file.Length * 2 + 2;
            // Zero-filling is what makes the last two bytes a UTF-16 null terminator, since
            // nothing else writes them.
            IntPtr ptr = LocalAlloc(0x40 /*LMEM_ZEROINIT*/, length);
            try
            {
                // Copies only the character bytes (length - 2), e.g. 6 of the 8 bytes for "abc",
                // leaving the zeroed terminator untouched.
                Marshal.Copy(Encoding.Unicode.GetBytes(file), 0, ptr, length - 2);
                SHELLEXECUTEEX info = new SHELLEXECUTEEX();

                // 60 is fifteen 4-byte fields, which is the record's size where IntPtr is 4 bytes.
                info.cbSize = 60;
                info.cbSize = 60;
                info.dwHotKey = 0;
                info.fMask = 0;
                info.hIcon = IntPtr.Zero;
                info.hInstApp = IntPtr.Zero;
                info.hProcess = IntPtr.Zero;
                info.lpClass = IntPtr.Zero;
                info.lpDirectory = IntPtr.Zero;
                info.lpIDList = IntPtr.Zero;
                info.lpParameters = IntPtr.Zero;
                info.lpVerb = IntPtr.Zero;
                info.nShow = 0;
                info.lpFile = ptr;
                
                ShellExecuteEx(ref info);
            }
            finally
            {
                // Runs even if the copy or the call throws, so the native buffer is not left
                // allocated.
                LocalFree(ptr);
            }
        }
    }
}
