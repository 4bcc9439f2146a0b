namespace SyreRia.Common
{
	/// <summary>
	/// The SyreRia program a piece of code runs in
	/// </summary>
	public enum ApplicationType
	{
		Service,
		UI,
	}

	/// <summary>
	/// Events the service sends to the UIs (crosses HTTP as an integer)
	/// </summary>
	public enum NotifyEvent
	{
		VPNStatusChanged = 1,
		VPNState = VPNStatusChanged,
		ShowPopup = 2,
		HidePopup = 3,
		ServicesUpdated = 4,
		BRAVEVANCommonPingMessage = 5,
		WarningRebootNeeded = 6,
		UpdatePending = WarningRebootNeeded,
		NotificationUpdated = 7,
	}

	/// <summary>
	/// VPN connection status (crosses HTTP as an integer): the service's names and the UI's names for the same states
	/// </summary>
	public enum VPNStatus
	{
		Unknown = 0,
		Disconnected = 1,
		Disconnecting = Disconnected,
		Initializing = 2,
		Initialization = Initializing,
		Connecting = 3,
		Negociation = Connecting,
		Connected = 4,
		Session = Connected,
		InVPN = Connected,
	}

	/// <summary>
	/// VPN connection error (crosses HTTP as an integer): the service's names and the UI's names for the same errors
	/// </summary>
	public enum VPNError
	{
		None = 0,
		ConnectionFailure = 1,
		AlreadyConnected = ConnectionFailure,
		MissingTAPDevice = 2,
		TapInterface = MissingTAPDevice,
		VPNServerIPResolutionFailure = 3,
		Dns = VPNServerIPResolutionFailure,
		VPNAccessNotGranted = 4,
		Access = VPNAccessNotGranted,
		AuthFailure = 5,
		WrongRootPassword = AuthFailure,
		Authentication = AuthFailure,
		Security = 6,
		Other = 7,
		Timeout = Other,
	}

	/// <summary>
	/// Status codes of the site server's CheckUser reply
	/// </summary>
	public enum CheckUserStatus
	{
		RequestStatusOk = 0,
		RequestStatusBad = 1,
		UserStatusBad = 2,
		PasswordStatusBad = 3,
		Admin = 4,
		PasswordStatusWeak = 5,
	}
}
