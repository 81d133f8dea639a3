namespace NetworkAdapters
{
	/// <summary>
	/// The byte counters of an adapter, as TrafficMonitor reads them.
	/// </summary>
	internal abstract class AdapterInfoBase
	{
		public abstract long GetBytesReceived();

		public abstract long GetBytesSent();
	}
}
