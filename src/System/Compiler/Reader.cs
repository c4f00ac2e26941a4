/*
 * Turns assemblies into the code model using System.Reflection.Metadata. Open reads a file into
 * memory, wraps it in a Reader and a Module, and lists its top-level types. Everything else is
 * read when model objects ask their Reader, through LoadType, ReadSignature, ReadFieldType,
 * ReadInstructions and GetAttributes. Each Reader caches one model object per handle. Static
 * tables, each used under a lock, share referenced assemblies, placeholder types and type
 * parameters among all readers. SystemTypes maps primitive type codes to types of the running core
 * library, and Reader implements the decoder interfaces of System.Reflection.Metadata so that
 * signatures decode to TypeNodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace System.Compiler
{
  /// <summary>
  /// Types holds only top-level types, filled by Reader.Open; nested types are found among their
  /// outer type's Members.
  /// </summary>
  public class Module : Node
  {
    public string Name;
    public string Location;
    public TypeNodeList Types = new TypeNodeList();
    public AssemblyNode ContainingAssembly;
    internal Reader reader;
    private NamespaceList namespaces;

    internal Module(NodeType nodeType) : base(nodeType) { }

    /// <summary>
    /// One Namespace per distinct namespace of the top-level types, in first-seen order, with a
    /// null namespace counted as the empty one. The list is built once and cached, so later changes
    /// to Types do not show.
    /// </summary>
    public NamespaceList GetNamespaceList()
    {
      if (namespaces == null)
      {
        namespaces = new NamespaceList();
        HashSet<string> seen = new HashSet<string>();
        foreach (TypeNode t in Types)
          if (seen.Add(t.Namespace ?? "")) namespaces.Add(new Namespace(t.Namespace ?? ""));
      }
      return namespaces;
    }

    public void Dispose()
    {
      if (reader != null) reader.Dispose();
    }

    /// <summary>
    /// Reads the module at location; null when the file is missing or holds no .NET metadata. The
    /// file is read into memory, so it is never locked.
    /// </summary>
    public static Module GetModule(string location, IDictionary cache, bool doNotLockFile, bool getDebugInfo, bool useGlobalCache, bool preserveShortBranches)
    {
      return Reader.Open(location, getDebugInfo);
    }
  }

  public class AssemblyNode : Module
  {
    internal AssemblyNode() : base(NodeType.Assembly) { }

    public static AssemblyNode GetAssembly(string location, IDictionary cache, bool doNotLockFile, bool getDebugInfo, bool useGlobalCache)
    {
      // Also null for a module without an assembly manifest, because Open makes a plain Module for
      // it.
      return Reader.Open(location, getDebugInfo) as AssemblyNode;
    }
  }

  /// <summary>
  /// The types that signatures name by code (int, string...), read from the running framework's
  /// core library.
  /// </summary>
  public static class SystemTypes
  {
    private static Reader coreLibrary;
    private static Dictionary<PrimitiveTypeCode, TypeNode> primitives = new Dictionary<PrimitiveTypeCode, TypeNode>();

    /// <summary>
    /// Loads the core library once, inside the lock on primitives. It then maps every
    /// PrimitiveTypeCode to the System type of that name, e.g. Int32 to System.Int32. FindType
    /// follows type forwarders, so a core library that only forwards still resolves.
    /// </summary>
    public static void Initialize(bool doNotLockFile, bool getDebugInfo)
    {
      lock (primitives)
      {
        if (coreLibrary != null) return;
        coreLibrary = Reader.OpenReference(typeof(object).Assembly.Location);
        foreach (PrimitiveTypeCode code in Enum.GetValues(typeof(PrimitiveTypeCode)))
          primitives[code] = coreLibrary.FindType("System", code == PrimitiveTypeCode.IntPtr ? "IntPtr" : code == PrimitiveTypeCode.UIntPtr ? "UIntPtr" : code.ToString());
      }
    }

    /// <summary>
    /// Any lookup initializes first, so callers need no setup; a code whose type the core library
    /// lacks gives null.
    /// </summary>
    internal static TypeNode Get(PrimitiveTypeCode code)
    {
      Initialize(true, false);
      return primitives[code];
    }

    internal static TypeNode GetType(string name)
    {
      Initialize(true, false);
      return coreLibrary.FindType("System", name);
    }

    /// <summary>
    /// Matches by full name, not by reference, so a primitive type read from another assembly's
    /// copy still maps; a field typed System.Byte gives Byte. Anything unmatched, null included,
    /// gives Int32.
    /// </summary>
    internal static PrimitiveTypeCode GetCode(TypeNode type)
    {
      Initialize(true, false);
      foreach (KeyValuePair<PrimitiveTypeCode, TypeNode> kv in primitives)
        if (type != null && kv.Value.FullName == type.FullName) return kv.Key;
      return PrimitiveTypeCode.Int32;
    }
  }

  /// <summary>
  /// Names of the generic parameters of the type and of the method being decoded; signatures refer
  /// to them by index.
  /// </summary>
  internal struct GenericContext
  {
    internal string[] TypeParameters;
    internal string[] MethodParameters;
  }

  /// <summary>
  /// Fills the code model from an assembly's metadata, IL and portable PDB. One metadata row gives
  /// one model object; references to other assemblies are resolved from the module's folder, then
  /// from the running framework's folder, following type forwarders.
  /// </summary>
  internal sealed class Reader : ISignatureTypeProvider<TypeNode, GenericContext>, ICustomAttributeTypeProvider<TypeNode>
  {
    /// <summary>
    /// Readers of referenced files, keyed by path and ignoring case; a file that could not be read
    /// is stored as null, so it is not opened again.
    /// </summary>
    private static readonly Dictionary<string, Reader> references = new Dictionary<string, Reader>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by assembly, full name and kind, so each unresolved name gives one object per kind.
    /// </summary>
    private static readonly Dictionary<string, TypeNode> placeholders = new Dictionary<string, TypeNode>();
    /// <summary>
    /// One Module per missing assembly name, shared by all placeholders of that assembly.
    /// </summary>
    private static readonly Dictionary<string, Module> missingModules = new Dictionary<string, Module>();
    private static readonly Dictionary<string, TypeParameter> typeParameters = new Dictionary<string, TypeParameter>();
    /// <summary>
    /// Built on first use from the fields of System.Reflection.Emit.OpCodes.
    /// </summary>
    private static Dictionary<short, System.Reflection.Emit.OpCode> opCodes;

    private PEReader pe;
    private MetadataReader md;
    private MetadataReader pdb;
    internal Module Module;
    private string directory;
    /// <summary>
    /// Per-reader caches: one model object for each handle, so types and members from this module
    /// can be compared by reference.
    /// </summary>
    private Dictionary<TypeDefinitionHandle, TypeNode> typeDefs = new Dictionary<TypeDefinitionHandle, TypeNode>();
    private Dictionary<EntityHandle, TypeNode> typeRefs = new Dictionary<EntityHandle, TypeNode>();
    private Dictionary<EntityHandle, Member> members = new Dictionary<EntityHandle, Member>();
    /// <summary>
    /// Built by the first FindType: "namespace.name" to handle, for top-level types only.
    /// </summary>
    private Dictionary<string, TypeDefinitionHandle> topLevelTypes;
    /// <summary>
    /// Assembly simple name to reader, with null kept for names that were not found.
    /// </summary>
    private Dictionary<string, Reader> resolved = new Dictionary<string, Reader>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<DocumentHandle, Document> documents = new Dictionary<DocumentHandle, Document>();

    internal static Module Open(string location, bool getDebugInfo)
    {
      if (!File.Exists(location)) return null;
      Reader reader = new Reader();
      location = Path.GetFullPath(location);
      // The whole file is copied into memory, so the PE reader does not keep it open.
      reader.pe = new PEReader(ImmutableArray.Create(File.ReadAllBytes(location)));
      try
      {
        // An image without CLI metadata, or one whose metadata fails to parse with
        // BadImageFormatException, gives null.
        if (!reader.pe.HasMetadata) return null;
        reader.md = reader.pe.GetMetadataReader();
      }
      catch (BadImageFormatException)
      {
        return null;
      }
      reader.directory = Path.GetDirectoryName(location);
      // A module whose metadata has an assembly row becomes an AssemblyNode, and
      // ContainingAssembly points at itself; a plain module gets null.
      Module module = reader.md.IsAssembly ? new AssemblyNode() : new Module(NodeType.Module);
      module.Name = Path.GetFileNameWithoutExtension(location);
      module.Location = location;
      module.ContainingAssembly = module as AssemblyNode;
      module.reader = reader;
      reader.Module = module;
      if (getDebugInfo)
      {
        MetadataReaderProvider provider;
        string pdbPath;
        // TryOpenAssociatedPortablePdb finds the portable PDB through the image's debug directory.
        // The callback reads any file it names into memory, and when no PDB is found pdb stays
        // null and no debug info is read.
        if (reader.pe.TryOpenAssociatedPortablePdb(location, p => File.Exists(p) ? new MemoryStream(File.ReadAllBytes(p)) : null, out provider, out pdbPath) && provider != null)
          reader.pdb = provider.GetMetadataReader();
      }
      foreach (TypeDefinitionHandle h in reader.md.TypeDefinitions)
      {
        TypeDefinition td = reader.md.GetTypeDefinition(h);
        // Top-level types only, leaving out the <Module> type that holds global members.
        if (td.GetDeclaringType().IsNil && reader.md.GetString(td.Name) != "<Module>")
          module.Types.Add(reader.GetTypeDef(h));
      }
      return module;
    }

    /// <summary>
    /// The lock covers the whole open, so two threads asking for one path read it only once; a
    /// failed open is cached as null.
    /// </summary>
    internal static Reader OpenReference(string location)
    {
      lock (references)
      {
        Reader reader;
        if (!references.TryGetValue(location, out reader))
        {
          Module module = Open(location, false);
          reader = module == null ? null : module.reader;
          references[location] = reader;
        }
        return reader;
      }
    }

    internal void Dispose()
    {
      pe.Dispose();
    }

    /// <summary>
    /// Looks for name.dll next to this module first, then next to the running core library, and
    /// caches the result, null included. Only the simple name is used: System.Runtime tries
    /// &lt;module folder&gt;/System.Runtime.dll, then &lt;framework folder&gt;/System.Runtime.dll.
    /// </summary>
    private Reader ResolveAssembly(string name)
    {
      Reader reader;
      if (resolved.TryGetValue(name, out reader)) return reader;
      foreach (string dir in new string[] { directory, Path.GetDirectoryName(typeof(object).Assembly.Location) })
      {
        string path = Path.Combine(dir, name + ".dll");
        // A file that exists but cannot be read falls through to the next folder.
        if (File.Exists(path) && (reader = OpenReference(path)) != null) break;
      }
      resolved[name] = reader;
      return reader;
    }

    /// <summary>
    /// The top-level type of that name defined or forwarded by this assembly; null when neither.
    /// </summary>
    internal TypeNode FindType(string ns, string name)
    {
      // Keys join namespace and name with '.', so a type without a namespace is keyed ".Name";
      // lookups build the key the same way.
      if (topLevelTypes == null)
      {
        topLevelTypes = new Dictionary<string, TypeDefinitionHandle>();
        foreach (TypeDefinitionHandle h in md.TypeDefinitions)
        {
          TypeDefinition td = md.GetTypeDefinition(h);
          if (td.GetDeclaringType().IsNil) topLevelTypes[md.GetString(td.Namespace) + "." + md.GetString(td.Name)] = h;
        }
      }
      TypeDefinitionHandle found;
      if (topLevelTypes.TryGetValue(ns + "." + name, out found)) return GetTypeDef(found);
      // When the type is not defined here, an exported-type row that points at another assembly is
      // followed, and that assembly may forward again. Rows for nested types or for files of this
      // assembly are skipped, and the first matching row decides the result, even when it gives
      // null.
      foreach (ExportedTypeHandle eh in md.ExportedTypes)
      {
        ExportedType et = md.GetExportedType(eh);
        if (md.GetString(et.Name) != name || md.GetString(et.Namespace) != ns || et.Implementation.Kind != HandleKind.AssemblyReference) continue;
        Reader target = ResolveAssembly(md.GetString(md.GetAssemblyReference((AssemblyReferenceHandle)et.Implementation).Name));
        return target == null ? null : target.FindType(ns, name);
      }
      return null;
    }

    /// <summary>
    /// Any kind other than Interface, Struct or EnumNode becomes a Class.
    /// </summary>
    private static TypeNode MakeType(NodeType kind, string ns, string name, TypeNode declaringType)
    {
      switch (kind)
      {
        case NodeType.Interface: return new Interface(ns, name, declaringType);
        case NodeType.Struct: return new Struct(ns, name, declaringType);
        case NodeType.EnumNode: return new EnumNode(ns, name, declaringType);
        default: return new Class(ns, name, declaringType);
      }
    }

    /// <summary>
    /// A type whose assembly or definition cannot be found: it keeps its full name and a module
    /// named after its assembly, and has no base type.
    /// </summary>
    private static TypeNode Placeholder(string assembly, string ns, string name, TypeNode declaringType, NodeType kind)
    {
      lock (placeholders)
      {
        // Assembly Lib, namespace N, name T, kind Class gives "Lib|N.T|Class". For a nested type
        // the outer full name and '+' replace the namespace: "Lib|N.Outer+.T|Class".
        string key = assembly + "|" + (declaringType == null ? ns : declaringType.FullName + "+") + "." + name + "|" + kind;
        TypeNode t;
        if (placeholders.TryGetValue(key, out t)) return t;
        Module module;
        if (!missingModules.TryGetValue(assembly, out module))
        {
          module = new Module(NodeType.Module);
          module.Name = assembly;
          missingModules[assembly] = module;
        }
        t = MakeType(kind, ns, name, declaringType);
        // The module carries only the assembly's name and is shared with other placeholders of
        // that assembly.
        t.DeclaringModule = module;
        placeholders[key] = t;
        return t;
      }
    }

    /// <summary>
    /// "Namespace.Name" of a type reference or definition. Any other handle kind, such as a type
    /// specification, gives the empty string, which matches none of the base names tested in
    /// GetTypeDef.
    /// </summary>
    private string TypeName(EntityHandle h)
    {
      if (h.Kind == HandleKind.TypeReference)
      {
        TypeReference tr = md.GetTypeReference((TypeReferenceHandle)h);
        return md.GetString(tr.Namespace) + "." + md.GetString(tr.Name);
      }
      if (h.Kind == HandleKind.TypeDefinition)
      {
        TypeDefinition td = md.GetTypeDefinition((TypeDefinitionHandle)h);
        return md.GetString(td.Namespace) + "." + md.GetString(td.Name);
      }
      return "";
    }

    internal TypeNode GetTypeDef(TypeDefinitionHandle h)
    {
      TypeNode t;
      if (typeDefs.TryGetValue(h, out t)) return t;
      TypeDefinition td = md.GetTypeDefinition(h);
      string ns = md.GetString(td.Namespace), name = md.GetString(td.Name);
      // The outer type is read first, so a nested type takes its module and FullName prefix from
      // it.
      TypeNode declaringType = td.GetDeclaringType().IsNil ? null : GetTypeDef(td.GetDeclaringType());
      string baseName = td.BaseType.IsNil ? "" : TypeName(td.BaseType);
      // An interface flag wins. A base of System.Enum makes an enum, and a base of
      // System.ValueType makes a struct, except for System.Enum itself, which stays a class.
      // Everything else, delegates included, is a Class.
      NodeType kind = (td.Attributes & TypeAttributes.Interface) != 0 ? NodeType.Interface
        : baseName == "System.Enum" ? NodeType.EnumNode
        : baseName == "System.ValueType" && ns + "." + name != "System.Enum" ? NodeType.Struct : NodeType.Class;
      t = MakeType(kind, ns, name, declaringType);
      t.Flags = (TypeFlags)td.Attributes;
      t.DeclaringModule = Module;
      t.reader = this;
      t.handle = h;
      t.genericParameterNames = GenericNames(td.GetGenericParameters());
      // Cached before it is returned; its base type and members are not read here but on first
      // use, through LoadType.
      typeDefs[h] = t;
      return t;
    }

    private string[] GenericNames(GenericParameterHandleCollection parameters)
    {
      string[] names = new string[parameters.Count];
      // Declaration order, so generic parameter i in a signature maps to names[i].
      for (int i = 0; i < names.Length; i++) names[i] = md.GetString(md.GetGenericParameter(parameters[i]).Name);
      return names;
    }

    private TypeNode ResolveTypeRef(TypeReferenceHandle h)
    {
      TypeNode t;
      if (typeRefs.TryGetValue(h, out t)) return t;
      TypeReference tr = md.GetTypeReference(h);
      string ns = md.GetString(tr.Namespace), name = md.GetString(tr.Name);
      switch (tr.ResolutionScope.Kind)
      {
        // A nested reference resolves its outer type first and searches that type's members by
        // name; the last match wins, and no match gives a placeholder in the outer type's module.
        case HandleKind.TypeReference:
          TypeNode outer = ResolveTypeRef((TypeReferenceHandle)tr.ResolutionScope);
          foreach (Member m in outer.Members)
            if (m is TypeNode && m.Name.Name == name) t = (TypeNode)m;
          if (t == null) t = Placeholder(outer.DeclaringModule.Name, ns, name, outer, NodeType.Class);
          break;
        // Another assembly: resolved by simple name, then looked up there, following forwarders.
        // If that fails, the result is a placeholder class, since a reference does not carry the
        // type's kind.
        case HandleKind.AssemblyReference:
          string assembly = md.GetString(md.GetAssemblyReference((AssemblyReferenceHandle)tr.ResolutionScope).Name);
          Reader reader = ResolveAssembly(assembly);
          if (reader != null) t = reader.FindType(ns, name);
          if (t == null) t = Placeholder(assembly, ns, name, null, NodeType.Class);
          break;
        // Other scopes, such as this module or a module reference, are looked up in this module.
        default:
          t = FindType(ns, name) ?? Placeholder(Module.Name, ns, name, null, NodeType.Class);
          break;
      }
      typeRefs[h] = t;
      return t;
    }

    internal TypeNode GetType(EntityHandle h, GenericContext context)
    {
      switch (h.Kind)
      {
        case HandleKind.TypeDefinition: return GetTypeDef((TypeDefinitionHandle)h);
        case HandleKind.TypeReference: return ResolveTypeRef((TypeReferenceHandle)h);
        case HandleKind.TypeSpecification:
          // Specifications (arrays, pointers, generic instances) are decoded through this reader's
          // provider methods below; any other handle kind gives null.
          return md.GetTypeSpecification((TypeSpecificationHandle)h).DecodeSignature(this, context);
      }
      return null;
    }

    private static GenericContext Context(TypeNode type, Method method)
    {
      GenericContext context = new GenericContext();
      if (type != null) context.TypeParameters = type.genericParameterNames;
      if (method != null) context.MethodParameters = method.genericParameterNames;
      return context;
    }

    /// <summary>
    /// Fills a type read from this module: its base type, interfaces, and members (nested types,
    /// methods, fields, properties).
    /// </summary>
    internal void LoadType(TypeNode t, ref TypeNode baseType, InterfaceList interfaces, MemberList list)
    {
      TypeDefinition td = md.GetTypeDefinition((TypeDefinitionHandle)t.handle);
      GenericContext context = Context(t, null);
      // The base type is decoded in the type's own generic context.
      if (!td.BaseType.IsNil) baseType = GetType(td.BaseType, context);
      foreach (InterfaceImplementationHandle ih in td.GetInterfaceImplementations())
      {
        TypeNode i = GetType(md.GetInterfaceImplementation(ih).Interface, context);
        // An interface entry that resolved to some other kind, such as a placeholder class, is
        // replaced by an interface placeholder with the same name and module, so Interfaces holds
        // only Interface objects.
        Interface asInterface = i as Interface ?? Placeholder(i.DeclaringModule.Name, i.Namespace, i.Name.Name, i.DeclaringType, NodeType.Interface) as Interface;
        if (asInterface != null) interfaces.Add(asInterface);
      }
      // Order of Members: nested types, methods, fields, then properties.
      foreach (TypeDefinitionHandle nh in td.GetNestedTypes()) list.Add(GetTypeDef(nh));
      foreach (MethodDefinitionHandle mh in td.GetMethods()) list.Add(GetMember(mh));
      foreach (FieldDefinitionHandle fh in td.GetFields()) list.Add(GetMember(fh));
      foreach (PropertyDefinitionHandle ph in td.GetProperties())
      {
        PropertyDefinition pd = md.GetPropertyDefinition(ph);
        MethodSignature<TypeNode> signature = pd.DecodeSignature(this, context);
        // A property is static when its signature lacks the instance bit.
        Property p = new Property(t, md.GetString(pd.Name), !signature.Header.IsInstance);
        p.Type = signature.ReturnType;
        p.reader = this;
        p.handle = ph;
        list.Add(p);
      }
    }

    /// <summary>
    /// The method or field that a token names, one object per metadata row.
    /// </summary>
    internal Member GetMember(EntityHandle h)
    {
      Member m;
      if (members.TryGetValue(h, out m)) return m;
      switch (h.Kind)
      {
        case HandleKind.MethodDefinition:
          MethodDefinition mdef = md.GetMethodDefinition((MethodDefinitionHandle)h);
          Method method = new Method(GetTypeDef(mdef.GetDeclaringType()), md.GetString(mdef.Name));
          method.Flags = mdef.Attributes;
          method.genericParameterNames = GenericNames(mdef.GetGenericParameters());
          m = method;
          break;
        case HandleKind.FieldDefinition:
          FieldDefinition fdef = md.GetFieldDefinition((FieldDefinitionHandle)h);
          Field field = new Field(GetTypeDef(fdef.GetDeclaringType()), md.GetString(fdef.Name));
          field.Flags = (FieldFlags)fdef.Attributes;
          // A field's default value is read at once, when the field object is made.
          if ((fdef.Attributes & FieldAttributes.HasDefault) != 0) field.constantValue = ReadConstant(fdef.GetDefaultValue());
          m = field;
          break;
        case HandleKind.MemberReference:
          MemberReference mr = md.GetMemberReference((MemberReferenceHandle)h);
          // A reference whose parent is a method definition (a vararg call site) takes that
          // method's declaring type; any other parent is decoded with an empty generic context.
          TypeNode parent = mr.Parent.Kind == HandleKind.MethodDefinition ? GetMember(mr.Parent).DeclaringType : GetType(mr.Parent, new GenericContext());
          // A new Method or Field is made for the reference and is not matched against the target
          // type's own members, so it is a different object from the definition it names.
          if (mr.GetKind() == MemberReferenceKind.Method)
          {
            m = new Method(parent, md.GetString(mr.Name));
          }
          else
            m = new Field(parent, md.GetString(mr.Name));
          break;
        // A generic method instance maps to the member of its generic method, so its type
        // arguments are dropped and both handles give the same object.
        case HandleKind.MethodSpecification:
          m = GetMember(md.GetMethodSpecification((MethodSpecificationHandle)h).Method);
          members[h] = m;
          return m;
        // Other kinds give null; GetAttributes skips any attribute whose constructor comes back as
        // null.
        default:
          return null;
      }
      m.reader = this;
      m.handle = h;
      members[h] = m;
      return m;
    }

    private object ReadConstant(ConstantHandle h)
    {
      Constant c = md.GetConstant(h);
      BlobReader b = md.GetBlobReader(c.Value);
      // Integers of every width come back boxed as long, e.g. an Int16 default of -1 gives -1L;
      // codes not listed here, such as a null reference, give null.
      switch (c.TypeCode)
      {
        case ConstantTypeCode.Boolean: return b.ReadBoolean();
        case ConstantTypeCode.Char: return b.ReadChar();
        case ConstantTypeCode.SByte: return (long)b.ReadSByte();
        case ConstantTypeCode.Byte: return (long)b.ReadByte();
        case ConstantTypeCode.Int16: return (long)b.ReadInt16();
        case ConstantTypeCode.UInt16: return (long)b.ReadUInt16();
        case ConstantTypeCode.Int32: return (long)b.ReadInt32();
        case ConstantTypeCode.UInt32: return (long)b.ReadUInt32();
        case ConstantTypeCode.Int64: return b.ReadInt64();
        case ConstantTypeCode.UInt64: return (long)b.ReadUInt64();
        case ConstantTypeCode.Single: return b.ReadSingle();
        case ConstantTypeCode.Double: return b.ReadDouble();
        case ConstantTypeCode.String: return b.ReadUTF16(b.Length);
      }
      return null;
    }

    internal TypeNode ReadSignature(Method method, ParameterList parameters, out bool hasThis)
    {
      GenericContext context = Context(method.DeclaringType, method);
      // A definition decodes its own signature, and a member reference decodes the signature
      // stored on the reference.
      MethodSignature<TypeNode> signature = method.handle.Kind == HandleKind.MethodDefinition
        ? md.GetMethodDefinition((MethodDefinitionHandle)method.handle).DecodeSignature(this, context)
        : md.GetMemberReference((MemberReferenceHandle)method.handle).DecodeMethodSignature(this, context);
      hasThis = signature.Header.IsInstance;
      string[] names = new string[signature.ParameterTypes.Length];
      // Names come from the Param rows of a definition. Sequence 0 is the return value, so it is
      // skipped, and numbers beyond the parameter count are ignored.
      if (method.handle.Kind == HandleKind.MethodDefinition)
        foreach (ParameterHandle ph in md.GetMethodDefinition((MethodDefinitionHandle)method.handle).GetParameters())
        {
          System.Reflection.Metadata.Parameter p = md.GetParameter(ph);
          if (p.SequenceNumber > 0 && p.SequenceNumber <= names.Length) names[p.SequenceNumber - 1] = md.GetString(p.Name);
        }
      for (int i = 0; i < names.Length; i++)
      {
        // Parameters without a name, which includes all parameters of a reference, are called p
        // plus their index: p0, p1 and so on.
        Parameter parameter = new Parameter(new Identifier(names[i] ?? "p" + i), signature.ParameterTypes[i]);
        parameters.Add(parameter);
      }
      // A null decoded return type is reported as System.Void.
      return signature.ReturnType ?? SystemTypes.Get(PrimitiveTypeCode.Void);
    }

    internal TypeNode ReadFieldType(Field field)
    {
      GenericContext context = Context(field.DeclaringType, null);
      if (field.handle.Kind == HandleKind.FieldDefinition)
        return md.GetFieldDefinition((FieldDefinitionHandle)field.handle).DecodeSignature(this, context);
      return md.GetMemberReference((MemberReferenceHandle)field.handle).DecodeFieldSignature(this, context);
    }

    internal AttributeList GetAttributes(EntityHandle h)
    {
      AttributeList list = new AttributeList();
      foreach (CustomAttributeHandle ch in md.GetCustomAttributes(h))
      {
        CustomAttribute ca = md.GetCustomAttribute(ch);
        Member constructor = GetMember(ca.Constructor);
        if (constructor == null) continue;
        // The attribute's type is the declaring type of its constructor.
        AttributeNode attribute = new AttributeNode(constructor.DeclaringType);
        try
        {
          CustomAttributeValue<TypeNode> value = ca.DecodeValue(this);
          foreach (CustomAttributeTypedArgument<TypeNode> a in value.FixedArguments)
            attribute.Expressions.Add(new Literal(a.Value, a.Type));
          foreach (CustomAttributeNamedArgument<TypeNode> a in value.NamedArguments)
            attribute.Expressions.Add(new NamedArgument(new Identifier(a.Name), new Literal(a.Value, a.Type)));
        }
        catch (BadImageFormatException)
        {
          // An argument of an enum type whose assembly is missing cannot be sized; the attribute
          // keeps its type without arguments.
        }
        list.Add(attribute);
      }
      return list;
    }

    private static System.Reflection.Emit.OpCode GetOpCode(short value)
    {
      // Keyed by the 16-bit value, so two-byte codes are negative as shorts: 0xFE01 is -511. An
      // unknown code makes the indexer throw KeyNotFoundException.
      if (opCodes == null)
      {
        Dictionary<short, System.Reflection.Emit.OpCode> table = new Dictionary<short, System.Reflection.Emit.OpCode>();
        foreach (FieldInfo f in typeof(System.Reflection.Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
          System.Reflection.Emit.OpCode op = (System.Reflection.Emit.OpCode)f.GetValue(null);
          table[op.Value] = op;
        }
        opCodes = table;
      }
      return opCodes[value];
    }

    internal static System.Reflection.Emit.OpCode GetOpCode(OpCode opCode)
    {
      // unchecked keeps only the low 16 bits of the enum value, so Ceq (0xFE01) looks up -511.
      return GetOpCode(unchecked((short)(int)opCode));
    }

    internal InstructionList ReadInstructions(Method method)
    {
      InstructionList list = new InstructionList();
      // Only definitions with an RVA have IL; other methods get an empty list without a _Locals
      // entry.
      if (method.handle.Kind != HandleKind.MethodDefinition) return list;
      MethodDefinition mdef = md.GetMethodDefinition((MethodDefinitionHandle)method.handle);
      if (mdef.RelativeVirtualAddress == 0) return list;
      MethodBodyBlock body = pe.GetMethodBody(mdef.RelativeVirtualAddress);
      GenericContext context = Context(method.DeclaringType, method);
      LocalList locals = new LocalList();
      if (!body.LocalSignature.IsNil)
      {
        ImmutableArray<TypeNode> types = md.GetStandaloneSignature(body.LocalSignature).DecodeLocalSignature(this, context);
        // Slots are named local0, local1 and so on, in signature order.
        for (int i = 0; i < types.Length; i++) locals.Add(new Local(new Identifier("local" + i), types[i]));
      }
      if (pdb != null)
      {
        // Locals that the PDB does not name are the compiler's temporaries.
        foreach (Local local in locals) local.IsTemporary = true;
        foreach (LocalScopeHandle sh in pdb.GetLocalScopes((MethodDefinitionHandle)method.handle))
          foreach (LocalVariableHandle vh in pdb.GetLocalScope(sh).GetLocalVariables())
          {
            LocalVariable variable = pdb.GetLocalVariable(vh);
            // Any scope that names a slot without hiding it clears the flag; variable indexes
            // beyond the signature are ignored.
            if (variable.Index < locals.Count && (variable.Attributes & LocalVariableAttributes.DebuggerHidden) == 0) locals[variable.Index].IsTemporary = false;
          }
      }
      // _Locals always comes first, at offset 0, and carries the LocalList.
      list.Add(new Instruction(OpCode._Locals, 0, locals));
      // Regions are stored on the method here, so they exist only once Instructions has been read.
      method.exceptionRegions.AddRange(body.ExceptionRegions);
      List<SequencePoint> points = new List<SequencePoint>();
      if (pdb != null)
        foreach (SequencePoint sp in pdb.GetMethodDebugInformation(((MethodDefinitionHandle)method.handle).ToDebugInformationHandle()).GetSequencePoints())
          points.Add(sp);
      HashSet<long> tries = new HashSet<long>();
      BlobReader il = body.GetILReader();
      int point = -1;
      while (il.RemainingBytes > 0)
      {
        int offset = il.Offset;
        // A _Try goes before the instruction where a protected region starts. Regions with the
        // same start and length, one try with several handlers, give a single _Try; the key packs
        // both, e.g. start 0x10 and length 0x20 give 0x0000001000000020. Nested trys that start at
        // one offset with different lengths each get their own _Try.
        foreach (ExceptionRegion region in body.ExceptionRegions)
          if (region.TryOffset == offset && tries.Add(((long)region.TryOffset << 32) | (uint)region.TryLength))
            list.Add(new Instruction(OpCode._Try, offset, null));
        byte first = il.ReadByte();
        // 0xFE starts a two-byte opcode, so FE 01 becomes 0xFE01 (ceq); any other first byte is
        // the whole code.
        short code = first == 0xFE ? (short)(0xFE00 | il.ReadByte()) : first;
        System.Reflection.Emit.OpCode op = GetOpCode(code);
        object value = null;
        switch (op.OperandType)
        {
          // Branch offsets count from the end of the instruction, so the offset after the operand
          // is added: br.s +5 at 0x10 ends at 0x12 and targets 0x17.
          case System.Reflection.Emit.OperandType.ShortInlineBrTarget: value = il.ReadSByte() + il.Offset; break;
          case System.Reflection.Emit.OperandType.InlineBrTarget: value = il.ReadInt32() + il.Offset; break;
          // The operand of unaligned. is read unsigned, while other short immediates, such as that
          // of ldc.i4.s, are signed.
          case System.Reflection.Emit.OperandType.ShortInlineI: value = code == unchecked((short)ILOpCode.Unaligned) ? (int)il.ReadByte() : (int)il.ReadSByte(); break;
          case System.Reflection.Emit.OperandType.ShortInlineVar: value = (int)il.ReadByte(); break;
          case System.Reflection.Emit.OperandType.InlineVar: value = (int)il.ReadUInt16(); break;
          case System.Reflection.Emit.OperandType.InlineI: value = il.ReadInt32(); break;
          case System.Reflection.Emit.OperandType.InlineI8: value = il.ReadInt64(); break;
          case System.Reflection.Emit.OperandType.ShortInlineR: value = il.ReadSingle(); break;
          case System.Reflection.Emit.OperandType.InlineR: value = il.ReadDouble(); break;
          // The ldstr token indexes the user-string heap.
          case System.Reflection.Emit.OperandType.InlineString: value = md.GetUserString(MetadataTokens.UserStringHandle(il.ReadInt32())); break;
          // A count, then that many relative targets. All of them are relative to the end of the
          // whole table, so they are adjusted only after every target has been read.
          case System.Reflection.Emit.OperandType.InlineSwitch:
            int[] targets = new int[il.ReadInt32()];
            for (int i = 0; i < targets.Length; i++) targets[i] = il.ReadInt32();
            for (int i = 0; i < targets.Length; i++) targets[i] += il.Offset;
            value = targets;
            break;
          case System.Reflection.Emit.OperandType.InlineSig:
            // A calli signature becomes a new FunctionPointer.
            value = md.GetStandaloneSignature((StandaloneSignatureHandle)MetadataTokens.EntityHandle(il.ReadInt32())).DecodeMethodSignature(this, context);
            value = GetFunctionPointerType((MethodSignature<TypeNode>)value);
            break;
          case System.Reflection.Emit.OperandType.InlineMethod:
          case System.Reflection.Emit.OperandType.InlineField:
          case System.Reflection.Emit.OperandType.InlineType:
          case System.Reflection.Emit.OperandType.InlineTok:
            EntityHandle token = MetadataTokens.EntityHandle(il.ReadInt32());
            // A type token gives a TypeNode; any other token gives a Member through GetMember,
            // which is null for kinds it does not map.
            bool isType = token.Kind == HandleKind.TypeDefinition || token.Kind == HandleKind.TypeReference || token.Kind == HandleKind.TypeSpecification;
            value = isType ? (object)GetType(token, context) : GetMember(token);
            break;
        }
        // Going through ushort turns a two-byte code, negative as a short, into 0xFExx rather than
        // a negative enum value.
        Instruction instruction = new Instruction((OpCode)(int)(ushort)code, offset, value);
        while (point + 1 < points.Count && points[point + 1].Offset <= offset) point++;
        // A hidden sequence point leaves the source context empty.
        if (point >= 0 && !points[point].IsHidden)
        {
          Document document;
          // Documents are cached per handle, so all instructions from one source file share one
          // Document.
          if (!documents.TryGetValue(points[point].Document, out document))
          {
            document = new Document();
            document.Name = pdb.GetString(pdb.GetDocument(points[point].Document).Name);
            documents[points[point].Document] = document;
          }
          instruction.SourceContext.Document = document;
          instruction.SourceContext.EndLine = points[point].EndLine;
        }
        list.Add(instruction);
      }
      return list;
    }

    /// <summary>
    /// Every array, of any rank or shape, becomes the single cached array type of its element, so
    /// int[,] reads as Int32[].
    /// </summary>
    public TypeNode GetArrayType(TypeNode elementType, ArrayShape shape) { return elementType.GetArrayType(); }
    public TypeNode GetByReferenceType(TypeNode elementType) { return elementType.GetReferenceType(); }
    /// <summary>
    /// Type arguments are dropped: an instance such as List&lt;int&gt; decodes as the generic type
    /// List itself.
    /// </summary>
    public TypeNode GetGenericInstantiation(TypeNode genericType, ImmutableArray<TypeNode> typeArguments) { return genericType; }
    public TypeNode GetModifiedType(TypeNode modifier, TypeNode unmodifiedType, bool isRequired) { return unmodifiedType; }
    /// <summary>
    /// A pinned local decodes as its plain element type.
    /// </summary>
    public TypeNode GetPinnedType(TypeNode elementType) { return elementType; }
    public TypeNode GetPointerType(TypeNode elementType) { return elementType.GetPointerType(); }
    public TypeNode GetPrimitiveType(PrimitiveTypeCode typeCode) { return SystemTypes.Get(typeCode); }
    public TypeNode GetSZArrayType(TypeNode elementType) { return elementType.GetArrayType(); }
    public TypeNode GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) { return GetTypeDef(handle); }
    public TypeNode GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) { return ResolveTypeRef(handle); }

    public TypeNode GetTypeFromSpecification(MetadataReader reader, GenericContext genericContext, TypeSpecificationHandle handle, byte rawTypeKind)
    {
      return GetType(handle, genericContext);
    }

    public TypeNode GetFunctionPointerType(MethodSignature<TypeNode> signature)
    {
      FunctionPointer fp = new FunctionPointer();
      fp.ParameterTypes.AddRange(signature.ParameterTypes);
      fp.ReturnType = signature.ReturnType;
      fp.HasThis = signature.Header.IsInstance;
      return fp;
    }

    public TypeNode GetGenericMethodParameter(GenericContext genericContext, int index)
    {
      return GetTypeParameter(genericContext.MethodParameters, index, "TMethod");
    }

    public TypeNode GetGenericTypeParameter(GenericContext genericContext, int index)
    {
      return GetTypeParameter(genericContext.TypeParameters, index, "T");
    }

    /// <summary>
    /// An index missing from the context falls back to "T" or "TMethod". Names are shared across
    /// the program, so every parameter named T is one object.
    /// </summary>
    private static TypeNode GetTypeParameter(string[] names, int index, string otherwise)
    {
      string name = names != null && index < names.Length ? names[index] : otherwise;
      lock (typeParameters)
      {
        TypeParameter t;
        if (!typeParameters.TryGetValue(name, out t)) typeParameters[name] = t = new TypeParameter(name);
        return t;
      }
    }

    /// <summary>
    /// Used when attribute arguments of type System.Type are decoded.
    /// </summary>
    public TypeNode GetSystemType() { return SystemTypes.GetType("Type"); }
    public bool IsSystemType(TypeNode type) { return type.FullName == "System.Type"; }

    /// <summary>
    /// The text before the first comma is the full name, and the next comma-separated part is the
    /// assembly: "N.T, Lib" gives namespace N, name T and assembly Lib. Without an assembly this
    /// module is searched. A name that is not found becomes a placeholder class.
    /// </summary>
    public TypeNode GetTypeFromSerializedName(string name)
    {
      if (name == null) return null;
      int comma = name.IndexOf(',');
      string fullName = comma < 0 ? name : name.Substring(0, comma);
      string assembly = comma < 0 ? Module.Name : name.Substring(comma + 1).Trim().Split(',')[0];
      int dot = fullName.LastIndexOf('.');
      string ns = dot < 0 ? "" : fullName.Substring(0, dot);
      string typeName = fullName.Substring(dot + 1);
      Reader reader = comma < 0 ? this : ResolveAssembly(assembly);
      return (reader == null ? null : reader.FindType(ns, typeName)) ?? Placeholder(assembly, ns, typeName, null, NodeType.Class);
    }

    /// <summary>
    /// The first instance field's type gives the enum's underlying type through GetCode. A type
    /// with no such member, such as a placeholder, throws BadImageFormatException, which
    /// GetAttributes catches.
    /// </summary>
    public PrimitiveTypeCode GetUnderlyingEnumType(TypeNode type)
    {
      foreach (Member m in type.Members)
        if (m.NodeType == NodeType.Field && !m.IsStatic) return SystemTypes.GetCode(((Field)m).Type);
      throw new BadImageFormatException(type.FullName + " is not read.");
    }
  }
}
