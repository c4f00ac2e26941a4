/*
 * Renders the node tree as C#-like text on a TextWriter. Visit picks the writer for the node's
 * kind: a method goes through WriteMethod, which writes the signature, asks Ir2TextPreprocessor
 * which blocks are branch targets and then writes the body. Statements recurse through WriteBlock,
 * WriteStatements and WriteStatement, while expressions are built as strings by the Print
 * overloads, which add only the parentheses that precedence requires. Indentation, branch targets
 * and label names are kept on the instance between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Compiler
{
  /// <summary>
  /// Writes nodes as C#: a method as its signature and body, a statement as its lines, an
  /// expression as its text. Types are written by their full names; each block that is still a
  /// branch target gets a label.
  /// </summary>
  public class CSharpPrinter
  {
    private TextWriter _writer;
    /// <summary>
    /// Nesting depth; WriteLine indents two spaces per level.
    /// </summary>
    private int _indent;
    /// <summary>
    /// Blocks that get a label line; each WriteMethod replaces the list with the targets of the
    /// method it writes.
    /// </summary>
    private List<Block> _targets = new List<Block>();
    /// <summary>
    /// Label names, handed out on first request as L1, L2 and so on; never cleared, so numbering
    /// continues across every method this printer writes.
    /// </summary>
    private Dictionary<Block, string> _labels = new Dictionary<Block, string>();

    public CSharpPrinter(TextWriter writer)
    {
      _writer = writer;
    }

    public void Visit(Node node)
    {
      // A null node writes nothing, and a node of a kind not handled below is skipped silently.
      if (node == null) return;
      Method method = node as Method;
      if (method != null)
        WriteMethod(method);
      else if (node is Statement)
        WriteStatement((Statement)node);
      else if (node is Expression)
        _writer.Write(Print((Expression)node));
      else if (node is LocalDeclaration)
        _writer.Write(Print((LocalDeclaration)node));
      else if (node is TypeNode)
        _writer.Write(((TypeNode)node).FullName);
    }

    private void WriteMethod(Method method)
    {
      StringBuilder sb = new StringBuilder();
      // Family maps to protected and Assembly to internal; every other access value, including the
      // combined protected-and-internal kinds, is written as private.
      System.Reflection.MethodAttributes access = method.Flags & System.Reflection.MethodAttributes.MemberAccessMask;
      sb.Append(access == System.Reflection.MethodAttributes.Public ? "public " : access == System.Reflection.MethodAttributes.Family ? "protected "
        : access == System.Reflection.MethodAttributes.Assembly ? "internal " : "private ");
      if (method.IsStatic) sb.Append("static ");
      if (method.IsAbstract) sb.Append("abstract ");
      if (method.IsUnsafe) sb.Append("unsafe ");
      string name = method.Name.Name;
      // Instance and static constructors take their type's name with the generic arity removed, so
      // a .ctor of List`1 is written List(...), and get no return type.
      if (name == ".ctor" || name == ".cctor")
      {
        name = method.DeclaringType.Name.Name;
        int tick = name.IndexOf('`');
        if (tick > 0) name = name.Substring(0, tick);
      }
      else
        sb.Append(method.ReturnType.FullName).Append(' ');
      sb.Append(name).Append('(');
      for (int i = 0; i < method.Parameters.Count; i++)
      {
        if (i > 0) sb.Append(", ");
        sb.Append(method.Parameters[i].Type.FullName).Append(' ').Append(method.Parameters[i].Name.Name);
      }
      sb.Append(')');
      // A method without a body is written as its signature ending in ';'.
      if (method.Body == null)
      {
        WriteLine(sb.Append(';').ToString());
        return;
      }
      // Labels are printed only for blocks the preprocessor reports as branch targets, so this
      // must run before the body is written.
      Ir2TextPreprocessor preprocessor = new Ir2TextPreprocessor();
      preprocessor.VisitMethod(method);
      _targets = preprocessor.BranchTargetBlocks;
      WriteLine(sb.ToString());
      WriteBlock(method.Body);
    }

    private void WriteLine(string line)
    {
      _writer.Write(new string(' ', 2 * _indent));
      _writer.WriteLine(line);
    }

    /// <summary>
    /// A block is named at its first request, whether at a goto or at its own label line: if the
    /// first goto written targets block B, B is L1 and its label line later reuses that name.
    /// </summary>
    private string Label(Block block)
    {
      string label;
      if (!_labels.TryGetValue(block, out label)) _labels[block] = label = "L" + (_labels.Count + 1);
      return label;
    }

    private void WriteBlock(Block block)
    {
      WriteLine("{");
      _indent++;
      WriteStatements(block);
      _indent--;
      WriteLine("}");
    }

    private void WriteStatements(Block block)
    {
      // The label is written one level out from the statements it precedes, in the column of the
      // enclosing brace.
      if (_targets.Contains(block))
      {
        _indent--;
        WriteLine(Label(block) + ":");
        _indent++;
      }
      foreach (Statement s in block.Statements)
        if (s != null) WriteStatement(s);
    }

    private void WriteStatement(Statement statement)
    {
      switch (statement.NodeType)
      {
        case NodeType.Block:
          // A nested block is written inline without braces, so basic blocks kept as statements
          // read as straight-line code joined by labels.
          WriteStatements((Block)statement);
          break;
        case NodeType.AssignmentStatement:
          AssignmentStatement assignment = (AssignmentStatement)statement;
          WriteLine(Print(assignment.Target) + " = " + Print(assignment.Source) + ";");
          break;
        case NodeType.ExpressionStatement:
          WriteLine(Print(((ExpressionStatement)statement).Expression) + ";");
          break;
        case NodeType.LocalDeclarationsStatement:
          LocalDeclarationsStatement declarations = (LocalDeclarationsStatement)statement;
          List<string> parts = new List<string>();
          foreach (LocalDeclaration declaration in declarations.Declarations) parts.Add(Print(declaration));
          // All declarations of the statement share its type, as in int a = 1, b;.
          WriteLine(declarations.Type.FullName + " " + string.Join(", ", parts) + ";");
          break;
        case NodeType.Return:
          Expression value = ((Return)statement).Expression;
          WriteLine(value == null ? "return;" : "return " + Print(value) + ";");
          break;
        case NodeType.Throw:
          Expression exception = ((Throw)statement).Expression;
          WriteLine(exception == null ? "throw;" : "throw " + Print(exception) + ";");
          break;
        case NodeType.If:
          If conditional = (If)statement;
          WriteLine("if (" + Print(conditional.Condition) + ")");
          WriteBlock(conditional.TrueBlock);
          if (conditional.FalseBlock != null)
          {
            WriteLine("else");
            WriteBlock(conditional.FalseBlock);
          }
          break;
        case NodeType.While:
          WriteLine("while (" + Print(((While)statement).Condition) + ")");
          WriteBlock(((While)statement).Body);
          break;
        case NodeType.DoWhile:
          WriteLine("do");
          WriteBlock(((DoWhile)statement).Body);
          WriteLine("while (" + Print(((DoWhile)statement).Condition) + ");");
          break;
        case NodeType.Try:
          Try t = (Try)statement;
          WriteLine("try");
          WriteBlock(t.TryBlock);
          foreach (Catch c in t.Catchers)
          {
            WriteLine("catch (" + c.Type.FullName + " " + c.Variable.Name.Name + ")");
            WriteBlock(c.Block);
          }
          if (t.Finally != null)
          {
            WriteLine("finally");
            WriteBlock(t.Finally);
          }
          break;
        // A conditional branch becomes if (cond) goto Ln; and an unconditional one goto Ln;.
        case NodeType.Branch:
          Branch branch = (Branch)statement;
          string jump = "goto " + Label(branch.Target) + ";";
          WriteLine(branch.Condition == null ? jump : "if (" + Print(branch.Condition) + ") " + jump);
          break;
        case NodeType.SwitchInstruction:
          SwitchInstruction sw = (SwitchInstruction)statement;
          WriteLine("switch (" + Print(sw.Expression) + ")");
          WriteLine("{");
          // Case values are the target positions 0 to Count - 1, in order.
          for (int i = 0; i < sw.Targets.Count; i++) WriteLine("  case " + i + ": goto " + Label(sw.Targets[i]) + ";");
          WriteLine("}");
          break;
        default:
          // A statement kind with no form here is written as an empty statement.
          WriteLine(";");
          break;
      }
    }

    private string Print(LocalDeclaration declaration)
    {
      return declaration.InitialValue == null ? declaration.Name.Name : declaration.Name.Name + " = " + Print(declaration.InitialValue);
    }

    /// <summary>
    /// Higher binds tighter: 15 for every node not listed (locals, calls, members, literals), 14
    /// for unary and cast forms, 13 down to 6 for the binary operators in C# order; as shares 10
    /// with the relational operators.
    /// </summary>
    private static int Precedence(Expression e)
    {
      switch (e.NodeType)
      {
        case NodeType.Mul: case NodeType.Div: case NodeType.Rem: return 13;
        case NodeType.Add: case NodeType.Sub: return 12;
        case NodeType.Shl: case NodeType.Shr: return 11;
        case NodeType.Lt: case NodeType.Le: case NodeType.Gt: case NodeType.Ge: case NodeType.As: return 10;
        case NodeType.Eq: case NodeType.Ne: return 9;
        case NodeType.And: return 8;
        case NodeType.Xor: return 7;
        case NodeType.Or: return 6;
        case NodeType.Cast: case NodeType.Conv: case NodeType.Neg: case NodeType.Not: case NodeType.LogicalNot:
        case NodeType.Deref: case NodeType.AddressOf: return 14;
      }
      return 15;
    }

    private static string Operator(NodeType nodeType)
    {
      switch (nodeType)
      {
        case NodeType.Add: return "+";
        case NodeType.Sub: return "-";
        case NodeType.Mul: return "*";
        case NodeType.Div: return "/";
        case NodeType.Rem: return "%";
        case NodeType.And: return "&";
        case NodeType.Or: return "|";
        case NodeType.Xor: return "^";
        case NodeType.Shl: return "<<";
        case NodeType.Shr: return ">>";
        case NodeType.Eq: return "==";
        case NodeType.Ne: return "!=";
        case NodeType.Lt: return "<";
        case NodeType.Le: return "<=";
        case NodeType.Gt: return ">";
        case NodeType.Ge: return ">=";
        case NodeType.Neg: return "-";
        case NodeType.Not: return "~";
        case NodeType.LogicalNot: return "!";
        case NodeType.Deref: return "*";
        case NodeType.AddressOf: return "ref ";
      }
      return "";
    }

    /// <summary>
    /// Parenthesises e when it binds more loosely than its position needs: a + b has 12, below the
    /// 13 a product requires, so it prints as (a + b) * c.
    /// </summary>
    private string Print(Expression e, int precedence)
    {
      string text = Print(e);
      return Precedence(e) < precedence ? "(" + text + ")" : text;
    }

    /// <summary>
    /// A null list prints as empty, so a call with no operand list shows as f().
    /// </summary>
    private string Print(ExpressionList list)
    {
      List<string> parts = new List<string>();
      if (list != null)
        foreach (Expression e in list) parts.Add(Print(e));
      return string.Join(", ", parts);
    }

    private string Print(Expression e)
    {
      if (e == null) return "";
      switch (e.NodeType)
      {
        case NodeType.Local: return ((Local)e).Name.Name;
        case NodeType.Parameter: return ((Parameter)e).Name.Name;
        case NodeType.This: return "this";
        case NodeType.Literal: return Print((Literal)e);
        case NodeType.NamedArgument: return ((NamedArgument)e).Name.Name + " = " + Print(((NamedArgument)e).Value);
        case NodeType.MemberBinding:
          MemberBinding binding = (MemberBinding)e;
          // A static member has no target and is qualified with its declaring type's full name.
          if (binding.TargetObject == null) return binding.BoundMember.DeclaringType.FullName + "." + binding.BoundMember.Name.Name;
          // A calli callee binds the function pointer itself, so the call prints as the pointer
          // expression followed by its operands.
          if (binding.BoundMember is FunctionPointer) return Print(binding.TargetObject, 15);
          return Print(binding.TargetObject, 15) + "." + binding.BoundMember.Name.Name;
        case NodeType.Call:
        case NodeType.Callvirt:
        case NodeType.Calli:
          MemberBinding callee = ((MethodCall)e).Callee as MemberBinding;
          string called = Print(((MethodCall)e).Callee);
          // A constructor called on this is the chained this(...) or base(...) call.
          if (callee != null && callee.TargetObject is This && callee.BoundMember.Name.Name == ".ctor")
            called = callee.TargetObject.Type == callee.BoundMember.DeclaringType ? "this" : "base";
          return called + "(" + Print(((MethodCall)e).Operands) + ")";
        case NodeType.Construct: return "new " + e.Type.FullName + "(" + Print(((Construct)e).Operands) + ")";
        case NodeType.ConstructArray: return "new " + ((ConstructArray)e).ElementType.FullName + "[" + Print(((ConstructArray)e).Size) + "]";
        case NodeType.Indexer: return Print(((Indexer)e).Object, 15) + "[" + Print(((Indexer)e).Index) + "]";
        case NodeType.Intrinsic: return ((Intrinsic)e).Name + "(" + Print(((Intrinsic)e).Operands) + ")";
        case NodeType.AnonymousNestedFunction: return "delegate { ... }";
      }
      UnaryExpression unary = e as UnaryExpression;
      if (unary != null)
      {
        switch (e.NodeType)
        {
          case NodeType.Cast:
          // Cast and Conv need 14 from their operand, so (int)(a + b) keeps its parentheses while
          // (int)x does not.
          case NodeType.Conv: return "(" + e.Type.FullName + ")" + Print(unary.Operand, 14);
          // The operand needs 11, one above as itself, so a < b used with as prints as (a < b) as
          // T.
          case NodeType.As: return Print(unary.Operand, 11) + " as " + e.Type.FullName;
          // Array length reads as a .Length member.
          case NodeType.Ldlen: return Print(unary.Operand, 15) + ".Length";
        }
        // Remaining unary nodes take their operator as a prefix; AddressOf prints as ref x and
        // Deref as *p.
        return Operator(e.NodeType) + Print(unary.Operand, 14);
      }
      // Every node kind not handled above is cast to BinaryExpression, so it must be one.
      BinaryExpression binary = (BinaryExpression)e;
      int p = Precedence(e);
      // The right operand needs p + 1, so operators print left-associative: (a - b) - c prints as
      // a - b - c, while a - (b - c) keeps its parentheses.
      return Print(binary.Operand1, p) + " " + Operator(e.NodeType) + " " + Print(binary.Operand2, p + 1);
    }

    private static string Print(Literal literal)
    {
      object value = literal.Value;
      // A null value of a struct, enum or type parameter type is that type's default, as an
      // initobj store produces; any other null is the null reference.
      if (value == null)
        return literal.Type is Struct || literal.Type is EnumNode || literal.Type is TypeParameter ? "default(" + literal.Type.FullName + ")" : "null";
      if (value is string) return Quote((string)value, '"');
      if (value is char) return Quote(value.ToString(), '\'');
      if (value is bool) return (bool)value ? "true" : "false";
      if (value is TypeNode) return "typeof(" + ((TypeNode)value).FullName + ")";
      if (value is Member) return ((Member)value).FullName;
      // Numbers use the invariant culture, so 1.5 never prints with a comma.
      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the quote of the kind passed is escaped, so a ' inside a string literal stays bare.
    /// </summary>
    private static string Quote(string text, char quote)
    {
      StringBuilder sb = new StringBuilder().Append(quote);
      foreach (char c in text)
      {
        switch (c)
        {
          case '\\': sb.Append("\\\\"); break;
          case '\n': sb.Append("\\n"); break;
          case '\r': sb.Append("\\r"); break;
          case '\t': sb.Append("\\t"); break;
          case '\0': sb.Append("\\0"); break;
          default:
            if (c == quote) sb.Append('\\').Append(c);
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
            break;
        }
      }
      return sb.Append(quote).ToString();
    }
  }
}
