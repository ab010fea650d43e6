namespace Tornelia.Stone.Network
{
	using System;
	using System.IO;

	/// <summary>
	///     Taken from Unity.UnityWebRequest
	/// </summary>
	public interface IWebRequest : IDisposable
	{
		string Uri { get; }

		bool IsDone { get; }

		bool HasFailed { get; }

		long ResponseCode { get; }

		string Error { get; }

		bool IsResponseStreamed { get; }

		void SetRequestHeader(string name, string value);

		string GetRequestHeader(string name);

		IStoneAsyncOperation Send();

		/// <summary>
		///     Don't use it - this method is only for Unity-based implementation
		///     For StoneAsyncOperation - use IsDone()
		/// </summary>
		string GetDownloadedText();

		byte[] GetDownloadedData();

		Stream GetResponseStream();
	}
}
