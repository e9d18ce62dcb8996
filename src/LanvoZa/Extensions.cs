/*
 * Helpers the commands use to turn bytes into UTF-8 text and back, slice arrays, encode integers,
 * find separators in raw packets and send on sessions. ToBytes and ToInt32 form a matched pair:
 * both use big-endian order whatever the platform's byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using System.Runtime.CompilerServices;
using SimpleHelpers;
using System.IO;

namespace LanvoZa
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the index just after the matchedCount-th occurrence of mark. For example, in
        /// bytes "a*b*c" with mark '*' and matchedCount 2, the second '*' is at index 3, so the
        /// result is 4. A null or empty source returns -1, as does one with too few occurrences.
        /// </summary>
        public static int SearchMark<T>(this IList<T> source, T mark, int matchedCount)
          where T : IEquatable<T>
        {
            if (source == null)
                return -1;

            int result = 0;
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i].Equals(mark))
                    result++;

                if (result == matchedCount)
                    return i + 1;

            }
            return -1;
        }

        /// <summary>
        /// A null array gives an empty string instead of throwing.
        /// </summary>
        public static string ToUTF8String(this byte[] source)
        {
            if (source == null)
            {
                return string.Empty;
            }

            return Encoding.UTF8.GetString(source);
        }

        /// <summary>
        /// Encoding.GetBytes throws ArgumentNullException when the string is null.
        /// </summary>
        public static byte[] ToUTF8Bytes(this string source)
        {
            return Encoding.UTF8.GetBytes(source);
        }

        /// <summary>
        /// Puts the most significant byte first by reversing BitConverter's little-endian output.
        /// For example, 258 becomes 00 00 01 02.
        /// </summary>
        public static byte[] ToBytes(this int source)
        {
            var bs = BitConverter.GetBytes(source);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bs);

            }
            return bs;
        }

        /// <summary>
        /// Reads the first four bytes as a big-endian value, undoing ToBytes. With fewer than four
        /// bytes, the Array.Copy inside Sub throws.
        /// </summary>
        public static int ToInt32(this byte[] source)
        {
            var bs = source.Sub(0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bs);
            }

            return BitConverter.ToInt32(bs, 0);
        }

        /// <summary>
        /// Array.Copy throws when startIndex plus count runs past the end of source.
        /// </summary>
        public static T[] Sub<T>(this T[] source, int startIndex, int count)
        {
            T[] data = new T[count];
            Array.Copy(source, startIndex, data, 0, count);
            return data;
        }

        /// <summary>
        /// Copies from startIndex to the end. When startIndex is at or past the end, it returns
        /// null rather than an empty array.
        /// </summary>
        public static T[] Sub<T>(this T[] source, int startIndex)
        {
            var count = source.Length - startIndex;

            if (count <= 0)
                return null;

            T[] data = new T[count];

            Array.Copy(source, startIndex, data, 0, count);

            return data;
        }

        /// <summary>
        /// Appends all of data, then cuts the list back so only the first count elements of data
        /// remain. For example, a list of 3 with data of length 5 and count 2 becomes 8 elements,
        /// then RemoveRange(5, 3) leaves 5. When count exceeds data.Length, every element is kept.
        /// </summary>
        public static void AddRange<T>(this List<T> source, T[] data, int count)
        {
            var c = source.Count;
            source.AddRange(data);
            if (count <= data.Length)
            {
                source.RemoveRange(c + count, data.Length - count);
            }
        }

        public static void Send<TAppSession, TRequestInfo>(this AppSession<TAppSession, TRequestInfo> source, byte[] data)
          where TAppSession : AppSession<TAppSession, TRequestInfo>, IAppSession, new()
          where TRequestInfo : class, IRequestInfo
        {
            // Sends the whole array in one call.
            source.Send(data, 0, data.Length);
        }

        public static bool IsNullOrEmpty(this string source)
        {
            return string.IsNullOrEmpty(source);
        }


        /// <summary>
        /// Builds the cache key from the absolute path in upper case. Relative and absolute
        /// spellings of one file, in any letter case, give the same key; UploadFile uses it to
        /// evict cached file bytes.
        /// </summary>
        public static string GetCacheKey(this string source)
        {
            return Path.GetFullPath(source).ToUpper();
        }

        /// <summary>
        /// Passes the message straight to the session as text.
        /// </summary>
        public static void NeedFurtherProcess(this BinaryAppSession session, string message)
        {
            session.Send(message);
        }
    }
}
