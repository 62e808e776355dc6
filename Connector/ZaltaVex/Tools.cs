/*
 * Static helpers that turn a hex string into bytes or unmanaged memory, copy a string into
 * unmanaged ANSI memory, and read the registry for the installed Outlook version and its bitness.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZaltaVex
{
	public class Tools
	{
		/// <summary>
		/// Reads the string two characters at a time as hex byte values, so "0aFF" gives {0x0A,
		/// 0xFF}. The input needs an even length.
		/// </summary>
		public static byte[] ConvertStringToByte16(string propValue)
		{
			int num;
			propValue.ToLower();
			byte[] numArray = new byte[propValue.Length / 2];
			int length = 0;
			num = 0;
			if (num < propValue.Length)
			{
				do
				{
					numArray[length] = Convert.ToByte(string.Concat(propValue[num].ToString(), propValue[num + 1].ToString()), 16);
					length++;
					num = num + 2;
				}
				while (num < propValue.Length);
			}
			return numArray;
		}

		public static unsafe sbyte* StringToCharPointer(string str)
		{
			// The memory comes from the unmanaged heap, and the caller must free it with
			// Marshal.FreeHGlobal.
			IntPtr intPtr = Marshal.StringToHGlobalAnsi(str);
			return (sbyte*)intPtr.ToPointer();
		}

		public static IntPtr ConvertStringToPointer(string value)
		{
			IntPtr zero = IntPtr.Zero;
			byte[] numArray = Tools.ConvertStringToByte16(value);
			// The block holds one byte per hex pair; the caller owns it and frees it with
			// Marshal.FreeHGlobal.
			zero = Marshal.AllocHGlobal(numArray.Length);
			Marshal.Copy(numArray, 0, zero, numArray.Length);
			return zero;
		}

		public static string GetOutlookVerStr()
		{
			string outlook;
			RegistryKey classesRoot = Registry.ClassesRoot;
			string str = "Outlook.Application\\CurVer";
			classesRoot = Registry.ClassesRoot.OpenSubKey(str);
			if (classesRoot == null)
			{
				return "";
			}
			outlook = (string)classesRoot.GetValue("");
			if (string.IsNullOrEmpty(outlook))
			{
				return "";
			}
			// Only these two registry values map to a version; any other value gives an empty
			// string.
			if (outlook == "Outlook.Application.15")
			{
				return "15.0";
			}
			if (outlook == "Outlook.Application.16")
			{
				return "16.0";
			}
			return "";
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Is64Bit()
		{
			RegistryKey registryKey;
			string outlookVerStr = Tools.GetOutlookVerStr();
			registryKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\Microsoft\\Office\\{0}\\Outlook", outlookVerStr), false);
			// Returns true only when Bitness is a string equal to "x64". A missing key, a
			// non-string value or "x86" gives false.
			if (registryKey != null && registryKey.GetValue("Bitness") != null && registryKey.GetValue("Bitness").GetType() == typeof(string))
			{
				return registryKey.GetValue("Bitness").Equals("x64");
			}
			return false;
		}
	}
}
