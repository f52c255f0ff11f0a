// Stand-in for the node runtime library: the context that a node runs on, and the reads of its
// inputs, in the element form that node code calls and the indexed form that NodeWeaver swaps in.
using System;

namespace ProtoFlux.Core
{
	/// <summary>Holds the input values of a run by index: single inputs first, then each list's values.</summary>
	public class ExecutionContext
	{
		public readonly object[] Values;

		public ExecutionContext(params object[] values)
		{
			Values = values;
		}
	}

	public static class ElementExtensions
	{
		public static T ReadValue<T>(this ValueInput<T> input, ExecutionContext context)
		{
			throw new InvalidOperationException("The node was not woven: inputs are read by index");
		}

		public static T ReadValue<T>(int index, ExecutionContext context)
		{
			return (T)context.Values[index];
		}

		public static T ReadValue<T>(this ValueInputList<T> list, int index, ExecutionContext context)
		{
			throw new InvalidOperationException("The node was not woven: input lists are read by offset");
		}

		public static T ReadValue<T>(this ValueInputList<T> list, int index, ExecutionContext context, int offset)
		{
			return (T)context.Values[offset + index];
		}

		public static T Evaluate<T>(this ValueInput<T> input, ExecutionContext context, T defaultValue = default(T))
		{
			return input != null ? input.Value : defaultValue;
		}
	}
}
