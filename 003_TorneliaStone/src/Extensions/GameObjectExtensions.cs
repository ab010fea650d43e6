/*
 * Helpers that set a GameObject's own active flag only when it is alive: each first returns early
 * through Destroyed, and SetActive is called only when activeSelf differs from the wanted state.
 */
namespace Tornelia.Stone.Extensions
{
	using UnityEngine;

	public static class GameObjectExtensions
	{
		public static bool Destroyed(this GameObject engineObject)
		{
			// Unity's bool conversion is false for both null and destroyed objects, so one test
			// covers both.
			return !engineObject || !engineObject.transform;
		}

		public static void Deactivate(this GameObject go)
		{
			if (Destroyed(go))
			{
				return;
			}

			if (go.activeSelf)
			{
				go.SetActive(false);
			}
		}

		public static void Activate(this GameObject go)
		{
			if (Destroyed(go))
			{
				return;
			}

			if (!go.activeSelf)
			{
				go.SetActive(true);
			}
		}

		public static void ChangeActive(this GameObject go, bool activate)
		{
			if (Destroyed(go))
			{
				return;
			}

			if (activate)
			{
				Activate(go);
			}
			else
			{
				Deactivate(go);
			}
		}
	}
}
