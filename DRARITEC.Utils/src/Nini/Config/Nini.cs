using System;
using Nini.Config;
using Nini.Ini;

namespace Nini.Config
{
	/// <summary>
	/// Delegate used when an entire Config Source (i.e. file) has been
	/// reloaded.
	/// </summary>
	public delegate void ConfigEventHandler(object sender, ConfigEventArgs e);
    /// <summary>
    ///  Delegate used when a key is accessed with the find method that
    ///  doesn't already exist.
    /// </summary>
    public delegate void ConfigKeyEventHandler(object sender, ConfigKeyEventArgs e);

	public enum RegistryRecurse
	{
		None,
		Flattened,
		Namespacing
	}
}

namespace Nini.Ini
{
	/// <summary>
	/// Members take implicit values from declaration order, so inserting or reordering one shifts
	/// every later value.
	/// </summary>
	public enum IniFileType
	{
		Standard,
		PythonStyle,
		SambaStyle,
		MysqlStyle,
		WindowsStyle,
	}

	public enum IniReadState
	{
		Closed,
		EndOfFile,
		Error,
		Initial,
		Interactive
	}
	
	public enum IniType
	{
		Section,
		Key,
		Empty
	}

	public enum IniWriteState
	{
		Start,
		BeforeFirstSection,
		Section,
		Closed
	}
}
