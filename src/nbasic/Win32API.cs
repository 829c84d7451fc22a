/*
 * Calls the Windows API through P/Invoke to show message boxes and to read the system directory
 * path.
 */
using System.Runtime.InteropServices;

namespace nbasic {
    public static class Win32API {
        public const uint MB_OK = 0x00000000;
        public const uint MB_OKCANCEL = 0x00000001;
        public const uint MB_YESNO = 0x00000004;

        /// <summary>
        /// Button identifiers returned by MessageBox; Confirm returns IDOK or IDCANCEL, so callers
        /// compare its result against these.
        /// </summary>
        public const uint IDOK = 1;
        public const uint IDCANCEL = 2;
        public const uint IDYES = 6;
        public const uint IDNO = 7;


        [DllImport("Kernel32.dll")]
        private static extern unsafe uint GetSystemDirectory(
            sbyte* lpBuffer,
            uint uSize
            );

        [DllImport("User32.dll")]
        private static extern int MessageBox(
            int handle,
            string message,
            string title,
            uint options);


        public static unsafe string getSysDir() {
            // GetSystemDirectory writes a NUL-terminated path into this 1024-element stack buffer,
            // and new string(sbyte*) reads up to that NUL.
            sbyte* lpBuffer = stackalloc sbyte[1024];
            Win32API.GetSystemDirectory(lpBuffer, 1024);
            string rt = new string(lpBuffer);
            return rt;
        }
        public static void Alert(string msg) {
            Win32API.MessageBox(0, msg, "Alert", MB_OK);
        }
        public static int Confirm(string msg) {
            return Win32API.MessageBox(0, msg, "Confirm", MB_OKCANCEL);
        }
    }
}
