/*
 * Buffers info and warning lines under one name and writes them as at most two log entries when
 * disposed, so it belongs in a using block. Nothing reaches Log before Dispose.
 */
using System;
using System.Text;

namespace Tornelia.Stone.Logging
{
	public class AggregateLogger : IDisposable
	{
		private readonly string _logName;
		private readonly StringBuilder _logsBuilder = new StringBuilder();
		private readonly StringBuilder _warningsBuilder = new StringBuilder();

		public AggregateLogger(string logName)
		{
			_logName = logName;
		}

		public void Info(string message)
		{
			_logsBuilder.AppendLine(message);
		}

		public void Warning(string message)
		{
			_warningsBuilder.AppendLine(message);
		}

		public void Dispose()
		{
			// Empty buffers produce no entry. Info lines follow the name on a new line, while
			// warnings pass the name as a separate argument.
			if (_logsBuilder.Length > 0)
				Log.Info($"{_logName}\n{_logsBuilder}");
			if (_warningsBuilder.Length > 0)
				Log.Warning(_logName, $"{_warningsBuilder}");
		}
	}
}
