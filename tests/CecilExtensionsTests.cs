/*
 * Tests the Cecil helpers on small types declared below, which are read back from this test
 * assembly's own file. Each test builds a reference from a plain, generic or generic-instance
 * definition and checks its declaring type, arguments and full name. Other tests walk the Square,
 * Polygon and Shape chain for base types, fields, interfaces and methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Weavers;
using Xunit;

namespace Tests
{
	public class CecilExtensionsTests
	{
		/// <summary>
		/// Every query below resolves against this one module read from disk, so each returned
		/// reference belongs to it.
		/// </summary>
		private static readonly ModuleDefinition Module = ModuleDefinition.ReadModule(typeof(Square).Assembly.Location);

		private static TypeDefinition Type<T>() => Module.GetType(typeof(T).FullName);

		/// <summary>
		/// Cecil names the open generic definition with its arity suffix, not C# angle brackets.
		/// </summary>
		private static readonly TypeDefinition Box = Module.GetType("Tests.Box`1");
		/// <summary>
		/// IntBox's base type is the closed instance Box&lt;int&gt;, which several tests use as the
		/// host.
		/// </summary>
		private static readonly GenericInstanceType IntBoxBase = (GenericInstanceType)Type<IntBox>().BaseType;

		[Fact]
		public void MakeGenericChecksTheArgumentCount()
		{
			var method = Type<Square>().Methods.First(m => m.Name == nameof(Square.Make));
			// With no type arguments the method comes back unchanged; a count that differs from
			// its one parameter T throws.
			Assert.Same(method, method.MakeGeneric());
			Assert.Throws<ArgumentException>(() => method.MakeGeneric(Module.TypeSystem.Int32, Module.TypeSystem.String));

			var instance = Assert.IsType<GenericInstanceMethod>(method.MakeGeneric(Module.TypeSystem.Int32));
			Assert.Equal("System.Int32", Assert.Single(instance.GenericArguments).FullName);
		}

		[Fact]
		public void MakeHostInstanceGenericHostsTheMethodOnTheInstance()
		{
			var constructor = Box.Methods.First(m => m.IsConstructor && m.HasParameters);
			// Only the declaring type is swapped for the instance: the parameter keeps the open T,
			// and HasThis stays set.
			var hosted = constructor.MakeHostInstanceGeneric(IntBoxBase);

			Assert.Same(IntBoxBase, hosted.DeclaringType);
			Assert.True(hosted.HasThis);
			Assert.Equal("T", Assert.Single(hosted.Parameters).ParameterType.Name);
		}

		[Fact]
		public void GetGenericFieldReferenceTargetsTheGenericDeclaringType()
		{
			var sides = Type<Polygon>().Fields.Single();
			// A field of a non-generic type needs no generic reference and comes back as itself.
			Assert.Same(sides, sides.GetGenericFieldReference());

			var next = Box.Fields.First(f => f.Name == "Next");
			Assert.Equal("Tests.Box`1<T>", next.GetGenericFieldReference().DeclaringType.FullName);
			Assert.Same(IntBoxBase, next.GetGenericFieldReference(IntBoxBase).DeclaringType);

			// With a module given, T in the field type is replaced by the host's argument too, so
			// Box<T> becomes Box<int>.
			var closed = next.GetGenericFieldReference(IntBoxBase, Module);
			Assert.Equal("Tests.Box`1<System.Int32>", closed.FieldType.FullName);
			Assert.Equal("Tests.Box`1<System.Int32>", closed.DeclaringType.FullName);

			var boxes = Box.Fields.First(f => f.Name == "Boxes").GetGenericFieldReference(IntBoxBase, Module);
			// The substitution also reaches arguments nested inside another generic type.
			Assert.Equal("System.Collections.Generic.List`1<Tests.Box`1<System.Int32>>", boxes.FieldType.FullName);
		}

		[Fact]
		public void GetConstructorForPlainGenericInstanceAndParameterTypes()
		{
			var plain = CecilExtensions.GetConstructor(Type<Square>(), Module, out var plainIsCall);
			Assert.False(plainIsCall);
			Assert.Equal("System.Void Tests.Square::.ctor()", plain.FullName);

			var instance = CecilExtensions.GetConstructor(IntBoxBase, Module, out var instanceIsCall);
			Assert.False(instanceIsCall);
			Assert.Equal("System.Void Tests.Box`1<System.Int32>::.ctor()", instance.FullName);

			// A generic parameter has no constructor to call, so a CreateInstance method
			// instantiated with that parameter is returned instead, and the out flag says to emit
			// a call rather than a new object.
			var parameter = CecilExtensions.GetConstructor(Box.GenericParameters[0], Module, out var parameterIsCall);
			Assert.True(parameterIsCall);
			var activator = Assert.IsType<GenericInstanceMethod>(parameter);
			Assert.Equal("CreateInstance", activator.Name);
			Assert.Same(Box.GenericParameters[0], Assert.Single(activator.GenericArguments));
			Assert.Same(Module, activator.Module);
		}

		[Fact]
		public void InheritsFromHonoursIncludeSelfAndPartialMatch()
		{
			Assert.True(Type<Square>().InheritsFrom("Tests.Shape"));
			Assert.False(Type<Square>().InheritsFrom("Tests.Circle"));
			// A type does not inherit from itself unless includeSelf is set.
			Assert.False(Type<Shape>().InheritsFrom("Tests.Shape"));
			Assert.True(Type<Shape>().InheritsFrom("Tests.Shape", includeSelf: true));
			Assert.False(Type<Shape>().InheritsFrom("Tests.Sha", includeSelf: true));
			Assert.True(Type<Shape>().InheritsFrom("Tests.Sha", includeSelf: true, partialMatch: true));
			// IntBox's base is named Tests.Box`1<System.Int32>, so the open name matches only as a
			// partial match.
			Assert.False(Type<IntBox>().InheritsFrom("Tests.Box`1"));
			Assert.True(Type<IntBox>().InheritsFrom("Tests.Box`1", partialMatch: true));
		}

		[Fact]
		public void HierarchyQueriesWalkTheBaseTypes()
		{
			var square = Type<Square>();
			Assert.True(square.HasInterface("Tests.IShape"));
			Assert.False(Type<Shape>().HasInterface("System.IDisposable"));

			// The walk stops after Polygon's fields, so Shape's Corners is left out; the derived
			// type's fields come first.
			Assert.Equal(new[] { "Size", "Sides" }, square.EnumerateFieldsUpToBase("Tests.Polygon").Select(f => f.Name));
			// Square's own interface comes before the one Shape declares.
			Assert.Equal(new[] { "System.IDisposable", "Tests.IShape" }, square.EnumerateAllInterfaces().Select(i => i.FullName));

			var methods = square.EnumerateAllMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
			Assert.Contains("Square.Dispose", methods);
			Assert.Contains("Shape..ctor", methods);
			// The method walk goes all the way up to System.Object.
			Assert.Contains("Object.ToString", methods);
		}
	}

	public interface IShape
	{
	}

	public class Shape : IShape
	{
		public int Corners;
	}

	public class Polygon : Shape
	{
		public int Sides;
	}

	public class Square : Polygon, IDisposable
	{
		public int Size;

		public void Dispose()
		{
		}

		public T Make<T>() => default;
	}

	public class Box<T>
	{
		public T Item;
		public Box<T> Next;
		public List<Box<T>> Boxes;

		public Box()
		{
		}

		public Box(T item)
		{
			Item = item;
		}
	}

	public class IntBox : Box<int>
	{
	}
}
