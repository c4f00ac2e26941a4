using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Text;

namespace System.Compiler
{
  [Flags]
  public enum TypeFlags
  {
    Interface = 0x20,
    Abstract = 0x80,
    Serializable = 0x2000
  }

  [Flags]
  public enum FieldFlags
  {
    Static = 0x10,
    Literal = 0x40,
    NotSerialized = 0x80
  }

  /// <summary>
  /// IL opcodes by their IL names, with the values of the IL encoding, and the reader's pseudo
  /// instructions: _Locals heads every method, _Try starts each protected region.
  /// </summary>
  public enum OpCode
  {
    Nop = ILOpCode.Nop,
    Call = ILOpCode.Call,
    Calli = ILOpCode.Calli,
    Callvirt = ILOpCode.Callvirt,
    Ret = ILOpCode.Ret,
    Throw = ILOpCode.Throw,
    Rethrow = ILOpCode.Rethrow,
    _Locals = 0x10000,
    _Try = 0x10001
  }

  public class MemberList : List<Member> { }
  public class FieldList : List<Field> { }
  public class MethodList : List<Method> { }
  public class TypeNodeList : List<TypeNode> { }
  public class InterfaceList : List<Interface> { }
  public class NamespaceList : List<Namespace> { }
  public class InstructionList : List<Instruction> { }

  public class Namespace : Node
  {
    public string FullName;

    public Namespace(string fullName) : base(NodeType.Namespace)
    {
      FullName = fullName;
    }
  }

  public class AttributeNode : Node
  {
    public TypeNode Type;
    public ExpressionList Expressions = new ExpressionList();

    public AttributeNode(TypeNode type) : base(NodeType.Attribute)
    {
      Type = type;
    }
  }

  /// <summary>
  /// Value is the operand as a model object: a Method, Field, TypeNode, string, number, the target
  /// offset of a branch, the targets of a switch, or the LocalList of _Locals.
  /// </summary>
  public class Instruction : Node
  {
    public OpCode OpCode;
    public int Offset;
    public object Value;

    public Instruction(OpCode opCode, int offset, object value) : base(NodeType.Instruction)
    {
      OpCode = opCode;
      Offset = offset;
      Value = value;
    }
  }

  public abstract class Member : Node
  {
    public Identifier Name;
    public TypeNode DeclaringType;
    internal Reader reader;
    internal EntityHandle handle;
    private AttributeList attributes;

    protected Member(NodeType nodeType) : base(nodeType) { }

    public abstract string FullName { get; }

    public virtual bool IsStatic
    {
      get { return false; }
    }

    public AttributeList Attributes
    {
      get
      {
        if (attributes == null)
          attributes = reader == null || handle.IsNil ? new AttributeList() : reader.GetAttributes(handle);
        return attributes;
      }
    }

    public override string ToString()
    {
      return FullName;
    }
  }

  public class TypeNode : Member
  {
    public TypeFlags Flags;
    public Module DeclaringModule;
    public string Namespace;
    internal string[] genericParameterNames;
    private TypeNode baseType;
    private InterfaceList interfaces;
    private MemberList members;
    private bool loaded;
    private TypeNode arrayType, pointerType, referenceType;

    internal TypeNode(NodeType nodeType, string ns, string name, TypeNode declaringType) : base(nodeType)
    {
      Namespace = ns;
      Name = new Identifier(name);
      DeclaringType = declaringType;
      if (declaringType != null) DeclaringModule = declaringType.DeclaringModule;
    }

    public override string FullName
    {
      get
      {
        if (DeclaringType != null) return DeclaringType.FullName + "+" + Name.Name;
        return String.IsNullOrEmpty(Namespace) ? Name.Name : Namespace + "." + Name.Name;
      }
    }

    public TypeNode BaseType
    {
      get { Load(); return baseType; }
      set { baseType = value; }
    }

    public InterfaceList Interfaces
    {
      get { Load(); return interfaces; }
    }

    public MemberList Members
    {
      get { Load(); return members; }
    }

    private void Load()
    {
      if (loaded) return;
      loaded = true;
      interfaces = new InterfaceList();
      members = new MemberList();
      if (reader != null) reader.LoadType(this, ref baseType, interfaces, members);
    }

    public static TypeNode StripModifiers(TypeNode type)
    {
      // Custom modifiers are dropped when signatures are read, so every type is already stripped.
      return type;
    }

    public override string ToString()
    {
      return FullName;
    }

    internal TypeNode GetArrayType()
    {
      if (arrayType == null) arrayType = new ArrayType(this);
      return arrayType;
    }

    internal TypeNode GetPointerType()
    {
      if (pointerType == null) pointerType = new Pointer(this);
      return pointerType;
    }

    internal TypeNode GetReferenceType()
    {
      if (referenceType == null) referenceType = new Reference(this);
      return referenceType;
    }

    /// <summary>
    /// The property of that name; a type that was not read (its assembly is missing) gets one made
    /// for it, once.
    /// </summary>
    internal Property GetProperty(string name, TypeNode type, bool isStatic)
    {
      foreach (Member m in Members)
        if (m.NodeType == NodeType.Property && m.Name.Name == name) return (Property)m;
      Property property = new Property(this, name, isStatic);
      property.Type = type;
      members.Add(property);
      return property;
    }
  }

  public class Class : TypeNode
  {
    internal Class(string ns, string name, TypeNode declaringType) : base(NodeType.Class, ns, name, declaringType) { }

    public Class BaseClass
    {
      get { return BaseType as Class; }
    }

    public bool IsAbstract
    {
      get { return (Flags & TypeFlags.Abstract) != 0; }
    }
  }

  public class Struct : TypeNode
  {
    internal Struct(string ns, string name, TypeNode declaringType) : base(NodeType.Struct, ns, name, declaringType) { }
  }

  public class EnumNode : TypeNode
  {
    internal EnumNode(string ns, string name, TypeNode declaringType) : base(NodeType.EnumNode, ns, name, declaringType) { }
  }

  public class Interface : TypeNode
  {
    internal Interface(string ns, string name, TypeNode declaringType) : base(NodeType.Interface, ns, name, declaringType) { }
  }

  public class TypeParameter : TypeNode
  {
    internal TypeParameter(string name) : base(NodeType.TypeParameter, null, name, null) { }
  }

  public class ArrayType : TypeNode
  {
    public TypeNode ElementType;

    internal ArrayType(TypeNode elementType) : base(NodeType.ArrayType, null, elementType.Name.Name + "[]", null)
    {
      ElementType = elementType;
      DeclaringModule = elementType.DeclaringModule;
    }

    public override string FullName
    {
      get { return ElementType.FullName + "[]"; }
    }
  }

  public class Pointer : TypeNode
  {
    public TypeNode ElementType;

    internal Pointer(TypeNode elementType) : base(NodeType.Pointer, null, elementType.Name.Name + "*", null)
    {
      ElementType = elementType;
      DeclaringModule = elementType.DeclaringModule;
    }

    public override string FullName
    {
      get { return ElementType.FullName + "*"; }
    }
  }

  public class Reference : TypeNode
  {
    public TypeNode ElementType;

    internal Reference(TypeNode elementType) : base(NodeType.Reference, null, elementType.Name.Name + "&", null)
    {
      ElementType = elementType;
      DeclaringModule = elementType.DeclaringModule;
    }

    public override string FullName
    {
      get { return ElementType.FullName + "&"; }
    }
  }

  public class FunctionPointer : TypeNode
  {
    public TypeNodeList ParameterTypes = new TypeNodeList();
    public TypeNode ReturnType;
    internal bool HasThis;

    internal FunctionPointer() : base(NodeType.FunctionPointer, null, "FunctionPointer", null) { }

    public override string FullName
    {
      get { return ReturnType.FullName + "*"; }
    }
  }

  public class Method : Member
  {
    public bool IsUnsafe;
    public Block Body;
    internal System.Reflection.MethodAttributes Flags;
    internal bool HasThis;
    internal string[] genericParameterNames;
    private ParameterList parameters;
    private TypeNode returnType;
    private InstructionList instructions;
    internal List<ExceptionRegion> exceptionRegions = new List<ExceptionRegion>();
    internal BlobHandle signature;

    internal Method(TypeNode declaringType, string name) : base(NodeType.Method)
    {
      DeclaringType = declaringType;
      Name = new Identifier(name);
    }

    public override bool IsStatic
    {
      get { LoadSignature(); return !HasThis; }
    }

    public ParameterList Parameters
    {
      get { LoadSignature(); return parameters; }
    }

    public TypeNode ReturnType
    {
      get { LoadSignature(); return returnType; }
    }

    public bool IsAbstract
    {
      get { return (Flags & System.Reflection.MethodAttributes.Abstract) != 0; }
    }

    /// <summary>
    /// The method's IL: a _Locals pseudo instruction, then the decoded instructions, with a _Try
    /// before the first instruction of each protected region. Empty for a method without IL.
    /// </summary>
    public InstructionList Instructions
    {
      get
      {
        if (instructions == null)
          instructions = reader == null ? new InstructionList() : reader.ReadInstructions(this);
        return instructions;
      }
    }

    public override string FullName
    {
      get
      {
        StringBuilder sb = new StringBuilder(DeclaringType.FullName).Append('.').Append(Name.Name);
        if (Parameters.Count > 0) AppendParameters(sb);
        return sb.ToString();
      }
    }

    /// <summary>
    /// Like FullName, but with the parentheses also for a method without parameters.
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(DeclaringType.FullName).Append('.').Append(Name.Name);
      AppendParameters(sb);
      return sb.ToString();
    }

    private void AppendParameters(StringBuilder sb)
    {
      sb.Append('(');
      for (int i = 0; i < Parameters.Count; i++)
      {
        if (i > 0) sb.Append(',');
        sb.Append(Parameters[i].Type.FullName);
      }
      sb.Append(')');
    }

    private void LoadSignature()
    {
      if (parameters != null) return;
      parameters = new ParameterList();
      returnType = reader.ReadSignature(this, parameters, out HasThis);
    }
  }

  public class Field : Member
  {
    public FieldFlags Flags;
    private TypeNode type;
    private bool typeLoaded;
    public object constantValue;

    internal Field(TypeNode declaringType, string name) : base(NodeType.Field)
    {
      DeclaringType = declaringType;
      Name = new Identifier(name);
    }

    public TypeNode Type
    {
      get
      {
        if (!typeLoaded) { typeLoaded = true; type = reader.ReadFieldType(this); }
        return type;
      }
    }

    public override bool IsStatic
    {
      get { return (Flags & FieldFlags.Static) != 0; }
    }

    public override string FullName
    {
      get { return DeclaringType.FullName + "." + Name.Name; }
    }

    /// <summary>
    /// A field prints as its name, as an enum value is written.
    /// </summary>
    public override string ToString()
    {
      return Name.Name;
    }
  }

  public class Property : Member
  {
    public TypeNode Type;
    private bool isStatic;

    internal Property(TypeNode declaringType, string name, bool isStatic) : base(NodeType.Property)
    {
      DeclaringType = declaringType;
      Name = new Identifier(name);
      this.isStatic = isStatic;
    }

    public override bool IsStatic
    {
      get { return isStatic; }
    }

    public override string FullName
    {
      get { return DeclaringType.FullName + "." + Name.Name; }
    }
  }
}
