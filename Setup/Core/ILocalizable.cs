/*
 * Lets a type apply localization through one parameterless call.
 */
namespace Setup.Core
{
	public interface ILocalizable
	{
		void Localize();
	}
}
