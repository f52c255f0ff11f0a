/*
 * Plain data records holding a field's size, offset, type and index.
 */
using Mono.Cecil;

namespace Weavers
{
	internal class FieldData
	{
		public int size;
		public int stackOffset;
	}

	public class ElementData
	{
		public FieldDefinition field;
		public ElementType type;
		public int index;
	}
}
