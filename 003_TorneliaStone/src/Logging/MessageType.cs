namespace Tornelia.Stone.Logging
{
	/// <summary>
	/// Defines which log to show/hide in runtime
	/// </summary>
	[System.FlagsAttribute]
	public enum MessageType
	{
		// standard unity
		Debug = 1 << 0,
		Info = 1 << 1,
		Warning = 1 << 2,
		Error = 1 << 3,
		Assert = 1 << 4,
		Exception = 1 << 5,

		// stats
		Command = 1 << 6,
		Stats = 1 << 7,

		Crash = 1 << 8,
		Trace = 1 << 9,
	}
}
