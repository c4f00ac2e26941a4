/*
 * The node kinds and the tree of expressions and statements that method bodies are expressed in,
 * on a shared Node base. Every node gets a NodeType tag and a process-wide unique key when it is
 * constructed, and every expression carries a Type. Statements are grouped into Blocks. Control
 * flow appears both as nested structure (If, While, DoWhile, Try) and as Branch and
 * SwitchInstruction, whose targets are Blocks. Utils offers two helpers over a block's statement
 * list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Compiler
{
  /// <summary>
  /// Mostly one tag per node class. MethodCall, UnaryExpression and BinaryExpression share several
  /// tags, so the call kind or the operator is read from this tag and not from the subclass.
  /// </summary>
  public enum NodeType
  {
    Module, Assembly, Namespace, Class, Struct, Interface, EnumNode, ArrayType, Pointer, Reference, FunctionPointer,
    TypeParameter, Method, Field, Property, Event, Attribute, Instruction,
    Parameter, This, Local, Literal, NamedArgument, MemberBinding, Call, Calli, Callvirt, Construct, ConstructArray,
    Indexer, AddressOf, Deref, Cast, As, Conv, Ldlen, Neg, Not, LogicalNot, Pop, Intrinsic,
    Add, Sub, Mul, Div, Rem, And, Or, Xor, Shl, Shr, Eq, Ne, Lt, Le, Gt, Ge,
    Block, AssignmentStatement, ExpressionStatement, LocalDeclaration, LocalDeclarationsStatement, Return, Throw,
    Try, Catch, If, While, DoWhile, Branch, SwitchInstruction, Nop, AnonymousNestedFunction
  }

  public class Document
  {
    public string Name;
  }

  /// <summary>
  /// The reader fills this for an instruction from the PDB sequence point that covers it. Document
  /// stays null without debug info or on a hidden point.
  /// </summary>
  public struct SourceContext
  {
    public Document Document;
    public int EndLine;
  }

  /// <summary>
  /// Every node object gets its own key, so two nodes never share one.
  /// </summary>
  public class Node
  {
    /// <summary>
    /// Interlocked.Increment keeps keys distinct when nodes are made on several threads; the first
    /// key is 1, so 0 never names a node.
    /// </summary>
    private static int lastKey;
    public NodeType NodeType;
    public SourceContext SourceContext;
    public int UniqueKey;

    public Node(NodeType nodeType)
    {
      NodeType = nodeType;
      UniqueKey = Interlocked.Increment(ref lastKey);
    }
  }

  /// <summary>
  /// A name; two identifiers with the same text are equal.
  /// </summary>
  public class Identifier
  {
    public string Name;

    public Identifier(string name)
    {
      Name = name;
    }

    public override string ToString()
    {
      return Name;
    }

    /// <summary>
    /// Names compare with string ==, which is ordinal and case-sensitive; two identifiers with null
    /// names are equal, and a null name hashes to 0.
    /// </summary>
    public override bool Equals(object obj)
    {
      Identifier other = obj as Identifier;
      return other != null && other.Name == Name;
    }

    public override int GetHashCode()
    {
      return Name == null ? 0 : Name.GetHashCode();
    }

    public static bool operator ==(Identifier a, Identifier b)
    {
      // Checks for a null left side before calling Equals: null == null is true, and null == x is
      // false for a non-null x.
      return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b);
    }

    public static bool operator !=(Identifier a, Identifier b)
    {
      return !(a == b);
    }
  }

  public class StatementList : List<Statement>
  {
    public StatementList() { }
    public StatementList(int capacity) : base(capacity) { }
  }
  public class ExpressionList : List<Expression> { }
  public class BlockList : List<Block> { }
  public class CatchList : List<Catch> { }
  public class LocalDeclarationList : List<LocalDeclaration> { }
  public class LocalList : List<Local> { }
  public class ParameterList : List<Parameter> { }
  public class AttributeList : List<AttributeNode> { }

  /// <summary>
  /// Type is the static type of the value; constructors that take no type (MethodCall,
  /// NamedArgument, AnonymousNestedFunction, Local()) leave it null.
  /// </summary>
  public abstract class Expression : Node
  {
    public TypeNode Type;

    protected Expression(NodeType nodeType) : base(nodeType) { }
  }

  public abstract class Statement : Node
  {
    protected Statement(NodeType nodeType) : base(nodeType) { }
  }

  /// <summary>
  /// Blocks also serve as jump targets: Branch and SwitchInstruction point at a Block object, so
  /// the object itself, not its position, marks where control goes.
  /// </summary>
  public class Block : Statement
  {
    public StatementList Statements = new StatementList();

    public Block() : base(NodeType.Block) { }
  }

  /// <summary>
  /// The reader names the slots local0, local1 and so on. When a PDB is read, IsTemporary is set
  /// for slots it does not name or hides; without a PDB it stays false.
  /// </summary>
  public class Local : Expression
  {
    public Identifier Name;
    public Block DeclaringBlock;
    public int Index;
    internal bool IsTemporary;

    public Local() : base(NodeType.Local) { }

    public Local(Identifier name, TypeNode type) : base(NodeType.Local)
    {
      Name = name;
      Type = type;
    }
  }

  /// <summary>
  /// A local of an enclosing method that a nested function uses; LocalDeclarationGenerator leaves it
  /// unnamed.
  /// </summary>
  public class CapturedLocal : Local { }

  public class Parameter : Expression
  {
    public Identifier Name;

    public Parameter(Identifier name, TypeNode type) : base(NodeType.Parameter)
    {
      Name = name;
      Type = type;
    }
  }

  public class This : Expression
  {
    public This(TypeNode type) : base(NodeType.This)
    {
      Type = type;
    }
  }

  /// <summary>
  /// A constant; Value is a string, number, bool, null, or a TypeNode or Member for a token.
  /// </summary>
  public class Literal : Expression
  {
    public object Value;

    public Literal(object value, TypeNode type) : base(NodeType.Literal)
    {
      Value = value;
      Type = type;
    }

    public override string ToString()
    {
      // A null value prints as empty text.
      return Value == null ? "" : Value.ToString();
    }
  }

  public class NamedArgument : Expression
  {
    public Identifier Name;
    public Expression Value;

    public NamedArgument(Identifier name, Expression value) : base(NodeType.NamedArgument)
    {
      Name = name;
      Value = value;
    }
  }

  public class MemberBinding : Expression
  {
    public Expression TargetObject;
    public Member BoundMember;

    public MemberBinding(Expression targetObject, Member boundMember, TypeNode type) : base(NodeType.MemberBinding)
    {
      TargetObject = targetObject;
      BoundMember = boundMember;
      Type = type;
    }
  }

  public class MethodCall : Expression
  {
    public Expression Callee;
    public ExpressionList Operands;

    /// <summary>
    /// callType is the tag (Call, Calli or Callvirt) that records how the call is made.
    /// </summary>
    public MethodCall(Expression callee, ExpressionList operands, NodeType callType) : base(callType)
    {
      Callee = callee;
      Operands = operands;
    }
  }

  public class Construct : Expression
  {
    public Expression Constructor;
    public ExpressionList Operands;

    public Construct(Expression constructor, ExpressionList operands, TypeNode type) : base(NodeType.Construct)
    {
      Constructor = constructor;
      Operands = operands;
      Type = type;
    }
  }

  public class ConstructArray : Expression
  {
    public TypeNode ElementType;
    public Expression Size;

    public ConstructArray(TypeNode elementType, Expression size) : base(NodeType.ConstructArray)
    {
      ElementType = elementType;
      Size = size;
      // Takes the element type's cached array type, so all arrays of one element type share a type
      // object.
      Type = elementType.GetArrayType();
    }
  }

  /// <summary>
  /// An array element: Object[Index].
  /// </summary>
  public class Indexer : Expression
  {
    public Expression Object;
    public Expression Index;

    public Indexer(Expression obj, Expression index, TypeNode type) : base(NodeType.Indexer)
    {
      Object = obj;
      Index = index;
      Type = type;
    }
  }

  /// <summary>
  /// AddressOf, Deref, Cast, As, Conv, Ldlen, Neg, Not, LogicalNot and Pop: one operand; for the
  /// casts Type is the target type.
  /// </summary>
  public class UnaryExpression : Expression
  {
    public Expression Operand;

    public UnaryExpression(NodeType nodeType, Expression operand, TypeNode type) : base(nodeType)
    {
      Operand = operand;
      Type = type;
    }
  }

  public class BinaryExpression : Expression
  {
    public Expression Operand1;
    public Expression Operand2;

    public BinaryExpression(NodeType nodeType, Expression operand1, Expression operand2, TypeNode type) : base(nodeType)
    {
      Operand1 = operand1;
      Operand2 = operand2;
      Type = type;
    }
  }

  /// <summary>
  /// An IL operation that C# has no expression for (cpblk, localloc, arglist...), kept by its IL
  /// name with its operands.
  /// </summary>
  public class Intrinsic : Expression
  {
    public string Name;
    public ExpressionList Operands;

    public Intrinsic(string name, ExpressionList operands, TypeNode type) : base(NodeType.Intrinsic)
    {
      Name = name;
      Operands = operands;
      Type = type;
    }
  }

  public class AnonymousNestedFunction : Expression
  {
    public Block Body;

    public AnonymousNestedFunction() : base(NodeType.AnonymousNestedFunction) { }
  }

  public class AssignmentStatement : Statement
  {
    public Expression Target;
    public Expression Source;

    public AssignmentStatement(Expression target, Expression source) : base(NodeType.AssignmentStatement)
    {
      Target = target;
      Source = source;
    }
  }

  public class ExpressionStatement : Statement
  {
    public Expression Expression;

    public ExpressionStatement(Expression expression) : base(NodeType.ExpressionStatement)
    {
      Expression = expression;
    }
  }

  public class LocalDeclaration : Node
  {
    public Identifier Name;
    public Expression InitialValue;

    public LocalDeclaration(Identifier name, Expression initialValue) : base(NodeType.LocalDeclaration)
    {
      Name = name;
      InitialValue = initialValue;
    }
  }

  public class LocalDeclarationsStatement : Statement
  {
    public LocalDeclarationList Declarations = new LocalDeclarationList();
    public TypeNode Type;

    public LocalDeclarationsStatement(LocalDeclaration declaration, TypeNode type) : base(NodeType.LocalDeclarationsStatement)
    {
      Declarations.Add(declaration);
      Type = type;
      // Takes the initializer's source position so the declaration maps to the same line; without
      // an initializer it has none.
      if (declaration.InitialValue != null) SourceContext = declaration.InitialValue.SourceContext;
    }
  }

  public class Return : Statement
  {
    public Expression Expression;

    public Return(Expression expression) : base(NodeType.Return)
    {
      Expression = expression;
    }
  }

  /// <summary>
  /// A throw; Expression is null for a rethrow.
  /// </summary>
  public class Throw : Statement
  {
    public Expression Expression;

    public Throw(Expression expression) : base(NodeType.Throw)
    {
      Expression = expression;
    }
  }

  public class Catch : Statement
  {
    public TypeNode Type;
    public Local Variable;
    public Block Block;

    public Catch(TypeNode type, Local variable, Block block) : base(NodeType.Catch)
    {
      Type = type;
      Variable = variable;
      Block = block;
    }
  }

  /// <summary>
  /// Catchers starts empty, and Finally stays null unless it is set.
  /// </summary>
  public class Try : Statement
  {
    public Block TryBlock;
    public CatchList Catchers = new CatchList();
    public Block Finally;

    public Try(Block tryBlock) : base(NodeType.Try)
    {
      TryBlock = tryBlock;
    }
  }

  public class If : Statement
  {
    public Expression Condition;
    public Block TrueBlock;
    public Block FalseBlock;

    public If(Expression condition, Block trueBlock, Block falseBlock) : base(NodeType.If)
    {
      Condition = condition;
      TrueBlock = trueBlock;
      FalseBlock = falseBlock;
    }
  }

  public class While : Statement
  {
    public Expression Condition;
    public Block Body;

    public While(Expression condition, Block body) : base(NodeType.While)
    {
      Condition = condition;
      Body = body;
    }
  }

  public class DoWhile : Statement
  {
    public Block Body;
    public Expression Condition;

    public DoWhile(Block body, Expression condition) : base(NodeType.DoWhile)
    {
      Body = body;
      Condition = condition;
    }
  }

  /// <summary>
  /// A goto to Target; conditional when Condition is set, which is the value that makes it jump.
  /// </summary>
  public class Branch : Statement
  {
    public Expression Condition;
    public Block Target;

    public Branch(Expression condition, Block target) : base(NodeType.Branch)
    {
      Condition = condition;
      Target = target;
    }
  }

  public class SwitchInstruction : Statement
  {
    public Expression Expression;
    /// <summary>
    /// In case order: the block at index i is where a value of i goes, as in the IL switch.
    /// </summary>
    public BlockList Targets = new BlockList();

    public SwitchInstruction(Expression expression) : base(NodeType.SwitchInstruction)
    {
      Expression = expression;
    }
  }

  public static class Utils
  {
    /// <summary>
    /// Statement does not override Equals, so this finds the statement by reference among the
    /// block's direct children and gives -1 when it is not one of them.
    /// </summary>
    public static int IndexOf(Statement statement, Block block)
    {
      return block.Statements.IndexOf(statement);
    }

    /// <summary>
    /// Inserts in front of the statement at index; an index equal to Count appends, and any other
    /// index out of range throws ArgumentOutOfRangeException.
    /// </summary>
    public static void InsertStatements(StatementList target, int index, StatementList statements)
    {
      target.InsertRange(index, statements);
    }
  }
}
