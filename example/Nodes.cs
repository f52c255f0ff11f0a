using ProtoFlux.Core;

namespace Example
{
	/// <summary>A minus B. The output between them is numbered apart, so B reads index 1.</summary>
	public class SubtractNode : Node
	{
		public readonly ValueInput<int> A;
		public readonly ValueOutput<int> Difference;
		public readonly ValueInput<int> B;
		public readonly Operation Compute;
		public readonly GlobalRef<int> Limit;
		public readonly Operation Reset;

		public void Run(ExecutionContext context)
		{
			Difference.Value = A.ReadValue(context) - B.ReadValue(context);
		}
	}

	/// <summary>Also subtracts C. The base's elements come first, so C reads index 2.</summary>
	public class SubtractThreeNode : SubtractNode
	{
		public readonly ValueInput<int> C;
		public readonly Operation Total;

		public new void Run(ExecutionContext context)
		{
			base.Run(context);
			Difference.Value -= C.ReadValue(context);
		}
	}

	/// <summary>Start plus the sum of First, minus the sum of Second, both read after the single input.</summary>
	public class ListSumNode : Node
	{
		public readonly ValueInput<int> Start;
		public readonly ValueInputList<int> First;
		public readonly ValueInputList<int> Second;
		public readonly ValueOutput<int> Result;

		public void Run(ExecutionContext context)
		{
			var result = Start.ReadValue(context);
			for (int i = 0; i < First.Count; i++) result += First.ReadValue(i, context);
			for (int i = 0; i < Second.Count; i++) result -= Second.ReadValue(i, context);
			Result.Value = result;
		}
	}

	/// <summary>Value times Factor; left unconnected, both take the defaults woven in.</summary>
	public class ScaleNode : Node
	{
		[DefaultValue(3)]
		public readonly ValueInput<int> Factor;
		public readonly ValueInput<float> Value;
		public readonly ValueOutput<float> Result;

		public static float ValueDefault => 1.5f;

		public void Run(ExecutionContext context)
		{
			Result.Value = Value.Evaluate(context) * Factor.Evaluate(context);
		}
	}
}
