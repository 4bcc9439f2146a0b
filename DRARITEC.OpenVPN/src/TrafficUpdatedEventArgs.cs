/*
 * Carries the in and out byte counts given to a ClientConnection in one traffic update.
 */
using System;

namespace DRARITEC.OpenVPN {
	public class TrafficUpdatedEventArgs : EventArgs {
		public readonly ulong InBytes;
		public readonly ulong OutBytes;
		
		public TrafficUpdatedEventArgs(ulong in_bytes, ulong out_bytes) {
			this.InBytes = in_bytes;
			this.OutBytes = out_bytes;
		}
	}
}
