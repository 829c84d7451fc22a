/*
 * Wraps the native ZIP32J and UNZIP32 libraries, passing them command strings that name the
 * archive together with the files or options. Zip builds archives and UnZip extracts or lists
 * them. Each method returns the library's result code, with 0 meaning success, except List, which
 * returns the listing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace nbasic {
    public static class Unzip32 {
        const int SIZE = 1024;
        const int NO_ERROR = 0;

        [DllImport("ZIP32J.DLL", SetLastError = true)]
        public static extern int Zip(int hwnd, string szCmdLine, byte[] szOutput, int dwSize);

        [DllImport("UNZIP32.DLL", SetLastError = true)]
        public static extern int UnZip(int hwnd, string szCmdLine, byte[] szOutput, int dwSize);

        /// <summary>
        /// Makes one Zip call per file, with the archive path first; the loop stops at the first
        /// nonzero code and returns it, and an empty array returns 0.
        /// </summary>
        public static int Deflate(object[] files, object zipFile) {
            byte[] msg = new byte[SIZE];
            string cmd;
            int ret = NO_ERROR;
            foreach (var filename in files) {
                cmd =
                    "\"" + zipFile.ToString() +
                    "\" \"" + filename.ToString() + "\"";
                ret = Unzip32.Zip(0, cmd, msg, SIZE);
                if (ret != NO_ERROR) { break; }
            }

            return ret;
        }
        public static int Deflate(object wildcard, object zipFile) {
            byte[] msg = new byte[SIZE];
            string cmd;
            int ret = NO_ERROR;
            cmd = "\"" + zipFile.ToString() + 
                "\" " + wildcard;
            ret = Unzip32.Zip(0, cmd, msg, SIZE);

            return ret;
        }
        /// <summary>
        /// Takes the archive first and the output directory second, the reverse of Unlha32.Inflate.
        /// </summary>
        public static int Inflate(object zipFile, object outDir) {
            byte[] msg = new byte[SIZE];
            int ret = NO_ERROR;

            string cmd = "-o \"" + zipFile.ToString() + "\"";
            // The command names no destination, so the current directory is switched to outDir for
            // the call and restored afterwards; this changes process-wide state while UnZip runs.
            string currentDir = System.IO.Directory.GetCurrentDirectory();
            System.IO.Directory.SetCurrentDirectory(outDir.ToString());
            ret = Unzip32.UnZip(0, cmd, msg, SIZE);
            System.IO.Directory.SetCurrentDirectory(currentDir);
            return ret;
        }
        public static object List(object zipFile, int size) {
            // A size of 0 or less falls back to a 10240-byte buffer; on a nonzero code the result
            // is an empty string.
            if (size <= 0) { size = 10240; }
            byte[] msg = new byte[size];
            string cmd;
            int ret = NO_ERROR;

            cmd = "-l \"" + zipFile.ToString() + "\"";
            ret = Unzip32.UnZip(0, cmd, msg, size);

            if (ret != NO_ERROR) { return ""; }

            // Decoded with the system default code page, then cut at the first NUL, which marks
            // the end of the written output.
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
