/*
 * A Client whose credentials are the username and password given to the constructor, returned
 * unchanged whenever openvpn asks for them.
 */
using System.Net.NetworkInformation;

namespace DRARITEC.OpenVPN {
	public class ClientUserPassword : Client {
		private string username;
		private string password;

		public ClientUserPassword(string address, int port, string ca_file, string username, string password) :
			base(address, port, ca_file) {

			this.username = username;
			this.password = password;
		}

		public override string Username {
			get { return this.username; }
		}

		protected override string Password {
			get { return this.password; }
		}
	}
}
