/*
 * Asynchronous data source with a settable pause flag: each request names a uri, gets results
 * through ObtainDataCallback and progress as a long and a float, and may pass a StaticBuffer and a
 * retry flag.
 */
namespace Tornelia.Stone.Resources.Internal
{
	using System;
	using Utils;

	/// <summary>
	/// Receives a byte array together with a separate length.
	/// </summary>
	internal delegate void ObtainDataCallback(byte[] data, int dataLength);

	/// <summary>
	/// Provider that provides data from remote server asynchronously.
	/// </summary>
	internal interface IRemoteDataProvider
	{
		bool IsPaused { get; set; }

		/// <summary>
		/// The buffer is optional here but required for ObtainStaticData; retryOnFail defaults to
		/// true in both.
		/// </summary>
		void ObtainData(string uri, ObtainDataCallback callback, Action<long, float> progress, StaticBuffer buffer = null,
			bool retryOnFail = true);

		void ObtainStaticData(string partialUri, ObtainDataCallback callback, Action<long, float> progress, StaticBuffer buffer,
			bool retryOnFail = true);
	}
}
