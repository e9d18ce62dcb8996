/*
 * Utility methods that compute an MD5 checksum of a byte array and write bytes to a file. The
 * writer creates missing parent directories and falls back to a time-stamped name when the first
 * write fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace LanvoZa
{
    public class Helper
    {
        /// <summary>
        /// Empty input yields an empty string. Each hash byte is formatted with X1, so 0x0A gives
        /// "A" and 0xFF gives "FF".
        /// </summary>
        public static string ComputeChecksum(byte[] data)
        {
            if (data.Length < 1)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
            {
                foreach (byte b in md5.ComputeHash(data))
                    sb.Append(string.Format("{0:X1}", b));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the bytes were written at path, or the fallback file name
        /// when they were written under another name.
        /// </summary>
        public static string WriteFileEx(string path, byte[] bytes)
        {
            string newFileName = string.Empty;
            DirectoryInfo dirInfo = Directory.GetParent(path);
            // Missing ancestors are pushed from deepest to shallowest, so popping creates each
            // parent before its child.
            Stack<string> stack = new Stack<string>();
            while (!dirInfo.Exists)
            {
                stack.Push(dirInfo.FullName);
                dirInfo = dirInfo.Parent;
            }

            while (stack.Count > 0)
            {
                Directory.CreateDirectory(stack.Pop());
            }

            try
            {
                File.WriteAllBytes(path, bytes);
                return string.Empty;
            }
            catch (Exception)
            {
                // The fallback name is the file name only; the file is written beside the original.
                newFileName = GetNewFileName(path);
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), newFileName), bytes);
                return newFileName;
            }
        }

        private static string GetNewFileName(string vsFileName)
        {
            // Inserts the current time, to the millisecond, between name and extension: a.txt
            // becomes "a_" plus 15 digits plus ".txt".
            return Path.GetFileNameWithoutExtension(vsFileName) + "_" + DateTime.Now.ToString("yyMMddHHmmssfff") + Path.GetExtension(vsFileName);
        }
    }
}
