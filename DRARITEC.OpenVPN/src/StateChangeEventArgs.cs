/*
 * Carries the previous and new State of a process or client state change.
 */
using System;

namespace DRARITEC.OpenVPN {
	public class StateChangeEventArgs : EventArgs {
		public readonly State OldState;
		public readonly State NewState;

		public StateChangeEventArgs(State old_state, State new_state) {
			this.OldState = old_state;
			this.NewState = new_state;
		}
	}
}
