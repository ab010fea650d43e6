/*
 * Exposes the shared Settings.Instance through the ISettingsProvider interface.
 */
using Tornelia.Stone.Utils;

namespace Tornelia.Stone.Internal
{
	class SettingsProvider : ISettingsProvider
	{
		public Settings Instance => Settings.Instance;
	}
}
