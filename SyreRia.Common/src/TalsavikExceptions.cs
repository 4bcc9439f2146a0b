/*
 * Exception types for failed Kibox sign-in and site access. Each carries a fixed message naming
 * the setting that is not configured or the step that was refused, so callers can catch a specific
 * case by its type. Only the connection-refused type takes an argument: the site DNS is formatted
 * into the message and also kept in SiteDns for the handler.
 */
using System;

namespace SyreRia.Common
{
	public class TalsavikExceptionSiteNotConfigured : Exception
	{
		public TalsavikExceptionSiteNotConfigured()
			: base("Site name is not configured")
		{
		}
	}

	public class TalsavikExceptionUserLoginNotConfigured : Exception
	{
		public TalsavikExceptionUserLoginNotConfigured()
			: base("User login is not configured")
		{
		}
	}

	public class TalsavikExceptionUserPasswordNotConfigured : Exception
	{
		public TalsavikExceptionUserPasswordNotConfigured()
			: base("User password is not configured")
		{
		}
	}

	public class TalsavikExceptionNoNetworkAccess : Exception
	{
		public TalsavikExceptionNoNetworkAccess()
			: base("No network access to the Kibox")
		{
		}
	}

	public class TalsavikExceptionInvalidUser : Exception
	{
		public TalsavikExceptionInvalidUser()
			: base("Invalid user")
		{
		}
	}

	public class TalsavikExceptionNoAdministratorUser : Exception
	{
		public TalsavikExceptionNoAdministratorUser()
			: base("Cannot connect to the Kibox with an administrator account")
		{
		}
	}

	public class TalsavikExceptionInvalidUserOrPassword : Exception
	{
		public TalsavikExceptionInvalidUserOrPassword()
			: base("Invalid user or password")
		{
		}
	}

	public class TalsavikExceptionSiteConnectionRefused : Exception
	{
		/// <summary>
		/// Public field set once by the constructor, holding the same name used in the message.
		/// </summary>
		public string SiteDns;

		public TalsavikExceptionSiteConnectionRefused(string site_dns)
			: base(string.Format("Cannot connect to the '{0}' Kibox", site_dns))
		{
			this.SiteDns = site_dns;
		}
	}
}
