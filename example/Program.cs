/*
 * Runs three nodes on hand-built contexts and prints their results; the element reads they make
 * throw unless NodeWeaver has rewritten them into reads by index.
 */
using System;
using ProtoFlux.Core;

namespace Example
{
	public static class Program
	{
		public static void Main()
		{
			var subtract = new SubtractThreeNode();
			// A reads index 0, B index 1 and C index 2, so the result is 10 - 3 - 2 = 5.
			subtract.Run(new ExecutionContext(10, 3, 2));
			Console.WriteLine($"SubtractThreeNode(10, 3, 2): {subtract.Difference.Value}");
			Console.WriteLine($"  operation ids: Compute {subtract.Compute.Index}, Reset {subtract.Reset.Index}, Total {subtract.Total.Index}; global ref id: Limit {subtract.Limit.Index}");

			var list = new ListSumNode();
			// Set each Count before the run: a list's values start after the single inputs and all
			// earlier lists.
			list.First.Count = 2;
			list.Second.Count = 2;
			list.Run(new ExecutionContext(100, 1, 2, 10, 20));
			Console.WriteLine($"ListSumNode(100, [1, 2], [10, 20]): {list.Result.Value}");

			var scale = new ScaleNode();
			// An empty context leaves both inputs null, so Evaluate returns 1.5 * 3 = 4.5.
			scale.Run(new ExecutionContext());
			Console.WriteLine($"ScaleNode(unconnected): {scale.Result.Value}");
		}
	}
}
