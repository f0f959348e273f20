/*
 * Checks two YougleSource rules without a host: GetSetting returns a stored value even when it is
 * empty and uses the fallback only for a missing key, and Clear empties Movies and Filters while
 * keeping the same list objects.
 */
using System.Collections.Generic;
using Xunit;
using YougleSDK;

namespace Yougle.Tests
{
	public class SdkTests
	{
		[Fact]
		public void GetSettingFallsBackOnlyForAMissingKey()
		{
			YougleSource source = new YougleSource();
			source.Settings["quality"] = "";
			Assert.Equal("", source.GetSetting("quality", "high"));
			Assert.Equal("high", source.GetSetting("speed", "high"));
		}

		[Fact]
		public void ClearEmptiesTheListsInPlace()
		{
			YougleSource source = new YougleSource();
			List<YougleMovie> movies = source.Movies;
			List<YougleFilter> filters = source.Filters;
			movies.Add(new YougleMovie());
			filters.Add(new YougleFilter("lists"));
			source.Clear();
			Assert.Same(movies, source.Movies);
			Assert.Empty(movies);
			Assert.Same(filters, source.Filters);
			Assert.Empty(filters);
		}
	}
}
