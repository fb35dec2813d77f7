/*
 * Encrypts and decrypts strings with DES and carries the ciphertext as Base64. Encrypt and Decrypt
 * build their key from the local processor ID read through WMI by cpuID. Text encrypted on one
 * machine therefore decrypts only where the processor ID starts with the same eight characters.
 * EncryptGlobal builds its key from a fixed string, so its output does not depend on the machine.
 * All three methods use the same IV. Any failure inside their try blocks is logged and comes back
 * as the literal string "Error", so callers must test for that value.
 */
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace PelsaRo.Desktop
{
    public static class Crypto
    {
        /// <summary>
        /// cpuID is called before the try, so a WMI failure reaches the caller as an exception
        /// instead of the "Error" result.
        /// </summary>
        public static string Encrypt(string strText)
        {
            //This is here as it can throw an exception but Encrypt is not really set up to specifically handle such exception, this is not the best way though
            var prcsrId = cpuID();

            // Docs: https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.des.create
            // Docs: https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.des.createencryptor
            //       https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.cryptostream
            var key = new byte[20];
            var iv = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

            try
            {
                // DES needs an 8-byte key, and eight ASCII characters encode to exactly 8 bytes.
                // An ID shorter than eight characters makes Substring throw, which the catch turns
                // into "Error".
                key = Encoding.UTF8.GetBytes(prcsrId.Substring(0, 8));
                using (var des = DES.Create())
                {
                    var rawData = Encoding.UTF8.GetBytes(strText);
                    var memoryStream = new System.IO.MemoryStream();
                    var cryptoStream = new CryptoStream(memoryStream, des.CreateEncryptor(key, iv), CryptoStreamMode.Write);
                    cryptoStream.Write(rawData, 0, rawData.Length);
                    // FlushFinalBlock pads and writes the last block. Without it, the final
                    // partial block would be missing from the stream.
                    cryptoStream.FlushFinalBlock();

                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            catch (System.Exception ex)
            {
                // The stack trace is logged only when the Debug setting is on. Otherwise only the
                // message is logged.
                if (Settings.Current.Debug)
                {
                    Log.Write(LogLevel.Error, "Exception Thrown in Encrypt:" + ex.Message + "\rException Stack:" + ex.StackTrace);
                }
                else
                {
                    Log.Write(LogLevel.Error, "Exception Thrown in Encrypt:" + ex.Message);
                }
                return "Error";
            }
        }

        /// <summary>
        /// This works like Encrypt, but the key comes from the first eight characters of a fixed
        /// string instead of the processor ID. Decrypt uses the processor key, so it reverses this
        /// output only if those eight characters match.
        /// </summary>
        public static string EncryptGlobal(string strText)
        {
            var prcsrId = "KEY_HERE";
            var key = new byte[20];
            var iv = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
            try
            {
                key = Encoding.UTF8.GetBytes(prcsrId.Substring(0, 8));
                using (var des = DES.Create())
                {
                    var rawData = Encoding.UTF8.GetBytes(strText);
                    var memoryStream = new System.IO.MemoryStream();
                    var cryptoStream = new CryptoStream(memoryStream, des.CreateEncryptor(key, iv), CryptoStreamMode.Write);
                    cryptoStream.Write(rawData, 0, rawData.Length);
                    cryptoStream.FlushFinalBlock();

                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            catch (System.Exception ex)
            {
                if (Settings.Current.Debug)
                {
                    Log.Write(LogLevel.Error, "Exception Thrown in Encrypt:" + ex.Message + "\rException Stack:" + ex.StackTrace);
                }
                else
                {
                    Log.Write(LogLevel.Error, "Exception Thrown in Encrypt:" + ex.Message);
                }
                return "Error";
            }
        }

        /// <summary>
        /// This reverses Encrypt and needs the same processor-derived key and IV that were used to
        /// encrypt.
        /// </summary>
        public static string Decrypt(string strText)
        {
            //This is here as it can throw an exception but Decrypt is not really set up to specifically handle such exception, this is not the best way
            var prcsrId = cpuID();

            // Docs: https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.des.create
            //       https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.des.createdecryptor
            //       https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.cryptostream
            var key = new byte[20];
            var iv = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

            try
            {
                key = Encoding.UTF8.GetBytes(prcsrId.Substring(0, 8));
                using (var des = DES.Create())
                {
                    // Input that is not valid Base64 throws here. For example, passing Encrypt's
                    // five-character "Error" result fails and returns "Error" again.
                    var inputByteArray = Convert.FromBase64String(strText);
                    var memoryStream = new System.IO.MemoryStream();
                    var cryptoStream = new CryptoStream(memoryStream, des.CreateDecryptor(key, iv), CryptoStreamMode.Write);
                    cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
                    cryptoStream.FlushFinalBlock();

                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
            catch (System.Exception ex)
            {
                if (Settings.Current.Debug)
                {
                    Log.Write(LogLevel.Error, "Exception Thrown in Decrypt:" + ex.Message + "\rException Stack:" + ex.StackTrace);
                }
                else
                {
                    Log.Write(LogLevel.Error, "Exception Thrown in Decrypt:" + ex.Message);
                }
                return "Error";
            }
        }
        /// <summary>
        /// This reads the win32_processor instances and takes the processorID of the first one
        /// only, because the loop breaks after it. With no instances, it returns an empty string.
        /// </summary>
        public static string cpuID()
        {
            string cpuInfo = String.Empty;
            using ManagementClass managClass = new ManagementClass("win32_processor");
            using ManagementObjectCollection managCollec = managClass.GetInstances();
            foreach (ManagementObject managObj in managCollec)
            {
                if (cpuInfo == "")
                {
                    // A processor that reports no ID gives an empty one, which Encrypt and Decrypt
                    // turn into "Error".
                    cpuInfo = (managObj.Properties["processorID"].Value?.ToString() ?? "");
                    break;
                }
            }
            return cpuInfo;
        }
    }
}
