using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Melmeza.MiracleService.Encrypt
{
    /// <summary>
    /// Decrypts the database password stored in ms.xml: Base64 text, TripleDES (ECB, PKCS7), keyed
    /// by the SecurityKey app setting (its MD5 hash when useHashing is true).
    /// </summary>
    public static class MS_Encrypt
    {
        public static string Decrypt(string cipherText, bool useHashing)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            string securityKey = ConfigurationManager.AppSettings["SecurityKey"];
            byte[] key;
            if (useHashing)
            {
                using (MD5 md5 = MD5.Create())
                {
                    key = md5.ComputeHash(Encoding.UTF8.GetBytes(securityKey));
                }
            }
            else
            {
                key = Encoding.UTF8.GetBytes(securityKey);
            }

            using (TripleDES des = TripleDES.Create())
            {
                des.Key = key;
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = des.CreateDecryptor())
                {
                    byte[] plainBytes = transform.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}
