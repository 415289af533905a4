/*
 * Guards code that runs only on SharePoint 2007.
 */
using System;
using Microsoft.SharePoint;

internal static class SharePointVersionCheck
{
	public const int Sp2007MajorVersion = 12;

	public const int Sp2010MajorVersion = 14;

	public const int Sp2016MajorVersion = 16;

	public static void EnsureSharePoint2007Site()
	{
		// Compares the loaded SharePoint assembly's major version and throws on any other.
		if (typeof(SPContext).Assembly.GetName().Version.Major != Sp2007MajorVersion)
		{
			throw new InvalidOperationException("The current site is not a SharePoint 2007 site.");
		}
	}
}
