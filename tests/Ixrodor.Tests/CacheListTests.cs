using System;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class CacheListTests
	{
		static void WaitUntil(Func<bool> condition)
		{
			for (var i = 0; i < 100 && !condition(); ++i)
			{
				Thread.Sleep(50);
			}
		}

		[Fact]
		public void CleanerDropsEntriesPastTheirAgeOrCount()
		{
			using (var byAge = new CacheList<string>(TimeSpan.FromMinutes(10), "age"))
			{
				byAge.Add("old", Chronos.UtcNow.AddHours(-1));
				byAge.Add("new");
				WaitUntil(() => byAge.Count == 1);
				Assert.Equal(new[] { "new" }, byAge.ToArray());
			}
			using (var byCount = new CacheList<int>(3, "count"))
			{
				for (var i = 1; i <= 4; ++i)
				{
					byCount.Add(i, Chronos.UtcNow.AddSeconds(i));
				}
				WaitUntil(() => byCount.Count < 3);
				Assert.Equal(new[] { 4, 3 }, byCount.ToArray());
			}
		}
	}
}
