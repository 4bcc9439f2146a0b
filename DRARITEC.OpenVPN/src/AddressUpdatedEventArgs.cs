using System;
using System.Net;

namespace DRARITEC.OpenVPN {
	public class AddressUpdatedEventArgs : EventArgs {
		public readonly IPAddress OldAddress;
		public readonly IPAddress NewAddress;

		public AddressUpdatedEventArgs(IPAddress old_address, IPAddress new_address) {
			this.OldAddress = old_address;
			this.NewAddress = new_address;
		}

		/// <summary>
		/// Leaves OldAddress null, for the case where there is no previous address to report.
		/// </summary>
		public AddressUpdatedEventArgs(IPAddress new_address) {
			this.NewAddress = new_address;
		}
	}
}
