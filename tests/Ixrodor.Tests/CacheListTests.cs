/*
 * Tests CacheList: each entry carries a time, listings run newest first, and a background cleaner
 * trims entries by age or by count, so the first test polls with Wait.Until instead of asserting
 * at once.
 */
using System;
using Xunit;

namespace Ixrodor.Tests
{
	public class CacheListTests
	{
		[Fact]
		public void CleanerDropsEntriesPastTheirAgeOrCount()
		{
			using (var byAge = new CacheList<string>(TimeSpan.FromMinutes(10), "age"))
			{
				byAge.Add("old", Chronos.UtcNow.AddHours(-1));
				byAge.Add("new");
				Wait.Until(() => byAge.Count == 1);
				Assert.Equal(new[] { "new" }, byAge.ToArray());
			}
			using (var byCount = new CacheList<int>(3, "count"))
			{
				for (var i = 1; i <= 4; ++i)
				{
					// Times one second apart make 4 the newest, so after trimming only 4 and 3 are
					// left.
					byCount.Add(i, Chronos.UtcNow.AddSeconds(i));
				}
				Wait.Until(() => byCount.Count < 3);
				Assert.Equal(new[] { 4, 3 }, byCount.ToArray());
			}
		}

		[Fact]
		public void EntriesAreKeptNewestFirstAndRefreshedOnlyWhenAsked()
		{
			var start = Chronos.UtcNow;
			var cache = new CacheList<string>(TimeSpan.FromDays(1), "order");
			cache.Add("a", start);
			cache.Add("b", start.AddSeconds(2));
			Assert.True(cache.Add("c", start.AddSeconds(1)));
			Assert.Equal(new[] { "b", "c", "a" }, cache.ToArray());
			// With false the existing entry keeps its time, and an older time is ignored too, so
			// "a" keeps start until a newer time arrives with refreshing left on.
			Assert.False(cache.Add("a", start.AddSeconds(3), false));
			Assert.False(cache.Add("a", start.AddSeconds(-1)));
			Assert.Equal(start, cache.GetLastUpdatedTime("a"));
			Assert.False(cache.Add("a", start.AddSeconds(3)));
			Assert.Equal(new[] { "a", "b" }, cache.ToArray(2));
			// A hit from Search moves the entry to the front, as the next assertion shows.
			Assert.True(cache.Search("c"));
			Assert.False(cache.Search("z"));
			Assert.Equal("c", cache.ToArray()[0]);

			// PopLatest returns the newest entry that passes the predicate and takes it out: "c"
			// is newest but excluded, so "a" comes back.
			Assert.True(cache.PopLatest(v => v != "c", out var hit));
			Assert.Equal("a", hit);
			Assert.False(cache.PopLatest(v => v == "z", out hit));
			cache.Remove("b");
			cache.Remove("z");
			Assert.Equal(new[] { "c" }, cache.ToArray());
			cache.Clear();
			Assert.Equal(0, cache.Count);
			cache.Dispose();
			Assert.False(cache.Add("d"));
		}
	}
}
