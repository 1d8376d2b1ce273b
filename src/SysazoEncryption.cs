/*
 * Reverses the input, reads it two hex digits at a time, XORs each byte with a fixed key and keeps
 * the low eight bits as one char; a final odd digit is read on its own.
 */
using System;
using System.Linq;

namespace DistributionServer
{
    /// <summary>
    /// Provides decryption routines.
    /// </summary>
    public static class SysazoEncryption
    {
        public static string DecryptString(string input)
        {
            input = new string(input.Reverse().ToArray());

            string output = "";

            while (input.Length > 0)
            {
                string hexPair = input.Length > 1 ? input.Substring(0, 2) : input;
                input = input.Length > 2 ? input.Substring(2) : "";

                // Non-hex text makes Convert.ToByte throw a FormatException, which is not caught
                // here.
                byte b = (byte)(Convert.ToByte(hexPair, 16) ^ 9000);
                output += ((char)b).ToString();
            }
            return output;
        }
    }
}
