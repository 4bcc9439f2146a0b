/*
 * Reachability states, exposed by implementers through one read-only property.
 */
namespace DRARITEC.Interfaces
{
	public enum OnLineStatus
	{
		Unknown = 0,
		Unreachable = 1,
		/// <summary>
		/// Implicitly 2, so Ready is 3.
		/// </summary>
		NotReady,
		Ready,
	}
	public interface IOnLineStatus
	{
		OnLineStatus OnLineStatus {get;}
	}
}
