/*
 * Drives the native UNLHA32 archiver by building command strings and passing them to its Unlha
 * entry point. The command "a" adds files to an archive, "e" extracts into a directory and "l"
 * lists the contents. Each method returns the library's result code, where 0 means success, except
 * List, which returns the listing text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace nbasic {
    public static class Unlha32 {
        const int SIZE = 1024;
        const int NO_ERROR = 0;

        [DllImport("UNLHA32", SetLastError = true)]
        public static extern short UnlhaGetVersion();

        [DllImport("UNLHA32", SetLastError = true)]
        public static extern int UnlhaGetFileCount(string szLzhFile);

        [DllImport("UNLHA32", SetLastError = true)]
        public static extern int Unlha(int hwnd, string szCmdLine, byte[] szOutput, int dwSize);

        /// <summary>
        /// Adds each file with a separate call and stops at the first nonzero code, returning it;
        /// an empty array returns 0 without calling the library.
        /// </summary>
        public static int Deflate(object[] files, object lzhFile) {
            byte[] msg = new byte[SIZE];
            string cmd;
            int ret = NO_ERROR;
            foreach (var filename in files) {
                cmd =
                    "a \"" + lzhFile.ToString() +
                    "\" \"" + filename.ToString() + "\"";
                ret = Unlha32.Unlha(0, cmd, msg, SIZE);
                if (ret != NO_ERROR) { break; }
            }

            return ret;
        }
        public static int Deflate(object wildcard, object lzhFile) {
            byte[] msg = new byte[SIZE];
            string cmd;
            int ret = NO_ERROR;
            // The wildcard is appended without quotes, unlike the file names in the other
            // overload.
            cmd =
                "a \"" + lzhFile.ToString() +
                "\" " + wildcard;
            ret = Unlha32.Unlha(0, cmd, msg, SIZE);

            return ret;
        }
        public static int Inflate(object outDir, object lzhFile) {
            byte[] msg = new byte[SIZE];
            string cmd;
            int ret = NO_ERROR;

            string dir = outDir.ToString();
            // Appends a trailing backslash when one is missing, so out and out\ produce the same
            // command.
            if (dir.Substring(dir.Length - 1, 1) != "\\") { dir += "\\"; }
            cmd =
                "e \"" + lzhFile.ToString() +
                "\" \"" + dir + "\"";
            ret = Unlha32.Unlha(0, cmd, msg, SIZE);

            return ret;
        }
        public static object List(object lzhFile, int size) {
            // A size of 0 or less falls back to a 10240-byte output buffer.
            if (size <= 0) { size = 10240; }
            byte[] msg = new byte[size];
            string cmd;
            int ret = NO_ERROR;

            cmd = "l \"" + lzhFile.ToString() + "\"";
            ret = Unlha32.Unlha(0, cmd, msg, size);

            // A failed call yields an empty string instead of the result code.
            if (ret != NO_ERROR) { return ""; }

            // Decodes with the system ANSI code page; text from the first NUL on is dropped.
            var str = Encoding.Default.GetString(msg);
            int idx = str.IndexOf('\0');
            System.Console.WriteLine(idx);
            if (idx >= 0) {
                return str.Substring(0, idx);
            } else {
                return str;
            }
        }
    }

}
