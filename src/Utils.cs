/*
 * Static helpers for Twofish-CBC encryption and decryption through BouncyCastle, GZip
 * decompression of a byte range, form-style URL encoding, and conversion between DateTime and
 * milliseconds since the Unix epoch. encryptText, decryptText and decryptBytes all use one key
 * built once in the static constructor and, for text, UTF-8. Both directions build the same padded
 * CBC cipher from a key alone, so the decrypt overloads undo exactly what twofishEncrypt produces.
 * urlEncode walks the string once, copying safe characters and turning every other character into
 * percent-escaped hex of its bytes in the chosen encoding.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;
using System.IO;

namespace Prireria.JiveTalk
{
    /// <summary>
    /// Utility functions for encrypting and such.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Holds one '\0'; twofishDecrypt trims it from both ends of decrypted text.
        /// </summary>
        public static char[] PADDING = new char[1];

        private static readonly DateTime jan_01_1970 = new DateTime(1970, 1, 1);

        /// <summary>
        /// Shared by encryptText, decryptText and decryptBytes; set once in the static constructor
        /// before any of them can run.
        /// </summary>
        private static readonly byte[] key;

        static Utils()
        {
            key = Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER");
        }

        public static byte[] encryptText(string plainText)
        {
            return twofishEncrypt(key, plainText, Encoding.UTF8);
        }

        public static string decryptText(byte[] bytes)
        {
            return twofishDecrypt(key, bytes, Encoding.UTF8);
        }

        public static byte[] decryptBytes(byte[] bytes)
        {
            return twofishDecrypt(key, bytes);
        }

        public static byte[] twofishEncrypt(byte[] key, string plainText, Encoding encoding)
        {
            // If there is no input, then return an empty array with no error
            if (plainText == null || plainText.Length == 0)
            {
                // Null and empty text both encrypt to an empty array rather than a padded block,
                // and twofishDecrypt maps an empty array back to empty output.
                return new byte[0];
            }

            byte[] plainBytes = encoding.GetBytes(plainText);

            // Create a cipher and encrypt data
            BufferedBlockCipher Cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));

            // Only a key is supplied, with no IV parameter; twofishDecrypt is built the same way,
            // which is what lets the two round-trip.
            KeyParameter KeyParm = new KeyParameter(key);
            Cipher.Init(true, KeyParm);

            // With the padded cipher and 16-byte Twofish blocks, the output is rounded up to whole
            // blocks, e.g. 5 plain bytes give 16 and 16 plain bytes give 32, so the array needs no
            // trimming afterwards.
            byte[] cipherBytes = new byte[Cipher.GetOutputSize(plainBytes.Length)];
            int Length = Cipher.ProcessBytes(plainBytes, 0, plainBytes.Length, cipherBytes, 0);
            // DoFinal writes the padding block after the bytes ProcessBytes already wrote at
            // offset Length.
            Cipher.DoFinal(cipherBytes, Length);

            return cipherBytes;
        }

        public static byte[] Unzip(byte[] input, int offset, int length)
        {
            // Returns empty for null or empty input, or when offset + length runs past the end of
            // input.
            if (input == null || input.Length == 0 || input.Length < offset + length)
                return new byte[0];

            MemoryStream msIn = new MemoryStream(input, offset, length);
            System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(
                msIn, System.IO.Compression.CompressionMode.Decompress);

            // input.Length / 2 only sets the starting capacity; the stream grows as needed.
            using (MemoryStream output = new MemoryStream(input.Length / 2))
            {
                byte[] buffer = new byte[4096];
                int len;
                // Reads decompressed data in 4 KB chunks until Read returns 0 at the end of the
                // GZip stream.
                while ((len = zipStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    output.Write(buffer, 0, len);
                }
                return output.ToArray();
            }
        }

        public static string twofishDecrypt(byte[] key, byte[] cipherBytes, Encoding charset)
        {
            byte[] bytes = twofishDecrypt(key, cipherBytes);
            if (bytes == null || bytes.Length == 0)
                return "";

            string plainText = charset.GetString(bytes, 0, bytes.Length);
            // Whitespace is trimmed first, then '\0', so "hi\0" becomes "hi", but "hi \0" becomes
            // "hi " because the space sat under the NUL when Trim() ran.
            plainText = plainText.Trim().Trim(PADDING);
            return plainText;
        }

        public static byte[] twofishDecrypt(byte[] key, byte[] cipherBytes)
        {
            // If there is no input, then return no decrypt no error
            if (cipherBytes == null || cipherBytes.Length == 0)
            {
                // Null or empty ciphertext yields an empty array, which the string overload turns
                // into "".
                return new byte[0];
            }

            // Create a cipher and decrypt the data
            BufferedBlockCipher Cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new TwofishEngine()));
            KeyParameter KeyParm = new KeyParameter(key);
            Cipher.Init(false, KeyParm);

            // GetOutputSize is an upper bound here, since padding is only removed in DoFinal.
            byte[] bufInOut = new byte[Cipher.GetOutputSize(cipherBytes.Length)];
            int Length = Cipher.ProcessBytes(cipherBytes, 0, cipherBytes.Length, bufInOut, 0);
            // DoFinal strips the padding and throws if it does not check out, such as under a
            // different key; Length then holds the true plaintext size, e.g. 16 cipher bytes of a
            // 5-byte plaintext give 5.
            Length += Cipher.DoFinal(bufInOut, Length);
            // Cuts the buffer down to the real plaintext so callers never see leftover zero bytes.
            Array.Resize(ref bufInOut, Length);

            return bufInOut;
        }

        #region UrlEncode stuffs
        /// <summary>
        /// Maps 0-15 to one uppercase hex digit, e.g. 11 gives 65 + 1 = 'B'.
        /// </summary>
        public static char toHexChar(int digitValue)
        {
            //use epxlicit ascii values to ensure don't get extended char
            if (digitValue < 10)
                return (char)(48 + digitValue); // '0'
            else
                return (char)(65 + (digitValue - 10)); // 'A'
        }

        public static string urlEncode(string url)
        {
            return urlEncode(url, Encoding.UTF8);
        }

        /// <summary>
        /// ASCII letters, digits and " -_.*" are passed through unescaped; space is accepted here
        /// because urlEncode then rewrites it as '+'.
        /// </summary>
        public static bool dontNeedEncoding(int c)
        {
            if (c >= 'a' && c <= 'z') return true;
            else if (c >= 'A' && c <= 'Z') return true;
            else if (c >= '0' && c <= '9') return true;
            else if (c == ' ' || c == '-' || c == '_' || c == '.' || c == '*') return true;

            return false;
        }

        /// <summary>
        /// Throws on a null string at s.Length. Example: "a b" becomes "a+b", and 'é' in UTF-8
        /// becomes "%C3%A9".
        /// </summary>
        public static string urlEncode(string s, Encoding enc)
        {
            bool needToChange = false;
            bool wroteUnencodedChar = false;
            StringBuilder output = new StringBuilder(s.Length);
            MemoryStream ms = new MemoryStream(10);
            BinaryWriter writer = new BinaryWriter(ms, enc);
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                int c = chars[i];
                if (dontNeedEncoding(c))
                {
                    if (c == ' ')
                    {   // if space, convert to plus
                        c = '+';
                        needToChange = true;
                    }
                    output.Append((char)c);
                    wroteUnencodedChar = true;
                }
                else
                {
                    if (wroteUnencodedChar)
                    {   // we wrote a normal char
                        // need to create a new writer since we're 
                        // re-using the existing buffer
                        writer = new BinaryWriter(ms, enc);
                        wroteUnencodedChar = false;
                    }

                    //encode it and write it out
                    if (!char.IsSurrogatePair(s, i)) writer.Write(chars, i, 1);
                    if (c >= 0xD800 && c <= 0xDBFF)
                    {
                        // if high surrogate, encode surrogate pair now
                        if ((i + 1) < s.Length)
                        {
                            int d = chars[i + 1];
                            if (d >= 0xDC00 && d <= 0xDFFF)
                            {
                                writer.Write(chars, i, 2);
                                // Skips the low surrogate, which has just been encoded with its
                                // partner.
                                i++;
                            }
                        }
                    }
                    writer.Flush();

                    // pull the byte array out of the underlying stream
                    byte[] bytes = ms.GetBuffer();

                    // Bounded by ms.Length rather than the GetBuffer array, whose length can
                    // exceed the bytes actually written.
                    for (int j = 0; j < ms.Length; j++)
                    {
                        output.Append('%');
                        char ch = toHexChar((bytes[j] >> 4) & 0xF);
                        output.Append(ch);
                        ch = toHexChar(bytes[j] & 0xF);
                        output.Append(ch);
                    }
                    // A fresh stream and writer per escaped character keep earlier bytes from
                    // being emitted again.
                    ms = new MemoryStream(10);
                    writer = new BinaryWriter(ms, enc);
                    needToChange = true;
                }
            }
            // Returns the original instance untouched when no character needed escaping or
            // rewriting.
            return (needToChange) ? output.ToString() : s;
        }
        #endregion

        public static long systemTimeInMillis()
        {
            //get current system time... this is java/win32 style, its the time in milliseconds
            //since jan 1, 1970 (or "the epoch")

            TimeSpan sinceEpoch = DateTime.UtcNow - jan_01_1970;
            // The cast drops any fractional millisecond.
            return (long)sinceEpoch.TotalMilliseconds;
        }

        /// <summary>
        /// Converts milliseconds since jan 1, 1970 to a DateTime.
        /// </summary>
        public static DateTime FromUnixTime(long ts)
        {
            // Treats ts as UTC milliseconds from the epoch, e.g. 86400000 gives one day past it;
            // the result is not converted to local time.
            return jan_01_1970.AddMilliseconds(ts);
        }

    }

}
