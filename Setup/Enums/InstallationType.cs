/*
 * Lists the kinds of installation the setup can perform.
 */
namespace Setup.Enums
{
	public enum InstallationType
	{
		NoSync,
		LocalMachine,
		CurrentUser,
		Prerequisites
	}
}
