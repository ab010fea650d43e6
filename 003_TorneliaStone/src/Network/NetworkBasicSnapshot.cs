/*
 * Holds one diagnostic picture of the client's network state, ready for Newtonsoft.Json or binary
 * serialization. It covers the device, address and region, the chosen worker and CDN, DNS servers,
 * ping trials and reachability checks. Callers fill the public fields directly. Only the auxiliary
 * key list has a helper, and it locks so several threads can append to it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tornelia.Stone.Network
{
	[Serializable]
	public class NetworkBasicSnapshot
	{
		public string SessionID;

		/// <summary>
		/// Written as an ISO 8601 string instead of the serializer's default date form.
		/// </summary>
		[JsonConverter(typeof(IsoDateTimeConverter))]
		public DateTime SnapshotUTCTime;

		public string DeviceID;
		public string DeviceType;
		public string IPAddress;
		public string CountryCode;

		/// <summary>
		/// Serialized by enum name, so readers see the reachability name instead of its number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public UnityEngine.NetworkReachability NetworkType;

		public string Region;

		public string SelectedWorker;
		public string SelectedWorkerIP;

		public string SelectedCDN;
		public string SelectedCDNIP;

		/// <summary>
		/// The arrays start empty instead of null, so readers of an unfilled snapshot get empty
		/// lists unless a caller assigns null.
		/// </summary>
		public string[] DNSAddresses = new string[0];

		public int[] WorkerPingTrials = new int[0];
		public int[] WokerIPPingTrials = new int[0];

		public int[] CDNPingTrials = new int[0];
		public int[] CDNIPPingTrials = new int[0];

		public int[] GooglePingTrials = new int[0];
		public int[] GooglePLIPPingTrials = new int[0];

		public bool CanResolveGoogleHost;
		public bool CanResolverTorneliaHost;

		public bool GoogleBlankPageTestSucceeded;
		public bool MicrosoftNCSITestSucceeded;

		public bool HavePublicAddress;

		public int SnapshotGenerationDuration;

		public string SourceBuild;
		public string BuildNumber;

		/// <summary>
		/// Duplicate keys are kept, and pairs stay in the order they were added.
		/// </summary>
		public List<KeyValuePair<string, string>> AuxiliaryKeys = new List<KeyValuePair<string, string>>();
		/// <summary>
		/// The lock object is excluded from binary serialization and made again after it. Because
		/// it is private, Newtonsoft.Json also skips it by default.
		/// </summary>
		[NonSerialized]
		private object _auxiliaryKeysSync = new object();

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			_auxiliaryKeysSync = new object();
		}

		public void AddAuxiliaryInfo(string key, string value)
		{
			lock (_auxiliaryKeysSync)
				AuxiliaryKeys.Add(new KeyValuePair<string, string>(key, value));
		}

		/// <summary>
		/// Marked optional so that binary data lacking these two fields still deserializes, leaving
		/// them false.
		/// </summary>
		[OptionalField(VersionAdded = 2)]
		public bool CanResolveWorerHost;

		[OptionalField(VersionAdded = 2)]
		public bool CanResolveCDNHost;
	}
}
