using System.Security.Cryptography;
using System.Text;

namespace DistributionServer
{
    /// <summary>
    /// AES in CBC mode with PKCS7 padding over UTF-8 text: the format of the "Default" patterns of
    /// a profile, whose SearchFor holds the cipher text in base64.
    /// </summary>
    public class CommonTask
    {
        public byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            using (ICryptoTransform encryptor = CreateAes(Key, IV).CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            }
        }

        public string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            using (ICryptoTransform decryptor = CreateAes(Key, IV).CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length));
            }
        }

        private static Aes CreateAes(byte[] Key, byte[] IV)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }
    }
}
