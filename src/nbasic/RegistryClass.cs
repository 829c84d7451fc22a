/**************************************************************

	Registry.cs
		
		レジストリクラス

　レジストリの読み書きを行なうクラスです。




***************************************************************/

using System;
using Microsoft.Win32;

namespace nbasic {
	/// <summary>
	/// レジストリクラス
	/// </summary>
	public static class RegistryClass  {
        #region 定数
        /** HKEY_CURRENT_USERのキー */
        public const string HKCU = @"HKEY_CURRENT_USER\";
        /** HKEY_USERのキー */
        public const string HKUS = @"HKEY_USERS\";
        /** HKEY_LOCAL_MACHINEのキー */
        public const string HKLM = @"HKEY_LOCAL_MACHINE\";
        /** HKEY_CLASSES_ROOTのキー */
        public const string HKCR = @"HKEY_CLASSES_ROOT\";
        /** HKEY_CURRENT_CONFIGのキー */
        public const string HKCC = @"HKEY_CURRENT_CONFIG\";

        /** HKEY_CURRENT_USERのSoftware\\Microsoft\\Windows\\CurrentVersion下のキー */
        public const string WINDOWS_CU = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\" +
                                       "CurrentVersion\\";

        /** HKEY_LOCAL_MACHINEのSoftware\\Microsoft\\Windows\\CurrentVersion下のキー */
        public const string WINDOWS_LM = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\" +
                                       "CurrentVersion\\";

        /** HKEY_CURRENT_USERのSOFTWAREのキー */
        public const string SOFTWARE_CU = @"HKEY_CURRENT_USER\Software\";

        /** HKEY_LOCAL_MACHINEのSOFTWAREのキー */
        public const string SOFTWARE_LM = @"HKEY_LOCAL_MACHINE\SOFTWARE\";
        #endregion

        #region 外部から呼び出されるメソッド
        /// <summary>
		/// 指定したキーにおける現在値を返す。
		/// </summary>
		/// <param name="key">値を取得するキー</param>
		/// <returns>指定したキーにおける現在値</returns>
		public static object GetValue(string key)  {
			// 指定したキーを分割
			int index = key.LastIndexOf('\\');
			// Everything before the last backslash is the key path and the rest is the value name:
			// HKEY_CURRENT_USER\Software\App\Size gives path HKEY_CURRENT_USER\Software\App and
			// value Size. A key without a backslash gives index -1, and Substring throws
			// ArgumentOutOfRangeException.
			String dir = key.Substring(0,index);
			String subKey = key.Substring(index+1);

			// 指定したキーの現在値を返す
			object obj = Registry.GetValue(dir,subKey,"");
			// Registry.GetValue returns "" when the value name is missing and null when the key
			// path does not exist.
			return obj;
		}

		/// <summary>
		/// 指定したキーに値を設定する。
		/// </summary>
		/// <param name="key">キー</param>
		/// <param name="value">値</param>
		public static void SetValue(string key,object value)  {
			// 指定したキーを分割
			int index = key.LastIndexOf('\\');
			// Same split as GetValue; Registry.SetValue creates the key path if it does not exist.
			String dir = key.Substring(0,index);
			String subKey = key.Substring(index+1);
            // 指定したキーに値を設定する。
            Registry.SetValue(dir,subKey,value);
		}

		/// <summary>
		/// 新規キーを作成する。
		/// </summary>
		/// <param name="keyName">新規キー</param>
		public static void CreateKey(string keyName)  {
            // HKEY_CURRENT_USER/Softwareにkeyを作成
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\" + keyName);
		}

		/// <summary>
		/// 指定したキーのサブキーを返す。
		/// </summary>
		/// <param name="key">対象キー</param>
		/// <returns>指定したキーのサブキー</returns>
		public static string [] GetSubKeys(string key)  {
			// 指定したキーの先頭部分を取得
			string topDirName = "";
			// 指定したキーから先頭部分を除いて取得
			string StringKey = "";
			// 指定したキーを操作するためのレジストリキー
			Microsoft.Win32.RegistryKey regKey = null;
			// カレントユーザーを指定したキー
			if(key.IndexOf(HKCU) == 0)  {
				// Only HKEY_CURRENT_USER\ and HKEY_LOCAL_MACHINE roots are recognised; keys under
				// any other root leave topDirName empty and produce an empty array.
				topDirName = "HKCU";
				StringKey = key.Substring(HKCU.Length);
			}
            // マシンを指定したキー
            else if (key.IndexOf("HKEY_LOCAL_MACHINE") == 0)
            {
                topDirName = "HKLM";
                // HKLM.Length includes the trailing backslash, so HKEY_LOCAL_MACHINE\SOFTWARE\X
                // becomes SOFTWARE\X.
                StringKey = key.Substring(HKLM.Length);
            }
            // 取得したキーからレジストリキーを取得
			if(topDirName == "HKCU") {
				// Keys are opened read-only.
				regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringKey,false);
			}
			else if(topDirName == "HKLM")
			{	
				regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringKey,false);
			}
			// 指定したキーが存在しない場合は空の配列を返す
			if(regKey == null)  {
				// Both an unknown root and a missing key end here.
				return new string[]{};
			}
			// The using disposes the opened key after its subkey names are read.
			using(regKey) return regKey.GetSubKeyNames();
		}

		/// <summary>
		/// 指定したキーの値名を返す。
		/// </summary>
		/// <param name="key">対象キー</param>
		/// <returns>指定したキーの値名</returns>
		public static string [] GetValueNames(string key)  {
			// 指定したキーの先頭部分を取得
			string topDirName = "";
			// 指定したキーから先頭部分を除いて取得
			string StringKey = "";
			// 指定したキーを操作するためのレジストリキー
			Microsoft.Win32.RegistryKey regKey = null;
			// カレントユーザーを指定したキー
			if(key.IndexOf(HKCU) == 0) {
				// Same root handling as GetSubKeys: only current-user and local-machine keys are
				// read.
				topDirName = "HKCU";
				StringKey = key.Substring(HKCU.Length);
			}
			// マシンを指定したキー
			else if(key.IndexOf("HKEY_LOCAL_MACHINE") == 0) {
				topDirName = "HKLM";
				StringKey = key.Substring(HKLM.Length);
			}
			// 取得したキーからレジストリキーを取得
			if(topDirName == "HKCU")  {
				regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringKey,false);
			}
			else if(topDirName == "HKLM") {
				regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringKey,false);
			}      // 指定したキーが存在しない場合は空の配列を返す
			if(regKey == null)  {
				// Missing keys and unrecognised roots give an empty array rather than null.
				return new string[]{};
			}
			// The key is disposed once the value names are copied; an unnamed default value
			// appears as an empty string.
			using(regKey) return regKey.GetValueNames();
		}
		#endregion
	}
}
