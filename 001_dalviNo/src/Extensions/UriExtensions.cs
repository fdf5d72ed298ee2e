using System;
using dalviNo.Common;

namespace dalviNo.Extensions
{
	public static class UriExtensions
	{
		/// <summary>
		/// The region a page is navigated into, see RegionNames.GetRegionForUri.
		/// </summary>
		public static string GetRegionForUri(this Uri uri) => RegionNames.GetRegionForUri(uri);
	}
}
