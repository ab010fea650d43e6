/*
 * Creates settings that all share one StoredSettings store named "stone_assets", so Store and
 * Clear act on every setting this factory has made.
 */
using Tornelia.Stone.Utils;
using Zenject;

namespace Tornelia.Stone.Internal
{
	class StoneSettingFactory : ISettingFactory
	{
		readonly StoredSettings _storedSettings;

		[Inject]
		public StoneSettingFactory()
		{
			_storedSettings = StoredSettings.Custom("stone_assets", true, false);
		}
		
		public ISetting<T> Create<T>(string name, T defaultValue = default(T))
		{
			return new Setting<T>(_storedSettings, name, defaultValue);
		}
		
		public void Store()
		{
			_storedSettings.Store();
		}
		
		public void Clear()
		{
			_storedSettings.Clear();
		}
	}
}
