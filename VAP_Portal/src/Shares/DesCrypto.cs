using System;
using System.Security.Cryptography;
using System.Text;

namespace VAP_Portal.Shares
{
    /// <summary>
    /// DES for the password handed to the remote desktop client: the key comes from the
    /// "domain\user" text, the IV is new each time and travels with the cipher text.
    /// </summary>
    public class DesCrypto
    {
        public static SymmetricAlgorithm generate(string keyText)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(keyText));
            byte[] key = new byte[8];
            Array.Copy(hash, key, key.Length);
            des.Key = key;
            des.GenerateIV();
            return des;
        }

        public static byte[] Encrypt(string plainText, SymmetricAlgorithm param)
        {
            byte[] input = Encoding.UTF8.GetBytes(plainText);
            return param.CreateEncryptor().TransformFinalBlock(input, 0, input.Length);
        }
    }
}
