/*
 * Treats a Component as destroyed if it, its transform or its gameObject fails Unity's
 * null-or-destroyed check.
 */
namespace Tornelia.Stone.Extensions
{
	using UnityEngine;

	public static class UnityObjectExtensions
	{
		public static bool Destroyed(this Component engineObject)
		{
			return !engineObject || !engineObject.transform || !engineObject.gameObject;
		}
	}
}
