namespace Tornelia.Stone.Resources
{
	using System;

	/// <summary>
	/// Handler taking a ResourceInfo and an Action, returning nothing.
	/// </summary>
	public delegate void LoadAssetDelegate(ResourceInfo info, Action action);
}
