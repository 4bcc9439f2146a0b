/*
 * Errors thrown by InstallUtils.ExecuteAssemblyMethod; SyreRiaException.Code records which load or
 * invoke step failed.
 */
using System;

namespace SyreRia.Common
{
	public class SyreRiaLogInitializationException : Exception
	{
		public SyreRiaLogInitializationException()
		{
		}
	}

	public class SyreRiaException : Exception
	{
		public int Code
		{
			get;
			private set;
		}

		public SyreRiaException(int code)
		{
			Code = code;
		}
	}
}
