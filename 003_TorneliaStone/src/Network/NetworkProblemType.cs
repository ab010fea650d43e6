namespace Tornelia.Stone.Network
{
	/// <summary>
	///     INTERNET CONNECTION PROBLEM TYPES
	/// </summary>
	public enum NetworkProblemType
	{
		None,
		/// <summary>
		///     Could not resolve DOMAIN in the AddressResolver
		/// </summary>
		WorkerAddressResolveFailed,
		/// <summary>
		///     Internal TCP/TLS connection problem
		/// </summary>
		WorkerConnectionFailed,
		/// <summary>
		///     Timeout while trying to get Response
		/// </summary>
		WorkerTimeout,
		/// <summary>
		///     Could not resolve DOMAIN in the AddressResolver
		/// </summary>
		StaticDataAddressResolveFailed,
		/// <summary>
		///     Internal TCP/TLS connection problem
		/// </summary>
		StaticDataConnectionFailed,
		/// <summary>
		///     Timeout while trying to get Response
		/// </summary>
		StaticDataTimeout,
		Other
	}
}
