/*
 * Calls Modify with a function that runs execute on the current value and returns that same value,
 * for values changed in place.
 */
using System;
using Tornelia.Stone.Utils;

namespace Tornelia.Stone
{
	public static class ISettingExtensions
	{
		public static void ModifyInPlace<T>(this Setting<T> setting, Action<T> execute)
		{
			setting.Modify(x => { execute(x); return x; });
		}
	}
}
