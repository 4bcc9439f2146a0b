/*
 * Carries the exception passed to the Error event by OnError.
 */
using System;

namespace DRARITEC.OpenVPN {
	public class ErrorEventArgs : EventArgs {
		public readonly Exception Exception;

		public ErrorEventArgs(Exception ex) {
			this.Exception = ex;
		}
	}
}
