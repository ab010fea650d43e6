/*
 * Records the context of one problematic request: target, retry count, problem type, the requests
 * alive at that moment and which request API was active. It serializes the same way as the basic
 * snapshot and has a locked append for extra key/value pairs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tornelia.Stone.Network
{
	[Serializable]
	public class NetworkRequestSnapshot
	{
		public string SessionID;

		[JsonConverter(typeof(IsoDateTimeConverter))]
		public DateTime SnapshotUTCTime;

		public double TimeSinceStartup;
		public string TargetUri;

		public int RetryCount;
		public bool IsCritical;

		/// <summary>
		/// Like the other enum fields here, this is written by name instead of number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public NetworkProblemType ProblemType;
		public string ProblemDescription;

		public string[] AliveNetworkRequests;
		public int MaxAliveConnections;

		[JsonConverter(typeof(StringEnumConverter))]
		public WebRequestApi WebRequestApi;

		public List<KeyValuePair<string, string>> AuxiliaryKeys = new List<KeyValuePair<string, string>>();
		[NonSerialized]
		private readonly object _auxiliaryKeysSync = new object();

		public void AddAuxiliaryInfo(string key, string value)
		{
			lock (_auxiliaryKeysSync)
				AuxiliaryKeys.Add(new KeyValuePair<string, string>(key, value));
		}
	}
}
