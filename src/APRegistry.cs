/*
 * Stores two connection settings, an address string and a port number, as named values under one
 * subkey of the current user's registry hive. Both properties go through GetValue, which falls
 * back to a built-in default when the subkey or value is missing, and through SetValue, which
 * creates the subkey on the first write.
 */
using Microsoft.Win32;

namespace Garvevex.SerialComm
{
	internal static class APRegistry
	{
		private static string strRegKey            = "Software\\Garvevex\\AutoPoll";
		private static string strRedirectorAddress = "RedirectorAddress";
		private static string strRedirectorPort    = "RedirectorPort";

		public static string RedirectorAddress
		{
			get
			{
				return System.Convert.ToString(GetValue(strRedirectorAddress, "redirector.example"));
			}
			set
			{
				SetValue(strRedirectorAddress, value);
			}
		}

		public static int RedirectorPort
		{
			get
			{
				// A stored value that is not numeric makes ToInt32 throw; 80 is used only when
				// nothing is stored.
				return System.Convert.ToInt32(GetValue(strRedirectorPort, 80));
			}
			set
			{
				SetValue(strRedirectorPort, value);
			}
		}

		private static object GetValue(string strKey, object defaultValue)
		{
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(strRegKey);

			if (subkey != null)
			{
				defaultValue = subkey.GetValue(strKey, defaultValue);

				subkey.Close();
			}

			return defaultValue;
		}

		private static void SetValue(string strKey, object value)
		{
			// Opens the subkey for writing; CreateSubKey covers the case where nothing was ever
			// saved.
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(strRegKey, true);

			if (subkey == null)
			{
				subkey = Registry.CurrentUser.CreateSubKey(strRegKey);
			}

			subkey.SetValue(strKey, value);

			subkey.Close();
		}
	}
}
