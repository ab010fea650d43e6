namespace Tornelia.Stone.Resources.Internal
{
	using System;

	/// <summary>
	/// Shared objects between classes in the same AssetBundles library instance.
	/// It contains things that was created once and used by all such as loggers, configs and some other things.
	/// </summary>
	public interface ISharedObjects
	{
		event EventHandler OnReloadEvent;

		event EventHandler OnApplicationQuitEvent;

		bool HasApplicationExited { get; }

		void OnInternalError(string message, params object[] description);
	}
}
