/*
 * Tests the shared helpers one group per test: Base32 hex, the atomic wrappers, invariant date
 * text, property change events, XML dictionaries, once-only disposal, extension methods on
 * collections, strings, streams and time spans, and .NET Framework detection through the registry.
 * The framework test writes registry keys that Platform reads, so its setup and cleanup must
 * surround all of its asserts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace Ixrodor.Tests
{
	public class CodeTests
	{
		[Fact]
		public void Base32HexEncodingAndDecodingAreExactInverses()
		{
			// A fixed seed makes the data repeatable, and lengths 0 to 20 reach every remainder of
			// a five-byte group several times, including the empty array.
			var random = new Random(7);
			for (var length = 0; length <= 20; ++length)
			{
				var data = new byte[length];
				random.NextBytes(data);
				Assert.Equal(data, Base32.FromBase32HexString(Base32.ToBase32HexString(data)));
			}
			// Encoding writes no padding, while decoding accepts lower case and '=' padding; 'W'
			// lies outside the 0-9, A-V alphabet and is rejected.
			Assert.Equal("V7", Base32.ToBase32HexString(new byte[] { 0xFF }));
			Assert.Equal(new byte[] { 0xFF }, Base32.FromBase32HexString("v7=="));
			Assert.Throws<FormatException>(() => Base32.FromBase32HexString("0W"));
		}

		[Fact]
		public void AtomicsHoldAndConvertTheirValues()
		{
			AtomicDateTime time = new DateTime(2026, 1, 2);
			AtomicTimeSpan span = TimeSpan.FromHours(1);
			time.Set(new DateTime(2026, 1, 3));
			span.Set(TimeSpan.FromHours(2));
			// Jan 3 00:00 minus two hours is Jan 2 22:00, which shows that Set replaced both
			// starting values.
			Assert.Equal(new DateTime(2026, 1, 2, 22, 0, 0), time - span);
			Assert.Equal(TimeSpan.FromHours(2), (TimeSpan)span);

			// a value read while another thread sets it
			var reads = 0;
			// The writer keeps setting until the reader has finished its reads, so every read
			// races a write; reaching 100000 shows no read threw or stalled.
			new Thread(() => { while (reads < 100000) time.Set(DateTime.UtcNow); }) { IsBackground = true }.Start();
			new Thread(() => { for (; reads < 100000; ++reads) _ = (DateTime)time; }) { IsBackground = true }.Start();
			Wait.Until(() => reads == 100000);
			Assert.Equal(100000, reads);
		}

		[Fact]
		public void DatesAreWrittenAndReadInTheInvariantFormat()
		{
			var time = new DateTime(2026, 12, 11, 6, 5, 4, 320);
			// 320 ms is written as ".32" and read back exactly; a time with a nonzero last
			// millisecond digit would not round-trip through two digits.
			Assert.Equal("2026/12/11 06:05:04.32", Utility.Serialize(time));
			Assert.Equal(time, Utility.GetDateTime("2026/12/11 06:05:04.32"));
			Assert.Equal("11 Dec 2026", time.ToInvariantString("dd MMM yyyy"));
			// The text is read month first, giving December 11 at midnight.
			Assert.Equal(time.Date, InvariantDateTime.Parse("12/11/2026"));
			Assert.False(InvariantDateTime.TryParse("2026-12-11", "yyyy/MM/dd", System.Globalization.DateTimeStyles.None, out _));
			Assert.Throws<FormatException>(() => Utility.GetDateTime("2026/12/11"));
		}

		/// <summary>
		/// Exposes the protected FirePropertyChanged so the test can raise events by name.
		/// </summary>
		class Notifier : NotifyPropertyChangedImpl
		{
			public void Fire(string name) { FirePropertyChanged(name); }
		}

		[Fact]
		public void PropertyChangedReachesOnlyTheSubscribedHandlers()
		{
			var notifier = new Notifier();
			var names = new List<string>();
			PropertyChangedEventHandler handler = (sender, e) => names.Add(e.PropertyName);
			notifier.Fire("None");
			notifier.PropertyChanged += handler;
			notifier.Fire("Name");
			notifier.PropertyChanged -= handler;
			notifier.Fire("Gone");
			Assert.Equal(new[] { "Name" }, names);
		}

		[Fact]
		public void SerializableDictionaryRoundTripsThroughXml()
		{
			var serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
			foreach (var dict in new[] { new SerializableDictionary<string, int> { { "a", 1 }, { "b", 2 } }, new SerializableDictionary<string, int>() })
			{
				var writer = new StringWriter();
				serializer.Serialize(writer, dict);
				var read = (SerializableDictionary<string, int>)serializer.Deserialize(new StringReader(writer.ToString()));
				// Both sides are sorted by key because the dictionary keeps no order; the empty
				// dictionary must round-trip too.
				Assert.Equal(dict.OrderBy(p => p.Key), read.OrderBy(p => p.Key));
			}
		}

		class Counted : DisposableImpl
		{
			public int Count;
			public bool Fail;
			/// <summary>
			/// Counts each call and throws on request, to show that Dispose runs this once and that
			/// its exception is not passed on.
			/// </summary>
			protected override void DisposeImpl()
			{
				++Count;
				if (Fail)
				{
					throw new InvalidOperationException();
				}
			}
		}

		class Throwing : IDisposable
		{
			public void Dispose() { throw new NotSupportedException(); }
		}

		[Fact]
		public void DisposableIsDisposedOnceAndSwallowsItsFailure()
		{
			var once = new Counted();
			once.Dispose();
			once.Dispose();
			Assert.True(once.Disposed);
			Assert.Equal(1, once.Count);
			var failing = new Counted { Fail = true };
			failing.Dispose();
			Assert.True(failing.Disposed);
		}

		[Fact]
		public void ExtensionsOfDictionariesQueuesStringsAndTimeSpans()
		{
			var dict = new Dictionary<string, int> { { "a", 1 } };
			Assert.Equal(1, dict.GetValueOr("a", 5));
			Assert.Equal(5, dict.GetValueOr("b", 5));
			Assert.Equal(0, dict.GetValueOr("b"));
			Assert.Equal(3, ((int?)null).GetValueOr(3));
			// The object overload returns the fallback as it is when the nullable is empty.
			Assert.Equal("none", ((int?)null).GetValueOr((object)"none"));
			Assert.Single(dict.FlushLocked());
			Assert.Empty(dict);

			var queue = new ConcurrentQueue<int>(new[] { 1, 2 });
			Assert.Equal(new[] { 1, 2 }, queue.Flush().ToArray());
			Assert.True(queue.IsEmpty);

			// The last character is a full-width space, and it counts as blank too.
			Assert.True(" \t\r\n　".IsBlank());
			Assert.True("x ".IsNotBlank());
			Assert.True(((string)null).IsNullOrBlank());
			Assert.False("x".IsNullOrBlank());

			Assert.Equal(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(2).Multiply(1.5));
			Assert.Equal(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2).Divide(2));
			Assert.Equal(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(-2).Abs());
		}

		[Fact]
		public void UtilityHelpersForCollectionsStreamsThreadsAndDisposal()
		{
			List<int> list = null;
			Utility.Add(ref list, 1);
			Utility.Add(ref list, 2);
			Dictionary<string, int> dict = null;
			Utility.Add(ref dict, "a", 1);
			Assert.Equal(1, dict["a"]);
			Assert.Equal(new[] { 1, 2 }, list.ToArrayLocked());
			Assert.Equal(new[] { 2, 4 }, list.ToArrayLocked(i => i * 2));
			Assert.Equal(new[] { 1, 2 }, list.ToArrayLockedWith(dict));
			Assert.True(list.RemoveLocked(1));
			Assert.False(list.RemoveLocked(1));
			Assert.Equal(new[] { 2 }, list.FlushLocked());
			Assert.Empty(list);

			var stream = new MemoryStream();
			stream.WriteBytes(Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
			stream.Position = 0;
			Assert.Equal(new byte[] { 0, 1, 2 }, stream.ReadBytes(3));
			Assert.Equal(4997, stream.ReadToEnd().Length);
			// At the end of the stream ReadBytes still returns an array of the full length, left
			// as zeros.
			Assert.Equal(new byte[2], stream.ReadBytes(2));
			Assert.Throws<ArgumentOutOfRangeException>(() => stream.ReadBytes(-1));

			var signal = new AutoResetEvent(false);
			var thread = new Thread(() => signal.WaitOne());
			thread.Start();
			// The thread blocks on the signal; afterwards it has ended and the signal is disposed,
			// as the next two checks confirm.
			thread.JoinSafely(signal, null);
			Assert.False(thread.IsAlive);
			Assert.Throws<ObjectDisposedException>(() => signal.Set());

			// DisposeWithoutException returns null on success and the caught exception on failure.
			Assert.Null(new MemoryStream().DisposeWithoutException());
			Assert.IsType<NotSupportedException>(new Throwing().DisposeWithoutException());
			((IDisposable)null).DisposeIfNotNull();
			var counted = new Counted();
			Utility.DisposeAndNull(ref counted);
			Assert.Null(counted);

			Assert.True(Utility.AreEqual((string[])null, null));
			Assert.False(Utility.AreEqual(new[] { "a" }, null));
			Assert.False(Utility.AreEqual(new[] { "a" }, new[] { "b" }));
			Assert.True(Utility.AreEqual(new byte[] { 1 }, new byte[] { 1 }));
			Assert.False(Utility.AreEqual(new byte[] { 1 }, new byte[] { 1, 2 }));
		}

		[Fact]
		public void FrameworkIsDetectedFromTheRegistry()
		{
			var store = Path.Combine(Path.GetTempPath(), "ixrodor-registry-" + Guid.NewGuid().ToString("N"));
			// Mono keeps its registry in files; pointing MONO_REGISTRY_PATH at a fresh temp folder
			// keeps these keys away from the user's registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
			const string ndp = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\";
			Registry.SetValue(ndp + @"v4\Full", "Install", 1);
			Registry.SetValue(ndp + @"v4\Full", "Version", "4.5.51209");
			Registry.SetValue(ndp + "v3.5", "Install", 1);
			Registry.SetValue(ndp + "v3.5", "SP", 1);
			try
			{
				Assert.True(Platform.Framework.IsCompatibleForV45);
				Assert.True(Platform.Framework.IsCompatibleForV40C);
				// No Client key and no v4.0 entry were written, so both report false although the
				// Full key exists.
				Assert.False(Platform.Framework.V4.ClientInstalled);
				Assert.False(Platform.Framework.V4.V40Installed);
				Assert.True(Platform.Framework.V35.SP1Installed);
				Assert.False(Platform.Framework.V35.ORGInstalled);
				Assert.False(Platform.Framework.V30.Available);
				Assert.Equal(4, Platform.Runtime.Version.Major);

				// A newer 4.8 version string still counts as compatible with 4.5.
				Registry.SetValue(ndp + @"v4\Full", "Version", "4.8.04084");
				Assert.True(Platform.Framework.IsCompatibleForV45);
			}
			finally
			{
				// Removing the key tree and the store leaves nothing behind for later tests, even
				// when an assert fails.
				Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup");
				if (Directory.Exists(store))
				{
					Directory.Delete(store, true);
				}
			}
		}
	}
}
