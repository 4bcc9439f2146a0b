/*
 * Carries one non-empty line of openvpn's standard output or error.
 */
using System;

namespace DRARITEC.OpenVPN {
	public class ProcessOutputEventArgs : EventArgs {
		public readonly string Message;

		public ProcessOutputEventArgs(string message) {
			this.Message = message;
		}
	}
}
