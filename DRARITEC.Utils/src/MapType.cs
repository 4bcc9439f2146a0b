/*
 * Enums for transfer direction and raw value types; MapType values are explicit, so reordering the
 * members keeps their numbers.
 */
namespace DRARITEC
{
	public enum MapTransferMode
	{
		Bidir = 0,
		ToRaw,
		FromRaw
	}

	public enum MapType
	{
		uint8 = 0,
		sint8 = 1,
		char8 = 2,
		uint16 = 3,
		sint16 = 4,
		uint24 = 5,
		uint32 = 6,
		sint32 = 7,
		bitfield = 8,
		float32 = 9,
		structure = 10,
		null_terminated_string = 11,
	}
}
