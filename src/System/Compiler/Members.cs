/*
 * The code model that metadata is read into: flag enums whose bits match the metadata attributes,
 * an OpCode enum that follows the IL encoding, typed lists, and the Member classes for types,
 * methods, fields and properties. A member read from an assembly keeps its Reader and its metadata
 * handle, and fills its costly parts on first use. A TypeNode gets its base type, interfaces and
 * members all at once through Reader.LoadType. A Method decodes its signature and its IL
 * separately, a Field decodes its type, and any member reads its attributes. FullName is built
 * along the chain of declaring types, and array, pointer and reference forms are cached on their
 * element type, so each is made once.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Text;

namespace System.Compiler
{
  /// <summary>
  /// Bits as in System.Reflection.TypeAttributes: GetTypeDef casts a definition's attributes
  /// straight to this enum, so bits without a name here are kept as well.
  /// </summary>
  [Flags]
  public enum TypeFlags
  {
    Abstract = 0x80,
    Serializable = 0x2000
  }

  /// <summary>
  /// Bits as in System.Reflection.FieldAttributes: Reader.GetMember casts a field definition's
  /// attributes straight to this enum.
  /// </summary>
  [Flags]
  public enum FieldFlags
  {
    Static = 0x10,
    NotSerialized = 0x80
  }

  /// <summary>
  /// IL opcodes by their IL names, with the values of the IL encoding, and the reader's pseudo
  /// instructions: _Locals heads every method, _Try starts each protected region.
  /// </summary>
  public enum OpCode
  {
    /// <summary>
    /// Each value is the ILOpCode value, so the reader can cast a decoded one- or two-byte code
    /// straight to this enum; two-byte codes sit at 0xFE00 and above.
    /// </summary>
    Nop = ILOpCode.Nop, Break = ILOpCode.Break, Ldarg_0 = ILOpCode.Ldarg_0, Ldarg_1 = ILOpCode.Ldarg_1,
    Ldarg_2 = ILOpCode.Ldarg_2, Ldarg_3 = ILOpCode.Ldarg_3, Ldloc_0 = ILOpCode.Ldloc_0, Ldloc_1 = ILOpCode.Ldloc_1,
    Ldloc_2 = ILOpCode.Ldloc_2, Ldloc_3 = ILOpCode.Ldloc_3, Stloc_0 = ILOpCode.Stloc_0, Stloc_1 = ILOpCode.Stloc_1,
    Stloc_2 = ILOpCode.Stloc_2, Stloc_3 = ILOpCode.Stloc_3, Ldarg_s = ILOpCode.Ldarg_s, Ldarga_s = ILOpCode.Ldarga_s,
    Starg_s = ILOpCode.Starg_s, Ldloc_s = ILOpCode.Ldloc_s, Ldloca_s = ILOpCode.Ldloca_s, Stloc_s = ILOpCode.Stloc_s,
    Ldnull = ILOpCode.Ldnull, Ldc_i4_m1 = ILOpCode.Ldc_i4_m1, Ldc_i4_0 = ILOpCode.Ldc_i4_0, Ldc_i4_1 = ILOpCode.Ldc_i4_1,
    Ldc_i4_2 = ILOpCode.Ldc_i4_2, Ldc_i4_3 = ILOpCode.Ldc_i4_3, Ldc_i4_4 = ILOpCode.Ldc_i4_4, Ldc_i4_5 = ILOpCode.Ldc_i4_5,
    Ldc_i4_6 = ILOpCode.Ldc_i4_6, Ldc_i4_7 = ILOpCode.Ldc_i4_7, Ldc_i4_8 = ILOpCode.Ldc_i4_8, Ldc_i4_s = ILOpCode.Ldc_i4_s,
    Ldc_i4 = ILOpCode.Ldc_i4, Ldc_i8 = ILOpCode.Ldc_i8, Ldc_r4 = ILOpCode.Ldc_r4, Ldc_r8 = ILOpCode.Ldc_r8,
    Dup = ILOpCode.Dup, Pop = ILOpCode.Pop, Jmp = ILOpCode.Jmp, Call = ILOpCode.Call,
    Calli = ILOpCode.Calli, Ret = ILOpCode.Ret, Br_s = ILOpCode.Br_s, Brfalse_s = ILOpCode.Brfalse_s,
    Brtrue_s = ILOpCode.Brtrue_s, Beq_s = ILOpCode.Beq_s, Bge_s = ILOpCode.Bge_s, Bgt_s = ILOpCode.Bgt_s,
    Ble_s = ILOpCode.Ble_s, Blt_s = ILOpCode.Blt_s, Bne_un_s = ILOpCode.Bne_un_s, Bge_un_s = ILOpCode.Bge_un_s,
    Bgt_un_s = ILOpCode.Bgt_un_s, Ble_un_s = ILOpCode.Ble_un_s, Blt_un_s = ILOpCode.Blt_un_s, Br = ILOpCode.Br,
    Brfalse = ILOpCode.Brfalse, Brtrue = ILOpCode.Brtrue, Beq = ILOpCode.Beq, Bge = ILOpCode.Bge,
    Bgt = ILOpCode.Bgt, Ble = ILOpCode.Ble, Blt = ILOpCode.Blt, Bne_un = ILOpCode.Bne_un,
    Bge_un = ILOpCode.Bge_un, Bgt_un = ILOpCode.Bgt_un, Ble_un = ILOpCode.Ble_un, Blt_un = ILOpCode.Blt_un,
    Switch = ILOpCode.Switch, Ldind_i1 = ILOpCode.Ldind_i1, Ldind_u1 = ILOpCode.Ldind_u1, Ldind_i2 = ILOpCode.Ldind_i2,
    Ldind_u2 = ILOpCode.Ldind_u2, Ldind_i4 = ILOpCode.Ldind_i4, Ldind_u4 = ILOpCode.Ldind_u4, Ldind_i8 = ILOpCode.Ldind_i8,
    Ldind_i = ILOpCode.Ldind_i, Ldind_r4 = ILOpCode.Ldind_r4, Ldind_r8 = ILOpCode.Ldind_r8, Ldind_ref = ILOpCode.Ldind_ref,
    Stind_ref = ILOpCode.Stind_ref, Stind_i1 = ILOpCode.Stind_i1, Stind_i2 = ILOpCode.Stind_i2, Stind_i4 = ILOpCode.Stind_i4,
    Stind_i8 = ILOpCode.Stind_i8, Stind_r4 = ILOpCode.Stind_r4, Stind_r8 = ILOpCode.Stind_r8, Add = ILOpCode.Add,
    Sub = ILOpCode.Sub, Mul = ILOpCode.Mul, Div = ILOpCode.Div, Div_un = ILOpCode.Div_un,
    Rem = ILOpCode.Rem, Rem_un = ILOpCode.Rem_un, And = ILOpCode.And, Or = ILOpCode.Or,
    Xor = ILOpCode.Xor, Shl = ILOpCode.Shl, Shr = ILOpCode.Shr, Shr_un = ILOpCode.Shr_un,
    Neg = ILOpCode.Neg, Not = ILOpCode.Not, Conv_i1 = ILOpCode.Conv_i1, Conv_i2 = ILOpCode.Conv_i2,
    Conv_i4 = ILOpCode.Conv_i4, Conv_i8 = ILOpCode.Conv_i8, Conv_r4 = ILOpCode.Conv_r4, Conv_r8 = ILOpCode.Conv_r8,
    Conv_u4 = ILOpCode.Conv_u4, Conv_u8 = ILOpCode.Conv_u8, Callvirt = ILOpCode.Callvirt, Cpobj = ILOpCode.Cpobj,
    Ldobj = ILOpCode.Ldobj, Ldstr = ILOpCode.Ldstr, Newobj = ILOpCode.Newobj, Castclass = ILOpCode.Castclass,
    Isinst = ILOpCode.Isinst, Conv_r_un = ILOpCode.Conv_r_un, Unbox = ILOpCode.Unbox, Throw = ILOpCode.Throw,
    Ldfld = ILOpCode.Ldfld, Ldflda = ILOpCode.Ldflda, Stfld = ILOpCode.Stfld, Ldsfld = ILOpCode.Ldsfld,
    Ldsflda = ILOpCode.Ldsflda, Stsfld = ILOpCode.Stsfld, Stobj = ILOpCode.Stobj, Conv_ovf_i1_un = ILOpCode.Conv_ovf_i1_un,
    Conv_ovf_i2_un = ILOpCode.Conv_ovf_i2_un, Conv_ovf_i4_un = ILOpCode.Conv_ovf_i4_un, Conv_ovf_i8_un = ILOpCode.Conv_ovf_i8_un, Conv_ovf_u1_un = ILOpCode.Conv_ovf_u1_un,
    Conv_ovf_u2_un = ILOpCode.Conv_ovf_u2_un, Conv_ovf_u4_un = ILOpCode.Conv_ovf_u4_un, Conv_ovf_u8_un = ILOpCode.Conv_ovf_u8_un, Conv_ovf_i_un = ILOpCode.Conv_ovf_i_un,
    Conv_ovf_u_un = ILOpCode.Conv_ovf_u_un, Box = ILOpCode.Box, Newarr = ILOpCode.Newarr, Ldlen = ILOpCode.Ldlen,
    Ldelema = ILOpCode.Ldelema, Ldelem_i1 = ILOpCode.Ldelem_i1, Ldelem_u1 = ILOpCode.Ldelem_u1, Ldelem_i2 = ILOpCode.Ldelem_i2,
    Ldelem_u2 = ILOpCode.Ldelem_u2, Ldelem_i4 = ILOpCode.Ldelem_i4, Ldelem_u4 = ILOpCode.Ldelem_u4, Ldelem_i8 = ILOpCode.Ldelem_i8,
    Ldelem_i = ILOpCode.Ldelem_i, Ldelem_r4 = ILOpCode.Ldelem_r4, Ldelem_r8 = ILOpCode.Ldelem_r8, Ldelem_ref = ILOpCode.Ldelem_ref,
    Stelem_i = ILOpCode.Stelem_i, Stelem_i1 = ILOpCode.Stelem_i1, Stelem_i2 = ILOpCode.Stelem_i2, Stelem_i4 = ILOpCode.Stelem_i4,
    Stelem_i8 = ILOpCode.Stelem_i8, Stelem_r4 = ILOpCode.Stelem_r4, Stelem_r8 = ILOpCode.Stelem_r8, Stelem_ref = ILOpCode.Stelem_ref,
    Ldelem = ILOpCode.Ldelem, Stelem = ILOpCode.Stelem, Unbox_any = ILOpCode.Unbox_any, Conv_ovf_i1 = ILOpCode.Conv_ovf_i1,
    Conv_ovf_u1 = ILOpCode.Conv_ovf_u1, Conv_ovf_i2 = ILOpCode.Conv_ovf_i2, Conv_ovf_u2 = ILOpCode.Conv_ovf_u2, Conv_ovf_i4 = ILOpCode.Conv_ovf_i4,
    Conv_ovf_u4 = ILOpCode.Conv_ovf_u4, Conv_ovf_i8 = ILOpCode.Conv_ovf_i8, Conv_ovf_u8 = ILOpCode.Conv_ovf_u8, Refanyval = ILOpCode.Refanyval,
    Ckfinite = ILOpCode.Ckfinite, Mkrefany = ILOpCode.Mkrefany, Ldtoken = ILOpCode.Ldtoken, Conv_u2 = ILOpCode.Conv_u2,
    Conv_u1 = ILOpCode.Conv_u1, Conv_i = ILOpCode.Conv_i, Conv_ovf_i = ILOpCode.Conv_ovf_i, Conv_ovf_u = ILOpCode.Conv_ovf_u,
    Add_ovf = ILOpCode.Add_ovf, Add_ovf_un = ILOpCode.Add_ovf_un, Mul_ovf = ILOpCode.Mul_ovf, Mul_ovf_un = ILOpCode.Mul_ovf_un,
    Sub_ovf = ILOpCode.Sub_ovf, Sub_ovf_un = ILOpCode.Sub_ovf_un, Endfinally = ILOpCode.Endfinally, Leave = ILOpCode.Leave,
    Leave_s = ILOpCode.Leave_s, Stind_i = ILOpCode.Stind_i, Conv_u = ILOpCode.Conv_u, Arglist = ILOpCode.Arglist,
    Ceq = ILOpCode.Ceq, Cgt = ILOpCode.Cgt, Cgt_un = ILOpCode.Cgt_un, Clt = ILOpCode.Clt,
    Clt_un = ILOpCode.Clt_un, Ldftn = ILOpCode.Ldftn, Ldvirtftn = ILOpCode.Ldvirtftn, Ldarg = ILOpCode.Ldarg,
    Ldarga = ILOpCode.Ldarga, Starg = ILOpCode.Starg, Ldloc = ILOpCode.Ldloc, Ldloca = ILOpCode.Ldloca,
    Stloc = ILOpCode.Stloc, Localloc = ILOpCode.Localloc, Endfilter = ILOpCode.Endfilter, Unaligned = ILOpCode.Unaligned,
    Volatile = ILOpCode.Volatile, Tail = ILOpCode.Tail, Initobj = ILOpCode.Initobj, Constrained = ILOpCode.Constrained,
    Cpblk = ILOpCode.Cpblk, Initblk = ILOpCode.Initblk, Rethrow = ILOpCode.Rethrow, Sizeof = ILOpCode.Sizeof,
    Refanytype = ILOpCode.Refanytype, Readonly = ILOpCode.Readonly,
    /// <summary>
    /// Both pseudo values lie above 0xFFFF, so they can never equal a real one- or two-byte IL
    /// code.
    /// </summary>
    _Locals = 0x10000,
    _Try = 0x10001
  }

  /// <summary>
  /// Named List&lt;T&gt; types that the rest of the model uses as field and parameter types.
  /// </summary>
  public class MemberList : List<Member> { }
  public class FieldList : List<Field> { }
  public class MethodList : List<Method> { }
  public class TypeNodeList : List<TypeNode> { }
  public class InterfaceList : List<Interface> { }
  public class NamespaceList : List<Namespace> { }
  public class InstructionList : List<Instruction> { }

  /// <summary>
  /// Module.GetNamespaceList makes one of these for each distinct namespace of a module's top-level
  /// types.
  /// </summary>
  public class Namespace : Node
  {
    public string FullName;

    public Namespace(string fullName) : base(NodeType.Namespace)
    {
      FullName = fullName;
    }
  }

  /// <summary>
  /// Type is the declaring type of the attribute's constructor; Reader.GetAttributes fills
  /// Expressions with the fixed arguments as Literals first, then the named ones as NamedArguments.
  /// </summary>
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
    /// <summary>
    /// Byte offset in the method's IL; a _Try takes the offset of the instruction it precedes, and
    /// _Locals takes 0.
    /// </summary>
    public int Offset;
    public object Value;

    public Instruction(OpCode opCode, int offset, object value) : base(NodeType.Instruction)
    {
      OpCode = opCode;
      Offset = offset;
      Value = value;
    }
  }

  /// <summary>
  /// reader and handle tie a member to its metadata row. Both stay unset for members made by hand,
  /// such as placeholder types and properties made by GetProperty.
  /// </summary>
  public abstract class Member : Node
  {
    public Identifier Name;
    public TypeNode DeclaringType;
    internal Reader reader;
    internal EntityHandle handle;
    private AttributeList attributes;

    protected Member(NodeType nodeType) : base(nodeType) { }

    public abstract string FullName { get; }

    /// <summary>
    /// Types are never static here; Method, Field and Property override this.
    /// </summary>
    public virtual bool IsStatic
    {
      get { return false; }
    }

    public AttributeList Attributes
    {
      get
      {
        // Read once and then cached; with no reader or a nil handle the list is empty, as for
        // placeholder types and hand-made properties.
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

  /// <summary>
  /// For a type read from metadata, BaseType, Interfaces and Members are filled together on the
  /// first use of any of them. arrayType, pointerType and referenceType cache the constructed
  /// forms, so one element type always gives the same constructed object.
  /// </summary>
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
      // A nested type gets its outer type's module; the reader overwrites this for the types it
      // reads and for placeholders.
      if (declaringType != null) DeclaringModule = declaringType.DeclaringModule;
    }

    public override string FullName
    {
      get
      {
        // Nested names join with '+': Inner inside Outer in namespace A.B gives A.B.Outer+Inner. A
        // type without a namespace is just its name.
        if (DeclaringType != null) return DeclaringType.FullName + "+" + Name.Name;
        return String.IsNullOrEmpty(Namespace) ? Name.Name : Namespace + "." + Name.Name;
      }
    }

    public TypeNode BaseType
    {
      // A value set before the first read can be replaced when Load runs and the metadata names a
      // base type.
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

    /// <summary>
    /// loaded is set before the reader is called. A re-entrant call made while the reader is still
    /// filling this type therefore returns at once and sees the lists as filled so far.
    /// </summary>
    private void Load()
    {
      if (loaded) return;
      loaded = true;
      interfaces = new InterfaceList();
      members = new MemberList();
      // Types without a reader (placeholders, type parameters, constructed and function-pointer
      // types) keep empty lists, and BaseType stays null unless it was set.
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

    /// <summary>
    /// Cached, so int[] decoded twice is the same ArrayType object and types can be compared by
    /// reference.
    /// </summary>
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
      // Members forces Load, so a type read from metadata answers with its real property of that
      // name. The search compares only the name, not type or isStatic.
      foreach (Member m in Members)
        if (m.NodeType == NodeType.Property && m.Name.Name == name) return (Property)m;
      // Otherwise a new property goes into members, which Load has already created, so a second
      // call with the same name finds it.
      Property property = new Property(this, name, isStatic);
      property.Type = type;
      members.Add(property);
      return property;
    }
  }

  public class Class : TypeNode
  {
    internal Class(string ns, string name, TypeNode declaringType) : base(NodeType.Class, ns, name, declaringType) { }

    /// <summary>
    /// Null when there is no base type or the base was read as a kind other than Class.
    /// </summary>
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

  /// <summary>
  /// The reader hands out one TypeParameter per name across all assemblies, so the T of two generic
  /// types is the same object.
  /// </summary>
  public class TypeParameter : TypeNode
  {
    internal TypeParameter(string name) : base(NodeType.TypeParameter, null, name, null) { }
  }

  /// <summary>
  /// A type made from an element type: an array, a pointer or a reference to it.
  /// </summary>
  public abstract class ConstructedType : TypeNode
  {
    public TypeNode ElementType;
    private string suffix;

    /// <summary>
    /// The short name is the element's short name plus the suffix, and FullName does the same with
    /// the element's full name. A reference to an int array is System.Int32[]&amp;. These types
    /// have no namespace and no declaring type, and take the element's module.
    /// </summary>
    internal ConstructedType(NodeType nodeType, TypeNode elementType, string suffix) : base(nodeType, null, elementType.Name.Name + suffix, null)
    {
      ElementType = elementType;
      DeclaringModule = elementType.DeclaringModule;
      this.suffix = suffix;
    }

    public override string FullName
    {
      get { return ElementType.FullName + suffix; }
    }
  }

  public class ArrayType : ConstructedType
  {
    internal ArrayType(TypeNode elementType) : base(NodeType.ArrayType, elementType, "[]") { }
  }

  public class Pointer : ConstructedType
  {
    internal Pointer(TypeNode elementType) : base(NodeType.Pointer, elementType, "*") { }
  }

  public class Reference : ConstructedType
  {
    internal Reference(TypeNode elementType) : base(NodeType.Reference, elementType, "&") { }
  }

  /// <summary>
  /// The reader makes a new object for each function-pointer signature it decodes. FullName shows
  /// only the return type plus '*', so two pointers with the same return type print alike.
  /// </summary>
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

  /// <summary>
  /// The signature (parameters, return type, HasThis) and the IL are read separately on first use.
  /// exceptionRegions is filled only when Instructions is read.
  /// </summary>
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

    internal Method(TypeNode declaringType, string name) : base(NodeType.Method)
    {
      DeclaringType = declaringType;
      Name = new Identifier(name);
    }

    /// <summary>
    /// Taken from the signature's instance bit, not from Flags, so reading it decodes the
    /// signature.
    /// </summary>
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
        // Without a reader the list is empty. The reader also gives an empty list, with no _Locals
        // entry, for member references and for methods that have no RVA, such as abstract or
        // extern ones.
        if (instructions == null)
          instructions = reader == null ? new InstructionList() : reader.ReadInstructions(this);
        return instructions;
      }
    }

    public override string FullName
    {
      get
      {
        // Parameter types appear by full name, e.g. N.C.M(System.Int32,System.String). A method
        // without parameters is just N.C.M, without parentheses.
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

    /// <summary>
    /// parameters also serves as the loaded flag and is set before the reader runs; HasThis is
    /// written through the out parameter.
    /// </summary>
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
    /// <summary>
    /// The default value from metadata, boxed as ReadConstant returns it (integers as long); null
    /// when the field has none.
    /// </summary>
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
        // typeLoaded guards the read, so a null type is not decoded again on the next call.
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

  /// <summary>
  /// Type is set by whoever creates the property: the reader from the property signature,
  /// GetProperty from its caller.
  /// </summary>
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
