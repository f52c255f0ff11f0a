/*
 * A Fody weaver that rewrites the module's top-level types that pass the node-base check in
 * WeaveNodes so their element fields are built and reached by integer index. WeaveNode gathers
 * fields base-first with GetAllFields, sorts them into kinds with ClassifyElement and numbers the
 * inputs and outputs. It then appends creation of the readonly element fields to the parameterless
 * constructor. Next it rewrites calls in the node's methods, and in the methods of its directly
 * nested types, to index-taking overloads, list-offset overloads or default-value loads. Helpers
 * search type hierarchies, build constant-load instructions and remove instructions while keeping
 * branch targets pointing at live instructions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Mono.Cecil.Cil;
using Fody;

namespace Weavers
{
    public class NodeWeaver : BaseModuleWeaver
    {
        /// <summary>
        /// Recurses to the root of the hierarchy before adding the type's own fields, so base-class
        /// fields come first in the list. That order drives the input and output numbering in
        /// WeaveNode: if a base declares input A and the derived type declares input B, A gets
        /// index 0 and B gets index 1.
        /// </summary>
        private void GetAllFields(TypeDefinition type, List<FieldDefinition> fields)
        {
            if (type.BaseType != null)
            {
                GetAllFields(type.BaseType.Resolve(), fields);
            }

            fields.AddRange(type.Fields);
        }

        /// <summary>
        /// Entry point invoked by Fody once the module is loaded; all the work happens in
        /// WeaveNodes.
        /// </summary>
        public override void Execute()
        {
            WeaveNodes();
        }

        private void WeaveNodes()
        {
            // Only the module's top-level types are visited, so a node declared as a nested type
            // is not woven here.
            foreach(var type in ModuleDefinition.Types)
            {
                if(!type.InheritsFrom("ProtoFlux.Core.Node", false, false))
                {
                    continue;
                }
                try
                {
                    // Each node is woven inside its own try block, so an exception on one type is
                    // reported through WriteError and the loop goes on with the remaining types.
                    WeaveNode(type);
                }
                catch (Exception ex)
                {
                    WriteError($"Exception weaving node {type.Name}\n{ex}");
                }
            }
        }

        private void WeaveNode(TypeDefinition type)
        {
            WriteInfo($"Patching {type.Name}");

            List<FieldDefinition> fieldDefinitions = new List<FieldDefinition>();
            List<ElementData> elements = new List<ElementData>();
            // The list holds inherited fields as well as declared ones, so inherited inputs and
            // outputs take up index slots even though only declared fields are constructed further
            // down.
            GetAllFields(type, fieldDefinitions);

            foreach (var field in fieldDefinitions)
            {
                var elementType = ClassifyElement(field);
                // Fields whose type is not an element kind, including every field whose full type
                // name lacks the namespace text checked in ClassifyElement, are dropped here.
                if(elementType == ElementType.NONE) continue;
                elements.Add(new ElementData()
                {
                    field = field,
                    type = elementType
                });
            }

            // A node with no element fields is left entirely unchanged, including its constructor.
            if(elements.Count == 0) return;

            // Inputs and outputs keep separate counters, so the first input and the first output
            // are both index 0. Once this loop ends, inputID equals the number of single inputs,
            // and the input-list code uses it as the base offset.
            int inputID = 0;
            int outputID = 0;
            foreach(var element in elements)
            {
                if (element.type == ElementType.Input)
                {
                    element.index = inputID++;
                }

                if (element.type == ElementType.Output)
                {
                    element.index = outputID++;
                }
            }

            // A constructor without parameters is required, because the initializers are appended
            // to its body; without one the exception is caught and reported by WeaveNodes.
            var constructor = type.Methods.FirstOrDefault(m => m.Name == ".ctor" && !m.HasParameters);
            if(constructor == null) throw new Exception($"Node {type} has no default constructor");
            var il = constructor.Body.GetILProcessor();
            // Drops the constructor's final instruction so the field initializers land after the
            // existing body; a new ret is emitted once all of them are added.
            il.RemoveAt(il.Body.Instructions.Count - 1);

            // Each of these four counters numbers its own kind, and only among fields declared on
            // this type, in list order.
            int operationID = 0, operationListID = 0, globalRefID = 0, globalRefListID = 0;
            foreach(var element in elements)
            {
                var field = element.field;
                if(field.DeclaringType != type) continue; // Ignore inherited fields
                if (!RequiresInstantiation(field, element.type)) continue; // Only outputs, operations, global refs and lists are initialized
                                        
                // Uses the first constructor found on the element's field type, and throws when
                // there is none.
                MethodReference constructorMethod = field.FieldType.Resolve().GetConstructors().FirstOrDefault();     
                
                if(constructorMethod == null)
                {
                    throw new Exception($"Element: {element} of type {field.FieldType} on node {type} has no default constructor!");
                }

                // The constructor is imported into this module before it is used as a newobj
                // operand, since it may be defined in another assembly.
                constructorMethod = ModuleDefinition.ImportReference(constructorMethod).MakeHostInstanceGeneric(field.FieldType);

                // Load this for constructor call
                il.Emit(OpCodes.Ldarg_0);

                // Operations require the operation ID
                if (constructorMethod.HasParameters)
                {
                    // Constructors that take parameters receive the node itself as the first
                    // argument. Operation, operation-list, global-ref and global-ref-list fields
                    // also get their per-kind ID. For example, the second Operation field declared
                    // on the node receives 1.
                    il.Emit(OpCodes.Ldarg_0);

                    if (element.type == ElementType.Operation)
                    {
                        il.Emit(OpCodes.Ldc_I4, operationID++);
                    }
                    else if (element.type == ElementType.OperationList)
                    {
                        il.Emit(OpCodes.Ldc_I4, operationListID++);
                    }
                    else if (element.type == ElementType.GlobalRef)
                    {
                        il.Emit(OpCodes.Ldc_I4, globalRefID++);
                    }
                    else if (element.type == ElementType.GlobalRefList)
                    {
                        il.Emit(OpCodes.Ldc_I4, globalRefListID++);
                    }
                }

                // The first ldarg.0 stays under the new object, so stfld stores it into this
                // node's field.
                il.Emit(OpCodes.Newobj, constructorMethod);
                il.Emit(OpCodes.Stfld, field);
            }

            // Initialize of required elements complete.
            il.Emit(OpCodes.Ret);

            // Fix all the index callers in the code
            List<MethodDefinition> methods = new List<MethodDefinition>();
            // Methods are copied into a separate list before any body is edited. Only nested types
            // one level deep are included.
            foreach (var method in type.Methods)
            {
                methods.Add(method);
            }
            foreach(var nested in type.NestedTypes)
            {
                foreach(var method in nested.Methods)
                {
                    methods.Add(method);
                }
            }


            foreach(var method in methods)
            {
                // Abstract and extern methods have no body to rewrite.
                if(!method.HasBody) continue;
                var instructionsIL = method.Body.GetILProcessor();

                // Start at instruction 2 to skip "ldarg.0" and base constructor
                for (var i = 2; i < instructionsIL.Body.Instructions.Count; i++)
                {
                    // The index i moves as instructions are inserted or removed below, and each
                    // branch adjusts it so the loop resumes right after the rewritten call.
                    var instruction = instructionsIL.Body.Instructions[i];
                    // Find the field accessor methods
                    if (instruction.OpCode == OpCodes.Call)
                    {
                        // Only calls to generic method instances are considered; the non-generic
                        // overload's generic argument is copied onto the replacement.
                        if (instruction.Operand is GenericInstanceMethod targetMethod)
                        {
                            // {ValueInput} -> {int}
                            // StringAppendNode.Input -> this.Input.Read() -> this.ReadValue(this.Input)
                            if (IsIndexReplacementMethod(targetMethod))
                            {
                                // Expects the sequence ldarg.0, ldfld field, one more instruction,
                                // then the call. When the slot two back is not a field load, the
                                // call is handled as a possible input-list call instead.
                                var ldfldInstruction = instructionsIL.Body.Instructions[i - 2];
                                if (ldfldInstruction.OpCode == OpCodes.Ldfld)
                                {
                                    var field = (FieldReference)ldfldInstruction.Operand;
                                    // Fields are matched by name alone, and First throws when no
                                    // element has that name.
                                    var input = elements.First(d => d.field.Name == field.Name);

                                    // The field load becomes a constant index, so the call
                                    // receives the number instead of the field object.
                                    instructionsIL.Replace(i - 2, Instruction.Create(OpCodes.Ldc_I4, input.index));

                                    var cls = targetMethod.DeclaringType.Resolve();
                                    // Picks the same-named overload on the declaring type whose
                                    // first parameter type name contains "Int", which is the
                                    // overload that takes the index.
                                    var newMethodInContext = ModuleDefinition.ImportReference(
                                        cls.Methods.First(m => m.Name == targetMethod.Name
                                            && m.Parameters.Count > 0 && m.Parameters[0].ParameterType.Name.Contains("Int")));

                                    var newMethod = new GenericInstanceMethod(newMethodInContext);
                                    newMethod.GenericArguments.Add(targetMethod.GenericArguments[0]);

                                    instruction.Operand = newMethod;

                                    // Removes the now unused ldarg.0 three slots back. The call
                                    // shifts down one position, so i is decremented to stay on it.
                                    RemoveInstructionAndUpdateJumps(instructionsIL, i - 3);
                                    i--;
                                }
                                else if (IsInputList(targetMethod))
                                {
                                    // Calculate the array offset
                                    var input = FindFieldForCall(instructionsIL, i, elements);
                                    // Inserts the base offset before the call; i++ keeps i on the
                                    // call. The loop below then adds the Count of each input list
                                    // declared before this one. For example, with 3 single inputs
                                    // and an earlier list holding 2 items, the call receives 3 + 2
                                    // = 5.
                                    instructionsIL.Body.Instructions.Insert(i++, Instruction.Create(OpCodes.Ldc_I4, inputID));

                                    for (int listIndex = 0; listIndex < elements.Count; ++listIndex)
                                    {
                                        var element = elements[listIndex];
                                        if (element.type != ElementType.InputList) continue;
                                        // Lists are walked in element order, and the walk stops at
                                        // the list being called, so only earlier lists add to the
                                        // offset.
                                        if(element.field.Name == input.field.Name) break;

                                        // Includes: IInputList, ValueInputList, ObjectInputList

                                        // stack = [...]
                                        instructionsIL.Body.Instructions.Insert(i++, Instruction.Create(OpCodes.Ldarg_0));
                                        // stack = [..., this]
                                        instructionsIL.Body.Instructions.Insert(i++, Instruction.Create(OpCodes.Ldfld, ModuleDefinition.ImportReference(element.field)));
                                        // stack = [..., this.values]
                                        instructionsIL.Body.Instructions.Insert(i++, Instruction.Create(OpCodes.Callvirt, 
                                            ModuleDefinition.ImportReference(FindMethodInHierarchy(element.field.FieldType.Resolve(), m => m.Name == "get_Count"))));
                                        // stack = [..., this.values.Length]
                                        instructionsIL.Body.Instructions.Insert(i++, Instruction.Create(OpCodes.Add));
                                        // stack = [...]
                                    }

                                    // The replacement is the same-named overload with more
                                    // parameters than the original whose first parameter type has
                                    // the same name, so it accepts the extra offset argument
                                    // pushed above.
                                    var cls = targetMethod.DeclaringType.Resolve();
                                    var newMethodInContext = ModuleDefinition.ImportReference(
                                        cls.Methods.First(m => m.Name == targetMethod.Name
                                            && m.Parameters.Count > targetMethod.Parameters.Count
                                            && TypesMatch(m.Parameters[0].ParameterType, targetMethod.Parameters[0].ParameterType)));

                                    var newMethod = new GenericInstanceMethod(newMethodInContext);
                                    newMethod.GenericArguments.Add(targetMethod.GenericArguments[0]);

                                    // Swap the call method
                                    instruction.Operand = newMethod;
                                }
                            }
                            // {C# Type}
                            // StringAppendNode.String -> this.String.Evaluate(default) -> this.ReadValue(this.String)
                            else if(IsDefaultValueReplacementMethod(targetMethod))
                            {
                                // Finds the nearest earlier load of a known element field. Without
                                // one the Evaluate call is left as it is.
                                var input = FindFieldForCall(instructionsIL, i, elements);
                                if (input != null)
                                {
                                    var expectedType = targetMethod.GenericArguments[0];

                                    // Any attribute whose type name begins with "DefaultValue"
                                    // qualifies, and only its first constructor argument is read.
                                    var attribute = input.field.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name.StartsWith("DefaultValue"));
                                    if (attribute != null)
                                    {
                                        // The argument's value is itself a
                                        // CustomAttributeArgument, which is how Cecil stores a
                                        // value passed through an object-typed attribute
                                        // parameter.
                                        var arg = (CustomAttributeArgument)attribute.ConstructorArguments[0].Value;

                                        // Simple case, the attribute is the exact same type as our target, so we can just stick that into the IL
                                        if (arg.Type.Name == expectedType.Name)
                                        {
                                            // Overwrites the instruction just before the call,
                                            // which loads the default argument, with a constant
                                            // load of the attribute's value. Types are compared by
                                            // simple name only, for example Int32 against Int32.
                                            instructionsIL.Body.Instructions[i - 1] = CreateValueInstruction(arg);
                                        }
                                        else
                                        {
                                            // When the types differ, the call keeps its original
                                            // argument and only a warning is issued.
                                            WriteWarning($"DefaultValue type mismatch on {method.Name} on {type.Name}. Expected: {expectedType}. Attribute: {arg.Type}");
                                        }
                                    }
                                    else
                                    {
                                        // User didn't explicitly set an attribute, search up the hierachy for a default naming convention
                                        var referenceName = input.field.Name + "Default";
                                        // The property must be named after the field plus
                                        // "Default", be static with a getter, and have the
                                        // expected type name. It may be declared on the node or on
                                        // any base type.
                                        var property = FindProperty(type, p => p.Name == referenceName
                                            && p.PropertyType.Name == expectedType.Name
                                            && p.GetMethod != null
                                            && !p.HasThis);
                                        
                                        if(property != null)
                                        {
                                            WriteWarning($"FOUND default property: {referenceName} for {type.Name}. Instruction: {instructionsIL.Body.Instructions[i - 2].OpCode}");

                                            // A default initializer "default(type)" generates a initobj and a ldloca instruction
                                            // We can't easily remove the locals, so we'll just call at the current index
                                            // --i accounts for the removed instructions
                                            if (instructionsIL.Body.Instructions[i-2].OpCode == OpCodes.Initobj)
                                            {
                                                // For a default(T) sequence of ldloca, initobj,
                                                // ldloc and call, with the call at i = 10, the first
                                                // removal drops index 9 (ldloc) and the second drops
                                                // index 8 (initobj), leaving i = 8 at the call.
                                                // Index 7, the ldloca, is then overwritten with the
                                                // getter call.
                                                RemoveInstructionAndUpdateJumps(instructionsIL, i-- - 1);
                                                RemoveInstructionAndUpdateJumps(instructionsIL, i-- - 1);
                                                instructionsIL.Body.Instructions[i-1] = Instruction.Create(OpCodes.Call, ModuleDefinition.ImportReference(property.GetMethod));
                                            }
                                            else if (instructionsIL.Body.Instructions[i - 1].OpCode.ToString().ToLower().StartsWith("ldc"))
                                            {
                                                // A constant default argument is replaced in place
                                                // by a call to the static getter, so the count of
                                                // instructions stays the same.
                                                instructionsIL.Body.Instructions[i - 1] = Instruction.Create(OpCodes.Call, ModuleDefinition.ImportReference(property.GetMethod));
                                            }                                    
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Checks the type's own properties first, then recurses into resolved base types. It
        /// returns null once a type with no base type has been searched.
        /// </summary>
        private PropertyDefinition FindProperty(TypeDefinition type, Func<PropertyDefinition, bool> filter)
        {
            var result = type.Properties.FirstOrDefault(filter);
            if (result != null)
            {
                return result;
            }

            if (type.BaseType != null)
            {
                return FindProperty(type.BaseType.Resolve(), filter);
            }

            return null;
        }

        /// <summary>
        /// Maps a boxed attribute value to the CIL constant load for its type. Integer types of 32
        /// bits or fewer use ldc.i4, and 64-bit ones use ldc.i8.
        /// </summary>
        private Instruction CreateValueInstruction(CustomAttributeArgument arg)
        {
            switch(arg.Value)
            {
                case bool boolValue:
                    return Instruction.Create(boolValue ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                case sbyte byteValue:
                    return Instruction.Create(OpCodes.Ldc_I4, (int)byteValue);
                case short shortValue:
                    return Instruction.Create(OpCodes.Ldc_I4, shortValue);
                case int intValue:
                    return Instruction.Create(OpCodes.Ldc_I4, intValue);
                case long longValue:
                    return Instruction.Create(OpCodes.Ldc_I8, longValue);
                case byte ubyteValue:
                    return Instruction.Create(OpCodes.Ldc_I4, (int)ubyteValue);
                case ushort ushortValue:
                    return Instruction.Create(OpCodes.Ldc_I4, ushortValue);
                case uint uintValue:
                    // Unsigned values are reinterpreted bit for bit: uint 4294967295 becomes int
                    // -1, which carries the same 32 bits on the evaluation stack.
                    return Instruction.Create(OpCodes.Ldc_I4, unchecked((int)uintValue));
                case ulong ulongValue:
                    return Instruction.Create(OpCodes.Ldc_I8, unchecked((long)ulongValue));
                case float floatValue:
                    return Instruction.Create(OpCodes.Ldc_R4, floatValue);
                case double doubleValue:
                    return Instruction.Create(OpCodes.Ldc_R8, doubleValue);
                case string stringValue:
                    return Instruction.Create(OpCodes.Ldstr, stringValue);
            }

            // Any other value type, and a null value, end up here and throw, which aborts weaving
            // of the current node.
            throw new NotImplementedException($"Missing support for argument of type {arg.Value?.GetType()}");
        }

        /// <summary>
        /// Searches the type's own methods and then its base types. WeaveNode uses it to find
        /// get_Count on list types, which may inherit it.
        /// </summary>
        private static MethodDefinition FindMethodInHierarchy(TypeDefinition type, Func<MethodDefinition, bool> filter)
        {
            var result = type.Methods.FirstOrDefault(filter);
            if(result != null)
            {
                return result;
            }

            if(type.BaseType != null)
            {
                return FindMethodInHierarchy(type.BaseType.Resolve(), filter);
            }

            return null;
        }

        /// <summary>
        /// Scans backward from the call to the nearest ldfld whose field name matches an element,
        /// skipping loads of unrelated fields. Returns null when the start of the body is reached
        /// without a match.
        /// </summary>
        private static ElementData FindFieldForCall(ILProcessor il, int callIndex, List<ElementData> elements)
        {
            for (int i = callIndex - 1; i >= 0; --i)
            {
                var instruction = il.Body.Instructions[i];
                if (instruction.OpCode == OpCodes.Ldfld)
                {
                    FieldReference field = (FieldReference)instruction.Operand;
                    var input = elements.FirstOrDefault(d => d.field.Name == field.Name);
                    if(input != null)
                    {
                        return input;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Any instruction whose operand is the removed instruction is redirected to the following
        /// one, so branches stay valid. The index must not be the last instruction, because the
        /// following one is read.
        /// </summary>
        private static void RemoveInstructionAndUpdateJumps(ILProcessor il, int index)
        {
            Instruction old = il.Body.Instructions[index];
            Instruction newTarget = il.Body.Instructions[index + 1];

            for(var i = 0; i < il.Body.Instructions.Count; ++i)
            {
                var instr = il.Body.Instructions[i];
                if(instr.Operand == old)
                {
                    instr.Operand = newTarget;
                }
            }

            il.RemoveAt(index);
        }

        /// <summary>
        /// Compares simple names only, so generic instances of the same definition match whatever
        /// their type arguments are.
        /// </summary>
        private static bool TypesMatch(TypeReference a, TypeReference b)
        {
            return a.Name == b.Name;
        }

        /// <summary>
        /// Lists the kinds the constructor must create. Single inputs and single impulses are never
        /// constructed here.
        /// </summary>
        private static bool RequiresInstantiation(FieldDefinition field, ElementType elementType)
        {
            if(elementType == ElementType.Output ||
                elementType == ElementType.Operation || elementType == ElementType.GlobalRef ||
                elementType == ElementType.InputList || elementType == ElementType.OutputList ||
                elementType == ElementType.ImpulseList || elementType == ElementType.OperationList ||
                elementType == ElementType.GlobalRefList)
            {
                // Element fields that get constructed must be readonly; a writable one throws, and
                // WeaveNodes reports the failure for the whole node.
                if(!field.IsInitOnly)
                {
                    throw new Exception($"Field {field.Name} on {field.DeclaringType.Name} must be marked as readonly");
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the first parameter names an input, argument, output or input-list type
        /// and the method is one of the read, buffer or collect calls. In those cases WeaveNode
        /// swaps the field argument for an index or an offset.
        /// </summary>
        private static bool IsIndexReplacementMethod(GenericInstanceMethod method)
        {
            if(method.Parameters.Count == 0)
            {
                return false;
            }

            string firstTypeName = method.Parameters[0].ParameterType.Name;
            if(
                !firstTypeName.Contains("ValueInput") && !firstTypeName.Contains("ValueArgument") && !firstTypeName.Contains("ValueOutput") &&
                !firstTypeName.Contains("ObjectInput") && !firstTypeName.Contains("ObjectArgument") && !firstTypeName.Contains("ObjectOutput") && 
                !firstTypeName.Contains("IInputList"))
            {
                return false;
            }

            if (method.Name.Contains("ReadValue") || method.Name.Contains("ReadObject"))
                return true;

            if (method.Name.Contains("GetInputBuffer"))
                return true;

            if (method.Name.Contains("GetOutputBuffer"))
                return true;

            if (method.Name.Contains("Collect"))
                return true;

            return false;
        }

        /// <summary>
        /// Matches only methods named exactly Evaluate whose first parameter is a single input or
        /// argument, which are the calls whose default argument WeaveNode may replace.
        /// </summary>
        private static bool IsDefaultValueReplacementMethod(GenericInstanceMethod method)
        {
            if (method.Parameters.Count == 0)
            {
                return false;
            }

            string firstTypeName = method.Parameters[0].ParameterType.Name;
            if (
                !firstTypeName.Contains("ValueInput") && !firstTypeName.Contains("ObjectInput") && 
                !firstTypeName.Contains("ValueArgument") && !firstTypeName.Contains("ObjectArgument"))
            {
                return false;
            }

            if (method.Name == "Evaluate")
                return true;

            return false;
        }

        /// <summary>
        /// Reads the first parameter without checking the count; it is called only after
        /// IsIndexReplacementMethod has confirmed there is at least one.
        /// </summary>
        private static bool IsInputList(GenericInstanceMethod method)
        {
            string firstTypeName = method.Parameters[0].ParameterType.Name;
            if (firstTypeName.Contains("IInputList"))
            {
                return true;
            }

            if (firstTypeName.Contains("ValueInputList") || firstTypeName.Contains("ValueArgumentList"))
            {
                return true;
            }

            if (firstTypeName.Contains("ObjectInputList") || firstTypeName.Contains("ObjectArgumentList"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks run from most to least specific, because names overlap. For example,
        /// "ValueInputList`1" contains "ValueInput", so it must be caught as InputList before the
        /// single-input test. In the same way, GlobalRefList is tested before GlobalRef and Impulse
        /// before Operation.
        /// </summary>
        private static ElementType ClassifyElement(FieldDefinition field)
        {
            string typeName = field.FieldType.Name;

            // Only types whose full name contains this namespace text are candidates; anything
            // else is NONE whatever its simple name is.
            if (!field.FieldType.FullName.Contains("ProtoFlux")) return ElementType.NONE;

            if (typeName.Contains("InputList") || typeName.Contains("ArgumentList"))
            {
                return ElementType.InputList;
            }

            if (typeName.Contains("ValueInputList") || typeName.Contains("ValueArgumentList"))
            {
                return ElementType.InputList;
            }

            if (typeName.Contains("ObjectInputList") || typeName.Contains("ObjectArgumentList"))
            {                
                return ElementType.InputList;
            }

            if (typeName.Contains("OutputList"))
            {
                return ElementType.OutputList;
            }

            if (typeName.Contains("ValueOutputList"))
            {
                return ElementType.OutputList;
            }

            if (typeName.Contains("ObjectOutputList"))
            {
                return ElementType.OutputList;
            }

            if (typeName.Contains("CallList") || typeName.Contains("ContinuationList"))
            {
                return ElementType.ImpulseList;
            }

            if (typeName.Contains("OperationList"))
            {
                return ElementType.OperationList;
            }

            // Careful not to be tricked by the lists.
            if (typeName.StartsWith("GlobalRefList"))
            {
                return ElementType.GlobalRefList;
            }

            if (typeName.Contains("ValueInput") || typeName.Contains("ValueArgument"))
            {
                return ElementType.Input; 
            }

            if (typeName.Contains("ObjectInput") || typeName.Contains("ObjectArgument"))
            {
                return ElementType.Input;
            }

            if (typeName.Contains("ValueOutput"))
            {
                return ElementType.Output;
            }

            if (typeName.Contains("ObjectOutput"))
            {
                return ElementType.Output;
            }

            if (typeName.Contains("Impulse"))
            {
                return ElementType.Impulse;
            }

            if (typeName.Contains("Operation"))
            {
                return ElementType.Operation;
            }

            if (typeName.StartsWith("GlobalRef"))
            {
                return ElementType.GlobalRef;
            }

            return ElementType.NONE;
        }

        /// <summary>
        /// Names the assemblies Fody scans so their types can be resolved during weaving.
        /// </summary>
        public override IEnumerable<string> GetAssembliesForScanning()
        {
            yield return "netstandard";
            yield return "mscorlib";
        }

        /// <summary>
        /// Tells Fody to remove the reference to the weaver's companion assembly from the woven
        /// output.
        /// </summary>
        public override bool ShouldCleanReference => true;
    }

    /// <summary>
    /// The kind of each element field. NONE marks fields WeaveNode ignores, and the other kinds
    /// decide numbering, construction and call rewriting.
    /// </summary>
    public enum ElementType
    {
        NONE,
        Input,
        Output,
        Impulse,
        Operation,
        GlobalRef,
        InputList,
        OutputList,
        ImpulseList,
        OperationList,
        GlobalRefList,
    }
}
