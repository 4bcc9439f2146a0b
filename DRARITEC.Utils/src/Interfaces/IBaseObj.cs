using System;

namespace DRARITEC.Interfaces
{
	/// <summary>
	/// Access to the internal id of an object.
	/// </summary>
	public interface IObjectId
	{
		Guid ObjectId {get;}
	}

	///<summary>
	/// Base object interface.
	/// </summary>
	public interface IBaseObj : IObjectId
	{
		string Name {get;}
	}

	/// <summary>
	/// SubType must implement IBaseObj, so every member exposes a Name and an ObjectId.
	/// </summary>
	public interface IBaseList<SubType> where SubType : IBaseObj
	{
		SubType[] Members {get;}
		int MembersCount {get;}
	}

}
