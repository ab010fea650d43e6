/*
 * Exposes a Settings instance through a single property.
 */
namespace Tornelia.Stone.Utils
{
	public interface ISettingsProvider
	{
		Settings Instance { get; }
	}
}
