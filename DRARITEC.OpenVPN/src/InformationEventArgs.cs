/*
 * Carries the text of an >INFO or SUCCESS management line.
 */
using System;

namespace DRARITEC.OpenVPN {
	public class InformationEventArgs : EventArgs {
		public readonly string Message;

		public InformationEventArgs(string message) {
			this.Message = message;
		}
	}
}
