/*
 * Carries the ClientConnection whose state changed when Server raises ClientStateChanged.
 */
using System;

namespace DRARITEC.OpenVPN {
	public class ClientConnectionEventArgs : EventArgs {
		public readonly ClientConnection Connection;

		public ClientConnectionEventArgs(ClientConnection connection) {
			this.Connection = connection;
		}
	}
}
