// Stand-in for the node runtime library: the node base class and the element types that
// NodeWeaver sorts by name, with only the members that the weaver, the example and the tests use.
using System;

namespace ProtoFlux.Core
{
	/// <summary>Base class of every node; NodeWeaver weaves the classes derived from it.</summary>
	public abstract class Node
	{
	}

	/// <summary>A single input. The runtime sets it when it connects the input; an unconnected input stays null.</summary>
	public class ValueInput<T>
	{
		public T Value;
	}

	/// <summary>A value the node computes; the woven constructor gives it its node.</summary>
	public class ValueOutput<T>
	{
		public readonly Node Owner;
		public T Value { get; set; }

		public ValueOutput(Node owner)
		{
			Owner = owner;
		}
	}

	/// <summary>An operation of the node, with its id among the node's operations.</summary>
	public class Operation
	{
		public readonly Node Owner;
		public readonly int Index;

		public Operation(Node owner, int index)
		{
			Owner = owner;
			Index = index;
		}
	}

	/// <summary>A reference to a global value, with its id among the node's global refs.</summary>
	public class GlobalRef<T>
	{
		public readonly Node Owner;
		public readonly int Index;

		public GlobalRef(Node owner, int index)
		{
			Owner = owner;
			Index = index;
		}
	}

	/// <summary>Holds what every input list has: how many values it reads.</summary>
	public abstract class InputList
	{
		public int Count { get; set; }
	}

	/// <summary>A list of inputs whose values follow each other in the context.</summary>
	public class ValueInputList<T> : InputList
	{
		public readonly Node Owner;

		public ValueInputList(Node owner)
		{
			Owner = owner;
		}
	}

	/// <summary>The value an unconnected input evaluates to; NodeWeaver writes it into the node's IL.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class DefaultValueAttribute : Attribute
	{
		public DefaultValueAttribute(object value)
		{
		}
	}
}
