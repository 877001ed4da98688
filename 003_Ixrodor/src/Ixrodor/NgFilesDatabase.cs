/*
 * Keeps a process-wide set of MD5 fingerprints of data, each paired with a comment, so that data
 * can be checked against it. A static constructor loads NGFiles.txt and then NGFiles.Default.txt
 * from the application folder into a shared concurrent dictionary keyed by NgFileSignature.
 * IsMatch hashes a byte array and returns the stored comment for that hash. Append adds a new
 * fingerprint to the dictionary and writes it to a text file in the same line format.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ixrodor
{
	struct NgFileRecord : IEquatable<NgFileRecord>
	{
		public readonly NgFileSignature Signature;
		public readonly string Comment;
		public readonly bool Marked;

		public NgFileRecord(byte[] md5hash, string comment)
		{
			this.Signature = new NgFileSignature(md5hash);
			// A leading asterisk is stripped from the comment and recorded in Marked; ToString
			// puts it back, so a line written by Append parses back to the same record.
			if (comment.StartsWith("*")) {
				this.Comment = comment.Substring(1);
				this.Marked = true;
			} else {
				this.Comment = comment;
				this.Marked = false;
			}
		}
		public bool Equals(NgFileRecord other)
		{
			// Records compare by signature only, so two lines with the same hash but different
			// comments count as equal.
			return this.Signature == other.Signature;
		}
		public override bool Equals(object obj)
		{
			if (!(obj is NgFileRecord)) {
				return false;
			}
			return this.Equals((NgFileRecord)obj);
		}
		public override int GetHashCode()
		{
			return this.Signature.GetHashCode();
		}
		public override string ToString()
		{
			return Base32.ToBase32HexString(this.Signature.Hash) + "=" + (this.Marked ? "*" : "") + this.Comment;
		}

		public static NgFileRecord ParseLine(string line)
		{
			// The first 27 characters hold the encoded hash and the rest of the line is the
			// comment, which may be empty; a shorter line throws FormatException, which
			// LoadDatabase catches so the line is skipped.
			if (line.Length < 27) {
				throw new FormatException();
			}
			return new NgFileRecord(Base32.FromBase32HexString(line.Substring(0, 27)), line.Substring(27));
		}
	}

	public class NgFilesDatabase
	{
		private static readonly ConcurrentDictionary<NgFileSignature, NgFileRecord> records = new ConcurrentDictionary<NgFileSignature, NgFileRecord>();

		static NgFilesDatabase()
		{
			// Existing files load in this order, and since duplicates keep the entry already
			// present, a hash in NGFiles.txt wins over the same hash in NGFiles.Default.txt; a
			// file that throws while loading is skipped.
			string[] dbFiles = new[] { "NGFiles.txt", "NGFiles.Default.txt" }.Select(f => Path.Combine(Utility.AppPath, f)).Where(f => File.Exists(f)).ToArray();
			if (dbFiles.Length > 0) {
				foreach (var f in dbFiles) {
					try {
						LoadDatabase(f);
					} catch {
					}
				}
			}
		}

		private static Lazy<Encoding> SHIFT_JIS = new Lazy<Encoding>(() => Encoding.GetEncoding("shift_jis"), true);
		private static void LoadDatabase(string filename)
		{
			using (StreamReader sr = new StreamReader(filename, SHIFT_JIS.Value)) {
				string line;
				while ((line = sr.ReadLine()) != null) {
					if (string.IsNullOrWhiteSpace(line)) {
						continue;
					}
					try {
						NgFileRecord r = NgFileRecord.ParseLine(line);
						// The update delegate returns the existing record, so a later duplicate
						// hash never replaces an earlier one.
						records.AddOrUpdate(r.Signature, r, (s, rec) => rec);
					} catch (FormatException) {
					}
				}
			}
		}

		public static int RecordCount { get { return records.Count; } }
		public string IsMatch(byte[] data)
		{
			if (records.Count == 0) {
				return null;
			}
			byte[] digest;
			// The hash object belongs to the instance and is shared by IsMatch and Append; the
			// lock stops two calls on one instance from using it at the same time.
			lock (md5) {
				digest = md5.ComputeHash(data);
			}
			NgFileSignature sig = new NgFileSignature(digest);
			NgFileRecord r;
			if (records.TryGetValue(sig, out r)) {
				return r.Comment;
			}
			return null;
		}
		private readonly MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		public void Append(byte[] data, string comment)
		{
			byte[] digest;
			lock (md5) {
				digest = md5.ComputeHash(data);
			}
			NgFileRecord r = new NgFileRecord(digest, comment);
			// A hash that is already known keeps its old comment in memory, but the new line is
			// still appended to the file.
			records.AddOrUpdate(r.Signature, r, (sig, rec) => rec);
			string line = r.ToString();
			try {
				File.AppendAllText("NGFiles.txt", line + Environment.NewLine, SHIFT_JIS.Value);
			} catch (Exception) {
			}
		}
	}

	
	struct NgFileSignature : IEquatable<NgFileSignature>
	{
		public readonly byte[] Hash;
		private readonly int hashCode;

		public NgFileSignature(byte[] md5hash)
		{
			this.Hash = md5hash;
			this.hashCode = 0;
			// The hash code XORs the four 32-bit words taken from the first 16 bytes, so the hash
			// array must be at least 16 bytes long.
			this.hashCode ^= BitConverter.ToInt32(this.Hash, 0);
			this.hashCode ^= BitConverter.ToInt32(this.Hash, 4);
			this.hashCode ^= BitConverter.ToInt32(this.Hash, 8);
			this.hashCode ^= BitConverter.ToInt32(this.Hash, 12);
		}
		public static bool operator ==(NgFileSignature a, NgFileSignature b)
		{
			// Comparing the cached hash codes first rejects most unequal signatures before the
			// byte-by-byte comparison.
			return a.hashCode == b.hashCode && Utility.AreEqual(a.Hash, b.Hash);
		}
		public static bool operator !=(NgFileSignature a, NgFileSignature b)
		{
			return a.hashCode != b.hashCode || !Utility.AreEqual(a.Hash, b.Hash);
		}
		public bool Equals(NgFileSignature other)
		{
			return this == other;
		}
		public override bool Equals(object obj)
		{
			if (!(obj is NgFileSignature)) {
				return false;
			}
			return this.Equals((NgFileSignature)obj);
		}
		public override int GetHashCode()
		{
			return this.hashCode;
		}
		public override string ToString()
		{
			return string.Join("-", this.Hash.Select(octet => octet.ToString("X2")).ToArray());
		}
	}
}
