namespace Tornelia.Stone.Network
{
	public enum WebRequestApi
	{
		/// <summary>
		///     Used by default Http request - Unity.UnityWebRequest
		/// </summary>
		Unity,
		/// <summary>
		///     Used with SocketHttpRequestFactory activation
		///     Allows more control above request and response
		/// </summary>
		DotNet,
		/// <summary>
		///     Custon api (such as foreign http request implementation for Unity-based apps)
		/// </summary>
		Custom
	}
}
