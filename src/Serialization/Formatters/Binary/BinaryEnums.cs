/*
 * Lists the byte codes the binary reader switches on. Record kinds open each record, primitive
 * codes say how a bare value is read, and member type prefixes say what extra type information
 * follows a member.
 */
namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	/// <summary>Record types of the binary format.</summary>
	internal enum BinaryHeader : byte
	{
		SerializedStreamHeader = 0,
		ClassWithId = 1,
		SystemClassWithMembers = 2,
		ClassWithMembers = 3,
		SystemClassWithMembersAndTypes = 4,
		ClassWithMembersAndTypes = 5,
		BinaryObjectString = 6,
		BinaryArray = 7,
		MemberPrimitiveTyped = 8,
		MemberReference = 9,
		ObjectNull = 10,
		MessageEnd = 11,
		BinaryLibrary = 12,
		ObjectNullMultiple256 = 13,
		ObjectNullMultiple = 14,
		ArraySinglePrimitive = 15,
		ArraySingleObject = 16,
		ArraySingleString = 17,
		/// <summary>
		/// Codes 18 to 20 have no member here. ObjectReader sends any unlisted record code to
		/// ReadMessage, which throws for all but 21 and 22.
		/// </summary>
		MethodCall = 21,
		MethodReturn = 22
	}

	/// <summary>Codes of the primitive types.</summary>
	internal enum PrimitiveType : byte
	{
		Boolean = 1,
		Byte = 2,
		Char = 3,
		/// <summary>
		/// Code 4 has no member, so ReadPrimitive throws for it.
		/// </summary>
		Decimal = 5,
		Double = 6,
		Int16 = 7,
		Int32 = 8,
		Int64 = 9,
		SByte = 10,
		Single = 11,
		TimeSpan = 12,
		DateTime = 13,
		UInt16 = 14,
		UInt32 = 15,
		UInt64 = 16,
		/// <summary>
		/// A primitive with this code reads no bytes and gives null.
		/// </summary>
		Null = 17,
		String = 18
	}

	/// <summary>The binary type of a member.</summary>
	internal enum TypePrefix : byte
	{
		PrimitiveType = 0,
		String = 1,
		ObjectType = 2,
		RuntimeType = 3,
		GenericType = 4,
		ArrayOfObjects = 5,
		ArrayOfStrings = 6,
		ArrayOfPrimitiveTypes = 7
	}
}
