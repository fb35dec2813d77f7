using System.Security.Cryptography;
using System.Text;

namespace PelsaRo.Utilities.Security
{
	public static class Crypto
	{
		/// <summary>
		/// Encrypts strings using CpuID as the key (useful for saved localised passwords in code)
		/// </summary>
		/// <param name="strText"></param>
		/// <returns></returns>
		public static string Encrypt(string strText)
		{
			// cpuID runs outside the try, so a WMI failure throws to the caller instead of
			// returning "Error". Text encrypted here decrypts only on a machine with the same
			// first processor ID.
			string cpudata = cpuID();
			byte[] byKey = new byte[20];
			// Decrypt relies on this same IV, so equal input always yields equal output.
			byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
			try
			{
				// DES takes an 8-byte key, built from the first 8 characters of the ID. An ID
				// shorter than 8 characters, including an empty one when no processor is found,
				// throws and ends in the catch.
				byKey = Encoding.UTF8.GetBytes(cpudata.Substring(0, 8));
				using(DES des = DES.Create())
				{
					byte[] inputByteArray = Encoding.UTF8.GetBytes(strText);
					MemoryStream ms = new MemoryStream();
					CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(byKey, IV), CryptoStreamMode.Write);
					cs.Write(inputByteArray, 0, inputByteArray.Length);
					cs.FlushFinalBlock();
					return Convert.ToBase64String(ms.ToArray());
				}
			}
			catch(Exception x)
			{
				Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "\rError in Crypto.cs/Encrypt()\rException Thrown:" + x.Message);
				// Failure returns the text "Error" instead of throwing, so callers must check for
				// it.
				return "Error";
			}
		}
		/// <summary>
		/// Encrypts text using a global key (this will result in the same encrypted string on any computer)
		/// </summary>
		/// <param name="strText"></param>
		/// <returns></returns>
		public static string EncryptGlobal(string strText)
		{
			// A fixed key gives the same output on every machine. Only its first 8 characters are
			// used.
			string cpudata = "CHANGEME";
			byte[] byKey = new byte[20];
			byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
			try
			{
				byKey = Encoding.UTF8.GetBytes(cpudata.Substring(0, 8));
				using(DES des = DES.Create())
				{
					byte[] inputByteArray = Encoding.UTF8.GetBytes(strText);
					MemoryStream ms = new MemoryStream();
					CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(byKey, IV), CryptoStreamMode.Write);
					cs.Write(inputByteArray, 0, inputByteArray.Length);
					cs.FlushFinalBlock();
					return Convert.ToBase64String(ms.ToArray());
				}
			}
			catch(Exception x)
			{
				Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "Exception Thrown in EncryptGlobal:" + x.Message);
				return "Error";
			}
		}
		/// <summary>
		/// Reverses Encrypt only with the same processor ID. Input that is not Base64 or was made
		/// on another machine returns "Error".
		/// </summary>
		public static string Decrypt(string strText)
		{
			string cpudata = cpuID();
			byte[] byKey = new byte[20];
			byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
			try
			{
				byKey = Encoding.UTF8.GetBytes(cpudata.Substring(0, 8));
				using(DES des = DES.Create())
				{
					byte[] inputByteArray = Convert.FromBase64String(strText);
					MemoryStream ms = new MemoryStream();
					CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(byKey, IV), CryptoStreamMode.Write);
					cs.Write(inputByteArray, 0, inputByteArray.Length);
					cs.FlushFinalBlock();
					return Encoding.UTF8.GetString(ms.ToArray());
				}
			}
			catch(Exception x)
			{
				Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "\rError in Crypto.cs/Encrypt()\rException Thrown:" + x.Message);
				return "Error";
			}
		}
		public static string cpuID()
		{
			// Safeguard for non-Windows environments
			if(!OperatingSystem.IsWindows())
				return "FALLBACK";

			//Uses first CPU identifier available in order of preference
			//Don't get all identifiers, as very time consuming
			string cpuInfo = String.Empty;
			// Queries WMI and uses only the first processor's ID. A null ID throws.
			using System.Management.ManagementClass mc = new System.Management.ManagementClass("win32_processor");
			using System.Management.ManagementObjectCollection moc = mc.GetInstances();

			foreach(System.Management.ManagementObject mo in moc)
			{
				if(cpuInfo == "")
				{
					//Get only the first CPU's ID
					cpuInfo = mo.Properties["processorID"].Value.ToString();
					break;
				}
			}
			return cpuInfo;
		}
	}
}
