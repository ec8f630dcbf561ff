/*
 * Turns a password into a lowercase hex string. The ASCII bytes are padded with zeros or cut to
 * maxLength, packed into 32-bit big-endian words, and chained with XOR from a random seed. Encrypt
 * calls StrToUint32Array, GenerateRandom, ExOrProcess and UInt32ArrayToPassString in that order,
 * and the helpers share no state. The seed is written as the first word, so the output has
 * maxLength/4 + 1 words of 8 hex digits each; for CANON_PASS_LENGTH (32) that is 72 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JalveRen.Utils
{
    public class CanonPasswordEncrypt
    {
        public static readonly uint CANON_PASS_LENGTH = 32;
        public static readonly uint CANON_TOKEN_LENGTH = 64;

        public static string Encrypt(string password, uint maxLength)
        {
            uint[] uintArray = StrToUint32Array(password, maxLength);
            var seed = GenerateRandom();
            return UInt32ArrayToPassString(ExOrProcess(seed, uintArray));
        }

        private static uint GenerateRandom()
        {
            using (var random = RandomNumberGenerator.Create())
            {
                byte[] buf = new byte[4];
                random.GetBytes(buf);
                // The mask clears the top bit, so the seed always lies in 0 to 2^31-1.
                return BitConverter.ToUInt32(buf, 0) & 0x7FFFFFFF;
            }
        }

        private static uint[] StrToUint32Array(string password, uint maxLength)
        {
            // Trailing bytes that do not fill a whole word are dropped; maxLength 30 gives 7 words
            // covering 28 bytes.
            uint size = maxLength / 4;
            uint[] array = new uint[size];
            byte[] asciiByteArray = Encoding.ASCII.GetBytes(password);
            byte[] limitLengthByteArray = new byte[maxLength];
            // A shorter password leaves zero bytes at the end. Encoding.ASCII writes '?' for any
            // non-ASCII character.
            Array.Copy(asciiByteArray, 0, limitLengthByteArray, 0, Math.Min(asciiByteArray.Length, limitLengthByteArray.Length));
            int j = 0;
            for (int i = 0; i < size; i++)
            {
                byte[] tmp = new byte[4] { limitLengthByteArray[j], limitLengthByteArray[j + 1], limitLengthByteArray[j + 2], limitLengthByteArray[j + 3] };
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }
                array[i] = BitConverter.ToUInt32(tmp, 0);
                j += 4;
            }
            return array;
        }

        private static uint[] ExOrProcess(uint seed, uint[] passAsUInt32)
        {
           uint[] result = new uint[passAsUInt32.Length + 1];
            result[0] = seed;
            var before = seed;
            int count = 1;
            foreach (uint item in passAsUInt32)
            {
                // Each output word is the previous output word XOR the input word; for seed 5 and
                // words 3, 6 the result is 5, 6, 0.
                result[count] = before ^ item;
                before = result[count++];
            }
            return result;
        }

        private static string UInt32ArrayToPassString(uint[] array)
        {
            string result = "";
            foreach (uint item in array)
            {
                Byte[] buf = BitConverter.GetBytes(item);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(buf);
                }
                // BitConverter.ToString gives "AB-CD-EF-01", so removing the hyphens leaves
                // exactly 8 hex digits per word.
                result += BitConverter.ToString(buf).Replace("-", string.Empty);
            }
            return result.ToLower();
        }
    }
}
