/*
 * Finds the folder the program runs from, the full path of ixrodor.exe, and that file's assembly
 * version, once per process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Ixrodor {
	/// <summary>ユーティリティメソッドを集めた静的クラス。</summary>
	public static partial class Utility {
		/// <summary>アプリケーションが実行されているパスを取得する。</summary>
		public static readonly string AppPath;

		/// <summary>アプリケーションの実行ファイルへのパスを取得する。</summary>
		public static readonly string AppFile;

		/// <summary>プログラムのバージョンを取得する。</summary>
		public static readonly Version ProgramVersion;

		static Utility() {
			try {
				var asmloc = Assembly.GetEntryAssembly().Location;
				AppPath = Path.GetDirectoryName(asmloc);
				AppFile = Path.Combine(AppPath, "ixrodor.exe");
			} catch(Exception ex) {
				Trace.WriteLine(ex);
				// Any failure above, including a null entry assembly, falls back to the working
				// directory and a bare file name.
				AppPath = Environment.CurrentDirectory;
				AppFile = "ixrodor.exe";
			}

			// ProgramVersion stays null if the file is missing or cannot be read.
			if(File.Exists(AppFile)) {
				try {
					ProgramVersion = AssemblyName.GetAssemblyName(AppFile).Version;
				} catch(Exception ex) {
					Trace.WriteLine(ex);
				}
			}
		}
	}
}
