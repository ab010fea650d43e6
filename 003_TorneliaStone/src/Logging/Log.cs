/*
 * Static logging front end backed by one Log instance that Initialize builds from a Config of
 * delegates. Until Initialize runs, messages are timestamped and queued in DelayedLogs, then
 * replayed in order; server request and response logging is skipped before that. Every message
 * ends in PrintMessage, which feeds Stats to StatLogger. It then uses the verbose or silent bit
 * mask to send the message either to the LogInfo, LogWarning or LogError action for its type or,
 * when the mask excludes it, to ErrorLogger.
 */
namespace Tornelia.Stone.Logging
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Threading;
	using Utils;

	/// <summary>
	/// Provides simple logging heterogeneous in parameters
	/// </summary>
	public class Log
	{
		public delegate void ErrorLoggerDelegate(string message, bool withPreviousLogMessages);

		public delegate bool IsVerboseModeDelegate();

		public delegate float TimeSinceStartupDelegate();

		/// <summary>
		/// Types printed when not verbose: 4|8|16|32 = 60, so Debug, Info, Command and Stats (1, 2,
		/// 64, 128) go to ErrorLogger instead.
		/// </summary>
		private const int MESSAGE_SILENT_MODE = (int)MessageType.Warning | (int)MessageType.Error | (int)MessageType.Assert | (int)MessageType.Exception;
		/// <summary>
		/// Bits 1 through 128, i.e. 255. Crash (256) and Trace (512) fall outside both masks, so
		/// they always take the ErrorLogger route.
		/// </summary>
		private const int MESSAGE_VERBOSE_TYPES = (int)MessageType.Debug | (int)MessageType.Info |
		                                          (int)MessageType.Warning | (int)MessageType.Error | (int)MessageType.Assert |
		                                          (int)MessageType.Exception | (int)MessageType.Command |
		                                          (int)MessageType.Stats;

		private const string TIME_FORMAT = "[{0}] ";
		private const string EMPTY_MESSAGE = "<empty>";

		/// <summary>
		/// Placeholder order differs from argument order: {0} is the url, {2} the http code and {1}
		/// the message, so the message prints last.
		/// </summary>
		private const string REQUEST_RESPONSE_FORMAT = "REQUEST RESPONSE:\n" +
		                                               "url: {0}\n\n" +
		                                               "http code: {2}\n" +
		                                               "message:\n{1}";

		private const string REQUEST_HEADER_TITLE = "\nheaders:\n";
		private const string REQUEST_HEADER_FORMAT = "\t{0} : {1}\n";
		private const string REQUEST_DATA_NONE = "\t<none>\n";
		private const string REQUEST_DATA = "\ndata:";

		private const string REQUEST_SEND_FORMAT = "REQUEST SEND:\n" +
		                                           "url: {0}\n" +
		                                           "post data: {1}";

		public class Config
		{
			public IsVerboseModeDelegate IsVerboseMode = null;

			public ErrorLoggerDelegate ErrorLogger = null;

			public ErrorLoggerDelegate StatLogger = null;

			public Action<object> LogInfo;

			public Action<object> LogWarning;

			public Action<object> LogError;

			/// <summary>
			/// Maximum length kept for non-verbose response messages; zero or less turns truncation
			/// off.
			/// </summary>
			public int MaxServerResponseMessage;
		}

		/// <summary>
		/// Null until Initialize gets a non-null config; a later Initialize replaces it.
		/// </summary>
		private static Log _instance;

		/// <summary>
		/// Static and shared by all calls; it fills only while _instance is null, and Initialize
		/// empties it.
		/// </summary>
		private static readonly List<DelayedLog> DelayedLogs = new List<DelayedLog>();

		private readonly Config _config;

		private Log(Config config)
		{
			this._config = config;
		}

		/// <summary>
		/// _instance is set before the replay so PrintMessage can read its config. Queued logs pass
		/// isMessageFormatted true, so their text, with the timestamp taken when they were queued,
		/// prints as-is and gets no second timestamp.
		/// </summary>
		public static void Initialize(Config config)
		{
			if (config == null)
			{
				return;
			}

			_instance = new Log(config);

			foreach (var log in DelayedLogs)
			{
				_instance.PrintMessage(log.Type, log.PrintPreviousLogs, true, log.FormattedMessage);
			}

			// Cleared so a second Initialize does not replay the same messages.
			DelayedLogs.Clear();

			Info(string.Format("{0} initialized", _instance.GetType()));
		}

		/// <summary>
		///     Unconditionally logs message
		/// </summary>
		/// <param name="arguments"></param>
		public static void Info(params object[] arguments)
		{
			Message(MessageType.Info, arguments);
		}

		/// <summary>
		///     Logs Warning message
		/// </summary>
		/// <param name="title">text message</param>
		/// <param name="description">other arguments</param>
		public static void Warning(string title, params object[] description)
		{
			// The description goes out first as its own Info message, prefixed with "[Warning
			// description] ", and the title follows as the Warning. In silent mode that Info part
			// is routed to ErrorLogger.
			if (description != null && description.Length > 0)
			{
				Message(MessageType.Info, new object[] { "[Warning description] " }.Concat(description).ToArray());
			}

			Message(MessageType.Warning, title);
		}

		/// <summary>
		///     Logs Error message
		/// </summary>
		/// <param name="title">text message</param>
		/// <param name="description">other arguments</param>
		public static void Error(string title, params object[] description)
		{
			// Same two-message split as Warning, ending with an Error title.
			if (description != null && description.Length > 0)
			{
				Message(MessageType.Info, new object[] { "[Error description] " }.Concat(description).ToArray());
			}

			Message(MessageType.Error, title);
		}

		/// <summary>
		///     Logs Stat message
		/// </summary>
		/// <param name="message">text message</param>
		/// <param name="description">other arguments</param>
		public static void Stat(string message, params object[] description)
		{
			if (description != null && description.Length > 0)
			{
				Message(MessageType.Info, new object[] { "[Stat description] " }.Concat(description).ToArray());
			}

			// Goes through MessageInternal so the flag can be set: Stat passes true and
			// StatWithoutLogs passes false, and that value reaches StatLogger and ErrorLogger as
			// their second argument.
			MessageInternal(MessageType.Stats, true, message);
		}

		public static void StatWithoutLogs(string message, params object[] description)
		{
			if (description != null && description.Length > 0)
			{
				Message(MessageType.Info, new object[] { "[Stat description] " }.Concat(description).ToArray());
			}

			MessageInternal(MessageType.Stats, false, message);
		}

		/// <summary>
		///     Logs message with choosen <paramref name="type"/>
		/// </summary>
		/// <param name="type"></param>
		/// <param name="arguments"></param>
		public static void Message(MessageType type, params object[] arguments)
		{
			MessageInternal(type, true, arguments);
		}

		/// <summary>
		/// Before initialization the text is built at once, so the timestamp shows call time rather
		/// than replay time.
		/// </summary>
		private static void MessageInternal(MessageType type, bool printPreviousLogs, params object[] arguments)
		{
			if (_instance == null)
			{
				DelayedLogs.Add(new DelayedLog
				{
					Type = type,
					FormattedMessage = CreateMessage(arguments),
					PrintPreviousLogs = printPreviousLogs
				});

				return;
			}

			_instance.PrintMessage(type, printPreviousLogs, false, arguments);
		}

		/// <summary>
		///     Logs server message
		/// </summary>
		/// <param name="url"></param>
		/// <param name="message">Server response</param>
		/// <param name="httpCode">HTTP Code</param>
		public static void ServerResponse(string url, string message, long httpCode)
		{
			// Dropped, not queued, when Log is not initialized.
			_instance?.LogServerResponse(url, message, httpCode);
		}

		/// <summary>
		///     Logs server request
		/// </summary>
		/// <param name="url"></param>
		/// <param name="headers">Request Headers</param>
		/// <param name="data">Send Data</param>
		/// <param name="logSendData"></param>
		public static void ServerRequest(string url, Dictionary<string, string> headers, byte[] data, bool logSendData)
		{
			_instance?.LogServerRequest(url, headers, data, logSendData);
		}

		/// <summary>
		/// A null or empty url logs nothing. Non-verbose example: with MaxServerResponseMessage
		/// 100, a 250-character message keeps its first 100 characters, and a null or empty message
		/// prints "&lt;empty&gt;".
		/// </summary>
		private void LogServerResponse(string url, string message, long httpCode)
		{
			if (string.IsNullOrEmpty(url))
			{
				return;
			}

			string messageToPrint;
			if (IsVerbose())
			{
				messageToPrint = message;
			}
			else
			{
				messageToPrint = EMPTY_MESSAGE;
				if (!string.IsNullOrEmpty(message))
				{
					messageToPrint = (_config.MaxServerResponseMessage > 0 && message.Length > _config.MaxServerResponseMessage)
						? message.Substring(0, _config.MaxServerResponseMessage)
						: message;
				}
			}

			// Only 404 adds a separate Error entry, which carries the full message rather than the
			// truncated one; (HttpStatusCode)404 prints as NotFound. The Info entry below is
			// written for every code, 404 included.
			if (httpCode == 404)
			{
				string wwwErrorName;

				try
				{
					wwwErrorName = ((System.Net.HttpStatusCode)httpCode).ToString();
				}
				catch
				{
					wwwErrorName = "unknown";
				}

				PrintMessage(MessageType.Error, true, false, string.Format("server response error\nuri: {0}\nhttp code: {1} ({2})\nmessage: {3}",
					url, httpCode, wwwErrorName, message ?? string.Empty));
			}

			PrintMessage(MessageType.Info, true, false, string.Format(REQUEST_RESPONSE_FORMAT, url, messageToPrint, httpCode));
		}

		private void LogServerRequest(string url, Dictionary<string, string> headers, byte[] data, bool logSendData)
		{
			var sendData = new System.Text.StringBuilder();

			if (logSendData)
			{
				sendData.Append(REQUEST_HEADER_TITLE);

				if (headers != null)
				{
					foreach (var header in headers)
					{
						sendData.AppendFormat(REQUEST_HEADER_FORMAT, header.Key, header.Value);
					}
				}
				else
				{
					sendData.Append(REQUEST_DATA_NONE);
				}

				sendData.Append(REQUEST_DATA);

				if (data != null)
				{
					sendData.AppendLine();

					sendData.Append(System.Text.Encoding.UTF8.GetString(data));
				}
				else
				{
					sendData.Append(REQUEST_DATA_NONE);
				}
			}

			PrintMessage(MessageType.Info, true, false, string.Format(REQUEST_SEND_FORMAT, url, sendData));
		}

		private void PrintMessage(MessageType type, bool printPreviosLogs, bool isMessageFormatted, params object[] arguments)
		{
			string formattedMessage;
			// Pre-built text is used as-is only for exactly one non-null argument; anything else
			// goes through CreateMessage with a fresh timestamp.
			if (isMessageFormatted && arguments != null && arguments.Length == 1 && arguments[0] != null)
			{
				formattedMessage = arguments[0].ToString();
			}
			else
			{
				formattedMessage = CreateMessage(arguments);
			}

			// StatLogger sees every Stats message regardless of the mask, before the mask check
			// below also sends it to ErrorLogger or LogInfo.
			if (type == MessageType.Stats)
			{
				_config.StatLogger?.Invoke(formattedMessage, printPreviosLogs);
			}

			// Example: silent mode with Info (2) gives 60 & 2 = 0, so the message goes to
			// ErrorLogger; Warning (4) gives 60 & 4 = 4 and reaches LogWarning.
			if (((IsVerbose() ? MESSAGE_VERBOSE_TYPES : MESSAGE_SILENT_MODE) & (int)type) == 0)
			{
				if (_config.ErrorLogger != null)
				{
					// On the main thread ErrorLogger runs at once; otherwise the call is handed to
					// Dispatcher.InvokeAsync as a closure over the already formatted text.
					if (Dispatcher.IsMainThread)
					{
						_config.ErrorLogger(formattedMessage, printPreviosLogs);
					}
					else
					{
						Dispatcher.InvokeAsync(() => _config.ErrorLogger(formattedMessage, printPreviosLogs));
					}
				}

				return;
			}

			DebugLog(type, formattedMessage, printPreviosLogs);
		}

		/// <summary>
		/// Prefixes "[t] ", with t from Time.SecondsSinceStartup, then appends each non-null
		/// argument with no separator, so ("id=", null, 5) yields "[t] id=5".
		/// </summary>
		private static string CreateMessage(params object[] arguments)
		{
			var message = new System.Text.StringBuilder();

			message.AppendFormat(TIME_FORMAT, Time.SecondsSinceStartup);

			for (int i = 0, count = arguments.Length; i < count; ++i)
			{
				object argument = arguments[i];
				if (argument != null)
				{
					message.Append(argument);
				}
			}

			return message.ToString();
		}

		/// <summary>
		/// Crash and Trace have no case here, but neither mask contains them, so they never reach
		/// this switch.
		/// </summary>
		private void DebugLog(MessageType type, string message, bool printPreviousLogs)
		{
			switch (type)
			{
				case MessageType.Debug:
				case MessageType.Info:
				case MessageType.Command:
				case MessageType.Stats:
					_config.LogInfo?.Invoke(message);
					break;

				case MessageType.Warning:
					_config.LogWarning?.Invoke(message);
					break;

				case MessageType.Error:
				case MessageType.Assert:
				case MessageType.Exception:
					_config.LogError?.Invoke(message);
					break;
			}
		}

		/// <summary>
		/// Without an IsVerboseMode delegate, logging runs in silent mode.
		/// </summary>
		private bool IsVerbose()
		{
			return _config.IsVerboseMode != null && _config.IsVerboseMode();
		}

		/// <summary>
		/// Holds text built at queue time; PrintPreviousLogs is set explicitly whenever an entry is
		/// queued.
		/// </summary>
		private class DelayedLog
		{
			public MessageType Type;
			public string FormattedMessage;
			public bool PrintPreviousLogs = true;
		}
	}
}
