/*
 * Reports which .NET Framework releases are installed by reading the Install, Version and SP
 * values under the machine's NET Framework Setup registry keys, and reports the running CLR
 * version. Each property reads the registry again on every call, so nothing is cached. The V4
 * checks combine the Full and Client keys and tell releases apart by the minor version or an exact
 * version match.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace Ixrodor
{
	public static class Platform
	{
		/// <summary>
		/// Framework
		/// </summary>
		public static class Framework
		{
			static bool IsInstalled(string keyName)
			{
				// Registry.GetValue returns null when the key is missing, and Convert.ToString
				// turns that into an empty string, so a missing key or value counts as not
				// installed.
				return Convert.ToString(Registry.GetValue(keyName, "Install", "0")) == "1";
			}
			static Version GetVersion(string keyName)
			{
				var value = Registry.GetValue(keyName, "Version", null) as string;
				if (value == null)
					return null;

				// A Version string that does not parse makes new Version throw.
				return new Version(value);
			}
			static int GetServicePackLevel(string keyName)
			{
				// The ?? 0 covers a missing key, where GetValue returns null; a missing SP value
				// yields the default 0.
				return int.Parse((Registry.GetValue(keyName, "SP", 0) ?? 0).ToString());
			}

			public static bool IsCompatibleForV40F { get { return V4.FullInstalled; } }
			public static bool IsCompatibleForV40C { get { return V4.Installed; } }
			public static bool IsCompatibleForV45 { get { return V4.V45Installed; } }

			/// <summary>
			/// .NET Framework 3.5
			/// </summary>
			public static class V35
			{
				private const String V35KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";

				/// <summary>
				/// 実装がインストールされている?
				/// </summary>
				public static bool Available { get { return IsInstalled(V35KEY); } }

				/// <summary>
				/// サービスパック番号
				/// </summary>
				public static int ServicePackLevel { get { return GetServicePackLevel(V35KEY); } }

				/// <summary>
				/// オリジナルのみインストール
				/// </summary>
				public static bool ORGInstalled { get { return Available && ServicePackLevel == 0; } }

				/// <summary>
				/// サービスパック1も含めてインストール
				/// </summary>
				public static bool SP1Installed { get { return Available && ServicePackLevel == 1; } }

				/// <summary>
				/// V3.5 SP1 以上に対応しているか
				/// </summary>
				public static bool IsCompatibleForSP1 { get { return Available && 1 <= ServicePackLevel; } }
			}

			/// <summary>
			/// .NET Framework 4.0
			/// </summary>
			public static class V4
			{
				private const String V4CKEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client";
				private const String V4FKEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
				static Version VersionOfFull { get { return GetVersion(V4FKEY); } }
				static Version VersionOfClient { get { return GetVersion(V4CKEY); } }

				/// <summary>
				/// 実装がインストールされている?
				/// </summary>
				public static bool Installed { get { return FullInstalled || ClientInstalled; } }
				/// <summary>
				/// True only when the Full key's Install value is 1.
				/// </summary>
				public static bool FullInstalled { get { return IsInstalled(V4FKEY); } }
				public static bool ClientInstalled { get { return IsInstalled(V4CKEY); } }

				public static bool V40Installed { get { return V40FInstalled || V40CInstalled; } }
				/// <summary>
				/// Example: a Full version of 4.0.30319 has Minor 0 and counts as 4.0, while
				/// 4.5.51209 has Minor 5 and counts for V45Installed.
				/// </summary>
				public static bool V40FInstalled { get { return FullInstalled && VersionOfFull.Minor == 0; } }
				public static bool V40CInstalled { get { return ClientInstalled && VersionOfClient.Minor == 0; } }

				/// <summary>
				/// Version equality compares all four parts, so only a stored value with four
				/// parts, 4.0.30319.0, matches.
				/// </summary>
				public static bool V40FORGInstalled { get { return VersionOfFull == new Version("4.0.30319.0"); } }
				public static bool V40CORGInstalled { get { return VersionOfClient == new Version("4.0.30319.0"); } }

				public static bool V45Installed { get { return FullInstalled && VersionOfFull.Minor >= 5; } }
			}

			/// <summary>
			/// .NET Framework 3.0
			/// </summary>
			public static class V30
			{
				private const String V30KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0\Setup";

				/// <summary>
				/// 実装がインストールされている?
				/// (インストールしていても上位バージョン実行中は無効と判断される)
				/// </summary>
				public static bool Available { get { return IsInstalled(V30KEY); } }
			}

			/// <summary>
			/// .NET Framework 1.0
			/// </summary>
			public static class V10
			{
				private const String V10KEY1 = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Active Setup\Installed Components\{78705f0d-e8db-4b2d-8193-982bdda15ecd}";
				private const String V10KEY2 = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Active Setup\Installed Components\{FDC11A6F-17D1-48f9-9EA3-9051954BAA24}";
			}

			/// <summary>
			/// .NET Framework 1.1
			/// </summary>
			public static class V11
			{
				private const String V11KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v1.1.4322";
			}

			/// <summary>
			/// .NET Framework 2.0
			/// </summary>
			public static class V20
			{
				private const String V20KEY = @"HKEY_LOCAL_MACHINE\Software\Microsoft\NET Framework Setup\NDP\v2.0.50727";
			}
		}

		/// <summary>
		/// ランタイム
		/// </summary>
		public static class Runtime
		{
			public static Version Version
			{
				get
				{
					// The returned string starts with a v, such as v4.0.30319; it is stripped
					// before parsing, and null is returned when parsing fails.
					var value = RuntimeEnvironment.GetSystemVersion();
					if (value != null)
					{
						Version ver;
						if (Version.TryParse(value.TrimStart(new[] { 'V', 'v' }), out ver))
							return ver;
					}
					return null;
				}
			}
		}
	}
}
