namespace Tornelia.Stone.Network
{
	/// <summary>
	///     Taken from Unity.UnityWebRequestMethod
	/// </summary>
	public enum WebRequestMethod
	{
		Get,
		Post,
		Head,
		Delete
	}
}
