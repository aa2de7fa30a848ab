/*
 * Lists the groups a Windows account belongs to by querying WMI Win32_GroupUser associations for
 * that account's path, then parsing each group's object path into a Domain\Name string.
 */
using System.Collections.Generic;
using System.Management;

namespace DataAccessLibrary.Database.Security
{
	public class Win32GroupHelper
	{
		public static Win32GroupHelper Instance { get; } = new Win32GroupHelper();

		internal Win32GroupHelper() { }

		public List< string > GetGroupsByUser( string domainName, string userName )
		{
			// "." makes the WMI scope the local computer.
			return GetGroupsByUser( ".", domainName, userName );
		}

		public List< string > GetGroupsByUser( string servername
											 , string domainName, string userName )
		{
			List< string > result = new List< string >();

			ManagementScope scope = new ManagementScope( "\\\\" + servername + "\\root\\cimv2" );
			ObjectQuery     query = new ObjectQuery( "SELECT * FROM Win32_GroupUser WHERE (PartComponent = \"" +
												  "Win32_Account.Domain=\\\"" + EscapeWqlPathValue( domainName ) + "\\\",Name=\\\"" + EscapeWqlPathValue( userName ) + "\\\"" + "\" )" );
			using ManagementObjectSearcher searcher = new ManagementObjectSearcher( scope, query );
			using ManagementObjectCollection groups = searcher.Get();

			foreach( var o in groups )
			{
				using ManagementObject row = (ManagementObject) o;
				string path = row[ "GroupComponent" ].ToString();
				// 20 is the length of the Win32_Group.Domain=" marker, so the remainder starts at
				// the domain value.
				path = path.Substring( path.LastIndexOf( "Win32_Group.Domain=\"", System.StringComparison.Ordinal ) + 20 );
				string domainPrefix = path.Substring( 0, path.LastIndexOf( "\",Name", System.StringComparison.Ordinal ) ) + "\\";
				// 7 is the length of ,Name=" so the remainder starts at the group name.
				path = path.Substring( path.LastIndexOf( ",Name=\"", System.StringComparison.Ordinal ) + 7 );
				// Cuts the name at its closing quote; a name without one is kept whole.
				for( int i = 0; i < path.Length; i++ )
				{
					if( path[ i ] != '"' ) continue;
					path = path.Substring( 0, i );
					break;
				}
				path = domainPrefix + path;
				result.Add( path );
			}

			return result;
		}

		/// <summary>
		/// Escapes a key value placed in an object path that is itself inside a WQL string literal
		/// </summary>
		/// <param name="value">Value to escape</param>
		/// <returns>The escaped value</returns>
		private static string EscapeWqlPathValue( string value )
		{
			if( value == null ) return null;
			// The value is quoted twice, once in the object path and once in the WQL literal, so a
			// backslash becomes four backslashes and a quote becomes three backslashes then the
			// quote.
			return value.Replace( "\\", "\\\\\\\\" ).Replace( "\"", "\\\\\\\"" );
		}

	}
}
