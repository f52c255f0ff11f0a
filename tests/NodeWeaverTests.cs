/*
 * Checks what NodeWeaver does to node classes: woven constructors create owned elements with ids
 * counted per kind, and input reads are replaced by index and offset reads. Nodes from the Example
 * assembly run directly. Nodes declared here are taken from a copy of this assembly that the
 * weaver writes once, together with the errors and warnings it reports.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Fody;
using ProtoFlux.Core;
using Weavers;
using Xunit;

namespace Tests
{
	public class NodeWeaverTests
	{
		/// <summary>
		/// Lazy runs the weave only once, however many tests read it.
		/// </summary>
		private static readonly Lazy<TestResult> Woven = new Lazy<TestResult>(
			() => new NodeWeaver().ExecuteTestRun(typeof(CorrectNode).Assembly.Location, runPeVerify: false));

		[Fact]
		public void TheStartPrintsWhatTheWovenNodesComputed()
		{
			var output = new StringWriter();
			var console = Console.Out;
			Console.SetOut(output);
			try
			{
				// Runs the Example program's Main with its console output captured.
				typeof(ScaleNode).Assembly.EntryPoint.Invoke(null, null);
			}
			finally
			{
				// Restores the console in finally, so a failing run does not leave later tests
				// writing into the buffer.
				Console.SetOut(console);
			}

			Assert.Equal(new[]
			{
				"SubtractThreeNode(10, 3, 2): 5",
				"  operation ids: Compute 0, Reset 1, Total 0; global ref id: Limit 0",
				"ListSumNode(100, [1, 2], [10, 20]): 73",
				"ScaleNode(unconnected): 4.5",
			}, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void ConstructorCreatesOwnElementsWithPerKindIds()
		{
			var node = new SubtractThreeNode();
			Assert.Same(node, node.Difference.Owner);
			Assert.Same(node, node.Limit.Owner);
			// Ids are counted apart for each kind: Compute and Reset are operations 0 and 1, and
			// Limit is global ref 0.
			Assert.Equal((0, 1, 0), (node.Compute.Index, node.Reset.Index, node.Limit.Index));
			// Total is the derived class's first operation: the base's are not made again.
			Assert.Equal(0, node.Total.Index);
			// The constructor does not create inputs; an unconnected one stays null.
			Assert.Null(node.A);
			var list = new ListSumNode();
			Assert.Same(list, list.Second.Owner);
		}

		[Fact]
		public void ReadsUseIndicesNumberedApartBaseFirst()
		{
			var node = new SubtractThreeNode();
			node.Run(new ExecutionContext(10, 3, 2));
			Assert.Equal(5, node.Difference.Value);
		}

		[Fact]
		public void InputListReadsAreOffsetBySingleInputsAndEarlierLists()
		{
			var node = new ListSumNode();
			node.First.Count = 1;
			node.Second.Count = 2;
			// First reads index 1, and Second starts after it at index 2: 100 + 1 - (10 + 20) =
			// 71.
			node.Run(new ExecutionContext(100, 1, 10, 20));
			Assert.Equal(71, node.Result.Value);

			dynamic derived = Woven.Value.GetInstance(typeof(SecondSumNode).FullName);
			derived.First.Count = 1;
			derived.Second.Count = 2;
			// The offset is taken from the base's single input and First's Count of 1, so Second
			// reads 10 and 20.
			Assert.Equal(30, derived.SumSecond(new ExecutionContext(100, 1, 10, 20)));
		}

		[Fact]
		public void EvaluateGetsTheAttributeOrPropertyDefault()
		{
			var node = new ScaleNode();
			node.Run(new ExecutionContext());
			Assert.Equal(4.5f, node.Result.Value);

			dynamic derived = Woven.Value.GetInstance(typeof(HalfScaleNode).FullName);
			// Value's default is the 1.5 property declared in the Example assembly, so half of it
			// is 0.75.
			Assert.Equal(0.75f, derived.Half(new ExecutionContext()));
		}

		[Fact]
		public void FaultyNodesAreReportedAndTheOthersStillWoven()
		{
			var result = Woven.Value;

			// The mismatch is only a warning, so exactly two nodes fail.
			Assert.Equal(2, result.Errors.Count);
			Assert.Contains(result.Errors, e => e.Text.Contains("NotReadonlyNode") && e.Text.Contains("must be marked as readonly"));
			Assert.Contains(result.Errors, e => e.Text.Contains("NoDefaultConstructorNode") && e.Text.Contains("has no default constructor"));
			Assert.Contains(result.Warnings, w => w.Text.StartsWith("DefaultValue type mismatch on Run on MismatchNode"));

			dynamic correct = result.GetInstance(typeof(CorrectNode).FullName);
			// Weaving goes on past the faulty nodes: this constructor still creates the output.
			Assert.NotNull(correct.Output);
		}
	}

	public class NotReadonlyNode : Node
	{
		/// <summary>
		/// Not readonly, so the weaver reports an error for this node.
		/// </summary>
		public ValueOutput<int> Output;
	}

	public class NoDefaultConstructorNode : Node
	{
		public readonly ValueOutput<int> Output;

		/// <summary>
		/// The only constructor takes a parameter.
		/// </summary>
		public NoDefaultConstructorNode(int value)
		{
		}
	}

	public class MismatchNode : Node
	{
		/// <summary>
		/// An int default on a float input gives the type-mismatch warning.
		/// </summary>
		[DefaultValue(1)]
		public readonly ValueInput<float> Input;

		public float Run(ExecutionContext context) => Input.Evaluate(context);
	}

	public class CorrectNode : Node
	{
		public readonly ValueOutput<int> Output;
	}

	/// <summary>Reads the property default of a base node in another assembly.</summary>
	public class HalfScaleNode : ScaleNode
	{
		public float Half(ExecutionContext context) => Value.Evaluate(context) / 2;
	}

	/// <summary>Reads a list offset by the count of a list of a base node in another assembly.</summary>
	public class SecondSumNode : ListSumNode
	{
		public int SumSecond(ExecutionContext context)
		{
			var sum = 0;
			for (int i = 0; i < Second.Count; i++) sum += Second.ReadValue(i, context);
			return sum;
		}
	}
}
