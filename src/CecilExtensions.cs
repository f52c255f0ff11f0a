/*
 * Builds Mono.Cecil references for generic methods, default constructors and fields that live on
 * concrete generic instances, and walks a type's base-type chain. Each chain walk resolves
 * BaseType to its definition and recurses, so the type's own members come before those inherited
 * from its bases. Constructor lookup picks one of three shapes by the kind of type it is given and
 * reports through an out flag whether the result is a plain method call. Field lookup on a generic
 * instance rewrites the field type so that the declaring type's parameters become that instance's
 * arguments.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Rocks;
using System;

namespace Weavers
{
	public static class CecilExtensions
	{
		/// <summary>
		/// Returns `method` unchanged when no args are supplied.
		/// If args is supplied, this method is assumed to be a generic method and
		/// a generic instance reference to the method will be returned.
		/// </summary>
		public static MethodReference MakeGeneric(this MethodReference method, params TypeReference[] args)
		{
			if (args.Length == 0)
				return method;

			// A count mismatch throws here, rather than producing an instance whose arguments do
			// not line up with the method's parameters.
			if (method.GenericParameters.Count != args.Length)
				throw new System.ArgumentException("Invalid number of generic type arguments supplied");

			GenericInstanceMethod genericInstanceMethod = new GenericInstanceMethod(method);
			foreach (var arg in args)
				genericInstanceMethod.GenericArguments.Add(arg);
			return genericInstanceMethod;
		}

		private static TypeReference ReplaceGenericParameter(TypeReference type, GenericParameter generic)
		{
			return type.IsGenericParameter ? generic : type;
		}

		/// <summary>
		/// Creates a new MethodReference whose HostInstType is `genericType`.
		/// <br>This is useful for instance methods and ctors on a Class&lt;T>.</br> 
		/// </summary>
		public static MethodReference MakeHostInstanceGeneric(this MethodReference self, TypeReference genericType)
		{
			// The copy keeps the name, return type and calling convention but takes genericType as
			// its declaring type, so a call targets the instantiated class, e.g. the constructor
			// of Foo<int> rather than Foo<T>.
			var reference = new MethodReference(self.Name, self.ReturnType, genericType)
			{
				HasThis = self.HasThis,
				ExplicitThis = self.ExplicitThis,
				CallingConvention = self.CallingConvention
			};

			// Parameters are copied by type only; names and attributes are dropped.
			foreach (var parameter in self.Parameters)
				reference.Parameters.Add(new ParameterDefinition(parameter.ParameterType));

			foreach (var genericParameter in self.GenericParameters)
				reference.GenericParameters.Add(new GenericParameter(genericParameter.Name, reference));

			return reference;
		}

		public static bool InheritsFrom(this TypeDefinition type, string baseTypeName, bool includeSelf = false, bool partialMatch = false)
		{
			// The self check runs only on the outer call, because the recursion below always
			// passes false.
			if (includeSelf)
			{
				if (partialMatch)
				{
					// A prefix match lets an open name such as "Ns.Base`1" match an instantiated
					// base such as "Ns.Base`1<System.Int32>".
					if (type.FullName.StartsWith(baseTypeName)) return true;
				}
				else
				{
					if (type.FullName == baseTypeName) return true;

				}
			}

			if (type.BaseType == null) return false;

			if (partialMatch)
			{
				if (type.BaseType.FullName.StartsWith(baseTypeName)) return true;
			}
			else
			{
				if (type.BaseType.FullName == baseTypeName) return true;
			}

			return InheritsFrom(type.BaseType.Resolve(), baseTypeName, false, partialMatch);
		}

		public static bool HasInterface(this TypeDefinition type, string interfaceTypeName) {
			// Interfaces are compared by exact FullName, so a generic interface must be named
			// together with its arguments.
			return EnumerateAllInterfaces(type).Any(i => i.FullName == interfaceTypeName);
		}

		/// <summary> Enumerates all fields defined in <paramref name="type"/> plus it's base-types up to <paramref name="baseTypeName"/>. (no interfaces) </summary>
		public static IEnumerable<FieldDefinition> EnumerateFieldsUpToBase(this TypeDefinition type, string baseTypeName) {
			foreach (var field in type.Fields) 
				yield return field;
			
			// Recursion stops once the named base is reached, and that base's own fields have
			// already been yielded above.
			if (type.FullName != baseTypeName)
				foreach (var field in EnumerateFieldsUpToBase(type.BaseType.Resolve(), baseTypeName))
					yield return field;
		}

		public static IEnumerable<TypeReference> EnumerateAllInterfaces(this TypeDefinition type)
		{
			// Interfaces declared on several levels of the chain are yielded once per level, with
			// no de-duplication.
			foreach (var iface in type.Interfaces)
				yield return iface.InterfaceType;

			if (type.BaseType != null)
				foreach (var iface in EnumerateAllInterfaces(type.BaseType.Resolve()))
					yield return iface;
		}

		public static IEnumerable<MethodDefinition> EnumerateAllMethods(this TypeDefinition type)
		{
			// An override and the base method it overrides are yielded as separate definitions.
			foreach (var method in type.Methods)
				yield return method;

			if (type.BaseType != null)
				foreach (var method in EnumerateAllMethods(type.BaseType.Resolve()))
					yield return method;
		}

		public static FieldReference GetGenericFieldReference(this FieldDefinition field, TypeReference onType = null)
		{
			if (!field.DeclaringType.HasGenericParameters)
				return field;

			// The open self-instance, e.g. Box<T> using its own T, is used as the declaring type
			// unless onType is given.
			var classRef = new GenericInstanceType(field.DeclaringType);

			foreach (var param in field.DeclaringType.GenericParameters){
				classRef.GenericArguments.Add(param);
			}

			return new FieldReference(field.Name, field.FieldType, onType == null ? classRef : onType);
		}
		
		 public static FieldReference GetGenericFieldReference(this FieldDefinition field, TypeReference onType, ModuleDefinition module) {
			// A field type that is not a generic instance needs no argument mapping, so the field
			// is imported as it stands.
			if (!(field.FieldType is GenericInstanceType fieldGIT))
				return module.ImportReference(field, onType);
            
			var onTypeGIT = onType as GenericInstanceType;
			// Resolving yields the open definition, e.g. List`1, so it can be instantiated again
			// with the mapped arguments.
			var type = module.ImportReference(field.FieldType, onType).Resolve();
            
			// should convert to (the param used): `List<Item<T>>` => `List<Item<Test>>`
			var genericArgs = new TypeReference[fieldGIT.GenericArguments.Count];
			for(int i = 0; i < genericArgs.Length; i++) {
				var arg = fieldGIT.GenericArguments[i];

				if (onTypeGIT != null) { // if the field-type is a generic-type and its argument outside of our control
                    arg = MapGenericArgument(arg, field.DeclaringType, onTypeGIT);
                }

				genericArgs[i] = arg;
			}

			var genericInst = module.ImportReference(type.MakeGenericInstanceType(genericArgs), onType);
			var newField = new FieldReference(field.Name, genericInst, onType);
			return module.ImportReference(newField, onType);
		}

		/// <summary> Maps the declaring type's parameters in an argument, at any depth of nested instances such as Item&lt;T>. </summary>
		private static TypeReference MapGenericArgument(TypeReference arg, TypeDefinition declaringType, GenericInstanceType onType)
		{
			if (arg is GenericInstanceType argGIT)
			{
				// Nested instances are rebuilt rather than edited, so the field's own type
				// reference stays unchanged.
				var mapped = new GenericInstanceType(argGIT.ElementType);
				foreach (var nested in argGIT.GenericArguments)
					mapped.GenericArguments.Add(MapGenericArgument(nested, declaringType, onType));
				return mapped;
			}

			// A parameter is matched by FullName against the declaring type's parameters: with
			// Container<T> and onType Container<Test>, T sits at index 0 and becomes Test; any
			// other type passes through unchanged.
			for (int ii = 0; ii < declaringType.GenericParameters.Count; ii++) {
				if (arg.FullName == declaringType.GenericParameters[ii].FullName)
					arg = onType.GenericArguments[ii];
			}
			return arg;
		}

		/// <summary>
		/// isMethodCall is true only when the result is the static
		/// Activator.CreateInstance&lt;T&gt;() method instead of a constructor.
		/// </summary>
		public static MethodReference GetConstructor(TypeReference type, ModuleDefinition module, out bool isMethodCall)
		{
			try
			{
				if (type.IsGenericParameter)
				{
					var activator = module.ImportReference(typeof(System.Activator)).Resolve();
					// This picks the parameterless generic overload, CreateInstance<T>().
					var method = module.ImportReference(activator.Methods.First(m => m.Name == "CreateInstance" && m.HasGenericParameters && !m.HasParameters));
					var createInstance = method.MakeGeneric(type);
					isMethodCall = true;
					return createInstance;
				}

				if (type.IsGenericInstance)
				{
					var genericInst = (GenericInstanceType)type;
					// First throws when there is no parameterless instance constructor; the catch
					// below logs the type and rethrows.
					var defCtor = genericInst.Resolve().GetConstructors().First(ctr => !ctr.HasParameters && !ctr.IsStatic);
					var instCtor = defCtor.MakeHostInstanceGeneric(genericInst);
					instCtor = module.ImportReference(instCtor);
					isMethodCall = false;
					return instCtor;
				}

				var typeDef = type.Resolve();
				var ctor = typeDef.GetConstructors().First(ctr => !ctr.HasParameters && !ctr.IsStatic);
				var reference = module.ImportReference(ctor);
				isMethodCall = false;

				return reference;
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception getting constructor for type: " + type.FullName);
				throw e;
			}
		}
	}
}
