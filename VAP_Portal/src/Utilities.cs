/*
 * Provides TripleDES encryption of UTF-8 text to Base64 and back, with key and IV strings of any
 * length forced to 24 and 8 ASCII bytes. It also holds static license helpers: a checksum test on
 * dash-separated keys, WMI queries for the BIOS serial number and an HTML machine summary, and a
 * trial-expiry message built from a pipe-separated date string. The crypto class fixes its key and
 * IV at construction and creates a fresh provider for each call.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace VAP_Portal
{
    /// <summary>
    ///   TripleDES implementation.
    /// </summary>
    public class TripleDESImpl
    {
        /// <summary>
        /// Set once by the constructor; each Encrypt or Decrypt call assigns these to a new
        /// provider.
        /// </summary>
        private byte[] EncryptionKey { get; set; }
        private byte[] IV { get; set; }

        /// <summary>
        /// Longer strings are cut and shorter ones are repeated until long enough, then cut. For
        /// example, key "abcdefghij" becomes "abcdefghijabcdefghijabcd" and IV "abc" becomes
        /// "abcabcab". Trace.Assert reports if the resulting byte counts are not 24 and 8.
        /// </summary>
        public TripleDESImpl(string encryptionKey, string IV)
        {
            if (string.IsNullOrEmpty(encryptionKey))
                throw new ArgumentNullException("encryptionKey", "'encryptionKey' parameter cannot be null.");

            if (string.IsNullOrEmpty(IV))
                throw new ArgumentException("'IV' parameter cannot be null or empty.", "IV");

            // The same builder variable is reused below to build the IV.
            StringBuilder strEncryptionKeyAscii;
            if (encryptionKey.Length == 24)
                strEncryptionKeyAscii = new StringBuilder(encryptionKey);
            else if (encryptionKey.Length > 24)
                strEncryptionKeyAscii = new StringBuilder(encryptionKey.Substring(0, 24)); //remove extra characters
            else
            {
                strEncryptionKeyAscii = new StringBuilder(encryptionKey);
                while (strEncryptionKeyAscii.Length < 24)
                    strEncryptionKeyAscii.Append(encryptionKey);

                strEncryptionKeyAscii = new StringBuilder(strEncryptionKeyAscii.ToString().Substring(0, 24));
            }
            EncryptionKey = Encoding.ASCII.GetBytes(strEncryptionKeyAscii.ToString());

            System.Diagnostics.Trace.Assert(EncryptionKey.Length == 24, "Encryption key must be exactly 24 characters of ASCII text (24 bytes)");


            // Same pad-or-trim as for the key, but to 8 characters, which is the TripleDES block
            // size of 64 bits.
            if (IV.Length == 8)
                strEncryptionKeyAscii = new StringBuilder(IV);
            else if (IV.Length > 8)
                strEncryptionKeyAscii = new StringBuilder(IV.Substring(0, 8)); //remove extra characters
            else
            {
                strEncryptionKeyAscii = new StringBuilder(IV);
                while (strEncryptionKeyAscii.Length < 8)
                    strEncryptionKeyAscii.Append(IV);
                strEncryptionKeyAscii = new StringBuilder(strEncryptionKeyAscii.ToString().Substring(0, 8));
            }

            this.IV = Encoding.ASCII.GetBytes(strEncryptionKeyAscii.ToString());

            System.Diagnostics.Trace.Assert(this.IV.Length == 8, "Init. vector must be exactly 8 characters of ASCII text (8 bytes)");
        }

        /// <summary>
        /// The provider's defaults apply (CBC mode with PKCS7 padding), so a given text, key and IV
        /// always give the same Base64 output. For example, 5 input bytes pad to one 8-byte block,
        /// which is 12 Base64 characters.
        /// </summary>
        public string Encrypt(string textToEncrypt)
        {
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                des.Key = EncryptionKey;
                des.IV = IV;

                byte[] inputBytes = Encoding.UTF8.GetBytes(textToEncrypt);
                using (ICryptoTransform encryptor = des.CreateEncryptor())
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
            }
        }

        /// <summary>
        /// Needs the same key and IV strings that Encrypt used. Input that is not Base64 throws
        /// FormatException, and a mismatched key or IV typically fails the padding check with
        /// CryptographicException.
        /// </summary>
        public string Decrypt(string textToDecrypt)
        {
            byte[] inputBytes = Convert.FromBase64String(textToDecrypt);

            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                des.Key = EncryptionKey;
                des.IV = IV;

                using (ICryptoTransform decryptor = des.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
            }
        }
   }
}

/// <summary>
/// License related
/// </summary>
public class LicenseUtil
{
        /// <summary>
        /// The key must split into exactly six dash-separated groups. The sum of the first four
        /// groups plus the first two digits of group five must equal the number formed by the rest
        /// of group five followed by the first three characters of group six. Example: in
        /// "10-20-30-40-050-105" the sum is 10+20+30+40+5=105, and "0"+"105" parses to 105, so the
        /// key is valid. Non-numeric or too-short groups throw instead of returning false.
        /// </summary>
        public static bool ValidateLicense(string licenseKey)
        {
            bool retValue = false;
            string[] licArray = licenseKey.Split('-');
            if (licArray.Length != 6)
                return retValue;

            int keyValueTotal = int.Parse(licArray[4].Substring(2) + licArray[5].Substring(0, 3));
            int licenseTotal = int.Parse(licArray[4].Substring(0, 2));
            for (int i = 0; i < licArray.Length - 2; i++)
                licenseTotal += int.Parse(licArray[i]);

            if (licenseTotal == keyValueTotal)
                retValue = true;

            return retValue;
        }

        /// <summary>
        /// If several BIOS instances are returned, the last one wins. An empty serial becomes
        /// "NoSerialNumber", while a null property value would throw at ToString.
        /// </summary>
        public static string GetComputerSerialNumber()
        {
            String retValue = @"";
            ManagementObjectSearcher query = new ManagementObjectSearcher(@"SELECT * FROM Win32_bios");
            ManagementObjectCollection queryCollection = query.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                retValue = mo["SerialNumber"].ToString();
            }
            if (String.IsNullOrEmpty(retValue))
                retValue = @"NoSerialNumber";

            return retValue;
        }

        /// <summary>
        /// Builds an HTML fragment with "&lt;br&gt;" before each line. It covers operating system
        /// fields, computer system fields (the system type without a label, total memory in bytes)
        /// and every property of each BIOS instance.
        /// </summary>
        public static String GetComptuerInfo()
        {
            StringBuilder sb = new StringBuilder();

            ManagementObjectSearcher query = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem");
            ManagementObjectCollection queryCollection = query.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                sb.Append(@"<br>").Append(@"Name : " + mo["name"].ToString());
                sb.Append(@"<br>").Append(@"Version : " + mo["version"].ToString());
                sb.Append(@"<br>").Append(@"Manufacturer : " + mo["Manufacturer"].ToString());
                sb.Append(@"<br>").Append(@"Computer Name : " + mo["csname"].ToString());
                sb.Append(@"<br>").Append(@"Windows Directory : " + mo["WindowsDirectory"].ToString());
            }
            query = new ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem");
            queryCollection = query.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                sb.Append(@"<br>").Append(@"Manufacturer : " + mo["manufacturer"].ToString());
                sb.Append(@"<br>").Append(@"Model : " + mo["model"].ToString());
                sb.Append(@"<br>").Append(mo["systemtype"].ToString());
                sb.Append(@"<br>").Append(@"Total Physical Memory : " + mo["totalphysicalmemory"].ToString());
            }
            query = new ManagementObjectSearcher(@"SELECT * FROM Win32_bios");
            queryCollection = query.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                foreach (PropertyData propData in mo.Properties)
                {
                    sb.Append(@"<br>BIOS: ").Append(propData.Name).Append(@" = ").Append(propData.Value);
                }
            }
            return sb.ToString();
        }

    /// <summary>
    /// Returns an empty string when productCode passes ValidateLicense or when dataDateStr is "||".
    /// Otherwise field 1 is read as a Windows file time and shown as a local short date. A "0" in
    /// field 2 gives the "will expire" text, and any other value gives "already expired". Fewer
    /// than three fields gives the corruption message.
    /// </summary>
    public static String getTrialWarning(String productCode, String dataDateStr)
    {
        String retValue = "";
        if (!LicenseUtil.ValidateLicense(productCode) && dataDateStr != @"||")
        {
            String[] myDateArray = dataDateStr.Split('|');
            if (myDateArray.Length > 2)
            {
                if (myDateArray[2] == "0")
                {
                    retValue = "This proudct will expire on " + System.DateTime.FromFileTime(Int64.Parse(myDateArray[1])).ToShortDateString();
                }
                else
                {
                    retValue = "This proudct already expired on " + System.DateTime.FromFileTime(Int64.Parse(myDateArray[1])).ToShortDateString();
                }
            }
            else
                retValue = "Your license data may be corrupted.";
        }
        return retValue;
    }
}
