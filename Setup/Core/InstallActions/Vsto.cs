/*
 * Lists recognized .NET Framework versions with not-found and unknown outcomes, plus flag values
 * for Vsto install actions.
 */
namespace Setup.Core.InstallActions
{
	public enum DotNetVersion
	{
		DotNetNotFound,
		DotNet45,
		DotNet451,
		DotNet452,
		DotNet46,
		DotNet461,
		DotNet462,
		DotNet47,
		DotNet471,
		DotNet472,
		DotNet48,
		DotNet481,
		DotNetUnknown
	}

	[System.Flags]
	public enum Vsto
	{
		None = 0,
		Redist = 1
	}
}
