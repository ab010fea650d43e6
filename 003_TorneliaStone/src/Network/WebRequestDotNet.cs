/*
 * Runs one HTTP request through HttpWebRequest and exposes the result through the IWebRequest
 * members. The constructor fixes the method, cache, compression and content type. Send runs
 * SendMethod through a Future; it writes the form body, reads headers and status, and either
 * buffers the whole body or keeps the live response stream. IsDone is set in every outcome, and
 * failures are recorded in HasFailed, ResponseCode and Error instead of being thrown. Disposal
 * reports back to the creating factory so its alive count drops.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Threading;
using UnityEngine;
using Encoding = System.Text.Encoding;

namespace Tornelia.Stone.Network
{
	public sealed class WebRequestDotNet : IWebRequest, IDisposable
	{
		private readonly HttpWebRequest _request;
		private readonly WebRequestFactory _factory;
		private readonly WWWForm _wwwForm;
		/// <summary>
		/// The response and stream are kept so Dispose can close them; _responseStream is set only
		/// in streamed mode.
		/// </summary>
		private HttpWebResponse _response;
		/// <summary>
		/// Filled on a buffered success, and also with the error body when the server answered with
		/// an error status.
		/// </summary>
		private byte[] _responseData;
		private Stream _responseStream;

		public string Uri { get; }

		public bool IsDone { get; private set; }

		public bool HasFailed { get; private set; }

		public long ResponseCode { get; private set; }

		public string Error { get; private set; }

		public bool IsResponseStreamed { get; private set; }

		/// <summary>
		/// The form is converted to a Unity form immediately, so later changes to the StoneWWWForm
		/// do not reach this request.
		/// </summary>
		internal WebRequestDotNet(WebRequestFactory factory, WebRequestMethod method, string uri, StoneWWWForm form, bool streamResponse)
		{
			IsResponseStreamed = streamResponse;
			_factory = factory;
			_wwwForm = form?.ToUnityWWWForm();
			Uri = uri;
			_request = System.Net.WebRequest.Create(uri) as HttpWebRequest;
			// The upper-cased enum name gives the HTTP verb; for example, Post becomes "POST".
			_request.Method = method.ToString().ToUpper();
			// NoCacheNoStore makes every send reach the server and keeps responses out of the
			// local cache.
			_request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore) as RequestCachePolicy;
			// With decompression on, HttpWebRequest advertises gzip and deflate and unpacks the
			// body before it is read, so ReadToEnd sees plain bytes.
			if (factory.SendCompressHeader)
				_request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			else
				_request.AutomaticDecompression = DecompressionMethods.None;
			_request.ProtocolVersion = HttpVersion.Version10;
			if (method == WebRequestMethod.Post)
			{
				// Binary parts need the multipart Content-Type that the Unity form computed,
				// boundary included; text-only posts use url-encoding.
				if (form != null && form.HasBinaryData)
				{
					_request.UserAgent = "UnityPlayer/5.4.2p4 (Raltetix/1.0, StoneWebRequest/1.0, WebRequestDotNet/1.0)";
					_request.ContentType = _wwwForm.headers["Content-Type"];
				}
				else
					_request.ContentType = "application/x-www-form-urlencoded";
			}
		}

		/// <summary>
		/// Accept and Content-Type are restricted headers on HttpWebRequest, so they must be set
		/// through their properties because Headers.Set rejects them. Name matching is
		/// case-insensitive.
		/// </summary>
		public void SetRequestHeader(string name, string value)
		{
			if (name.ToLower() == "accept")
				_request.Accept = value;
			else if (name.ToLower() == "content-type")
				_request.ContentType = value;
			else
				_request.Headers.Set(name, value);
		}

		public string GetRequestHeader(string name)
		{
			return _request.Headers.Get(name);
		}

		/// <summary>
		/// Returns at once. The token is marked done only after SendMethod has finished and set
		/// IsDone, so anyone waiting on the operation sees final results.
		/// </summary>
		public IStoneAsyncOperation Send()
		{
			Log.Info("Sending DotNet WebRequest. URI: " + Uri);

			var token = new StoneAsyncOperationToken();
			var op = new StoneAsyncOperation(token);
			var future = new Future<object>();
			future.Process(() =>
				{
					SendMethod();
					token.SetAsDone();
					return null;
				});
			return op;
		}

		private void SendMethod()
		{
			try
			{
				// The body is written whenever a form was supplied. ContentLength must be set
				// before the request stream is opened.
				if (_wwwForm != null)
				{
					byte[] data = _wwwForm.data;
					_request.ContentLength = data.Length;
					using (Stream stream = _request.GetRequestStream())
					{
						stream.Write(data, 0, data.Length);
					}
				}
				StringBuilder requestHeaders = new StringBuilder();
				for (int j = 0; j < _request.Headers.Count; j++)
				{
					string key = _request.Headers.Keys[j];
					string value = _request.Headers[j];
					requestHeaders.Append(key);
					requestHeaders.Append(": ");
					requestHeaders.AppendLine(value);
				}
				Log.Info("Request headers: \n" + requestHeaders);
				_response = _request.GetResponse() as HttpWebResponse;
				StringBuilder responseHeaders = new StringBuilder();
				for (int j = 0; j < _response.Headers.Count; j++)
				{
					string key = _response.Headers.Keys[j];
					string value = _response.Headers[j];
					responseHeaders.Append(key);
					responseHeaders.Append(": ");
					responseHeaders.AppendLine(value);
				}
				Log.Info("Response headers: \n" + responseHeaders);
				// Only 200 and 100 count as success. Any other status that arrives here sets
				// HasFailed, with the status description as Error. Statuses that GetResponse
				// raises as a WebException are handled in the catch block instead.
				if (_response.StatusCode != HttpStatusCode.OK && _response.StatusCode != HttpStatusCode.Continue)
				{
					HasFailed = true;
					ResponseCode = (long)_response.StatusCode;
					Error = _response.StatusDescription;
				}
				else
				{
					// In streamed mode the stream stays open for the caller and is closed on
					// Dispose. Otherwise the body is read fully and the stream is closed here.
					if (IsResponseStreamed)
					{
						_responseStream = _response.GetResponseStream();
					}
					else
					{
						using (Stream responseStream = _response.GetResponseStream())
						{
							_responseData = ReadToEnd(responseStream);
						}
					}
					ResponseCode = (long)_response.StatusCode;
				}
			}
			catch (Exception ex)
			{
				Log.Info("WebRequestDotNet failed: " + ex);
				HasFailed = true;
				Error = ex.Message;
				WebException webException = ex as WebException;
				if (webException != null)
				{
					// Appends the WebException status, e.g. "... Status: ProtocolError". When a
					// response came with the exception, its code, description and body are read as
					// well.
					Error = Error + " Status: " + webException.Status;
					HttpWebResponse httpWebResponse = webException.Response as HttpWebResponse;
					if (httpWebResponse != null)
					{
						ReadErrorResponse(httpWebResponse);
					}
				}
			}
			finally
			{
				IsDone = true;
			}
		}

		/// <summary>
		/// Failures here are only logged, so an unreadable error body leaves the values already
		/// recorded in place.
		/// </summary>
		private void ReadErrorResponse(HttpWebResponse response)
		{
			try
			{
				ResponseCode = (long)response.StatusCode;
				Error += " Description: " + response.StatusDescription;
				using (Stream responseStream = response.GetResponseStream())
				{
					_responseData = ReadToEnd(responseStream);
				}
			}
			catch (Exception ex)
			{
				Log.Stat("Exception while reading error response: " + ex);
			}
		}

		/// <summary>
		/// Reads a stream of unknown length into an exactly sized array. When the buffer fills, one
		/// byte is probed: at end of stream nothing grows, otherwise the buffer doubles and the
		/// probed byte is stored. For a 5000-byte stream: the first reads fill 4096 bytes, the
		/// probe grows the buffer to 8192 with count 4097, the last 903 bytes bring the count to
		/// 5000, and the result is trimmed to 5000 bytes. An empty stream returns a zero-length
		/// array.
		/// </summary>
		public static byte[] ReadToEnd(Stream stream)
		{
			byte[] buffer = new byte[4096];
			int count = 0;
			int read;
			while ((read = stream.Read(buffer, count, buffer.Length - count)) > 0)
			{
				count += read;
				if (count == buffer.Length)
				{
					int nextByte = stream.ReadByte();
					if (nextByte != -1)
					{
						byte[] grown = new byte[buffer.Length * 2];
						Buffer.BlockCopy(buffer, 0, grown, 0, buffer.Length);
						Buffer.SetByte(grown, count, (byte)nextByte);
						buffer = grown;
						count++;
					}
				}
			}
			byte[] result = buffer;
			if (buffer.Length != count)
			{
				result = new byte[count];
				Buffer.BlockCopy(buffer, 0, result, 0, count);
			}
			return result;
		}

		/// <summary>
		/// Returns null when nothing was buffered, for example after a failure with no error body,
		/// and also returns null instead of throwing if decoding fails.
		/// </summary>
		public string GetDownloadedText()
		{
			// Streamed requests never buffer a body, so both buffered getters refuse them.
			if (IsResponseStreamed)
				throw new InvalidOperationException("Could not get downloaded data if IsResponseStreamed is false");
			if (_responseData == null)
				return null;
			try
			{
				return Encoding.UTF8.GetString(_responseData);
			}
			catch
			{
				return null;
			}
		}

		public byte[] GetDownloadedData()
		{
			if (IsResponseStreamed)
				throw new InvalidOperationException("Could not get downloaded data if IsResponseStreamed is false");
			return _responseData;
		}

		public Stream GetResponseStream()
		{
			if (!IsResponseStreamed)
				throw new InvalidOperationException("Could not get response stream if IsResponseStreamed is false");
			return _responseStream;
		}

		/// <summary>
		/// Runs even from the finalizer, so the factory always drops this request from its alive
		/// register.
		/// </summary>
		private void ReleaseUnmanagedResources()
		{
			_factory.OnRequestDestroyed(this);
		}

		/// <summary>
		/// Only explicit disposal closes the stream and response; the finalizer leaves these
		/// managed objects alone. Each close is guarded and its field cleared, so a second Dispose
		/// skips them.
		/// </summary>
		private void Dispose(bool disposing)
		{
			ReleaseUnmanagedResources();
			if (disposing)
			{
				if (_responseStream != null)
				{
					try
					{
						_responseStream.Dispose();
					}
					catch (Exception ex)
					{
						Log.Info("Exception while disposing response stream: " + ex);
					}
					_responseStream = null;
				}
				if (_response != null)
				{
					try
					{
						((IDisposable)_response).Dispose();
					}
					catch (Exception ex)
					{
						Log.Info("Exception while disposing response: " + ex);
					}
					_response = null;
				}
			}
		}

		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~WebRequestDotNet()
		{
			Dispose(false);
		}
	}
}
