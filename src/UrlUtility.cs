/*
 * Joins a base URL and a file name, adding a missing trailing slash so the base's last segment
 * stays a directory.
 */
using System;

namespace Patcher
{
	internal sealed class UrlUtility
	{
		private UrlUtility()
		{
		}

		public static string GetFullUrl( string path, string file )
		{
			if ( path.Length > 0 && path[path.Length - 1] != '/' )
				path += '/';

			Uri baseUri = new Uri( path );
			return new Uri( baseUri, file ).AbsoluteUri;
		}
	}
}
