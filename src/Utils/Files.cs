using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace JalveRen.Utils
{
    public static class Files
    {
        /// <summary>All lines of a text file (UTF-8 unless the file has another BOM).</summary>
        public static IEnumerable<string> LoadFile(string filePath)
        {
            return File.ReadAllLines(filePath);
        }

        /// <summary>
        /// True when the MD5 of the file, as hex (either case), equals hash.
        /// </summary>
        public static bool CheckHash(string filePath, string hash)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                string actual = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                return string.Equals(actual, hash.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
