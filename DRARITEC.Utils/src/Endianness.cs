/*
 * Byte order choice; LittleEndian is 0 and so is the default.
 */
namespace DRARITEC
{
	public enum Endianness
	{
		LittleEndian = 0,
		BigEndian
	}
}
