/*
 * Performs a read-only, depth-first walk of a compiler's node tree, starting from a module or any
 * single node. Visit turns each node into a call to a virtual handler or an inline case, and those
 * handlers call Visit again on child expressions and blocks. From a module the walk reaches every
 * type, recurses into nested types, and enters each method body; below that, statements and
 * expressions are reached only through Visit. Subclasses override handlers to observe nodes in the
 * child order fixed here. The visitor has no fields, so calls share no state.
 */
using System;
using System.Collections.Generic;

namespace System.Compiler
{
  /// <summary>
  /// Walks a module, its types and their methods' bodies: Visit dispatches on NodeType, and each
  /// VisitX visits the node's children and returns the node.
  /// </summary>
  public class StandardVisitor
  {
    public virtual Node Visit(Node node)
    {
      // Returning null for null lets handlers pass optional children, such as a missing
      // FalseBlock, Finally or return value, without checking them first.
      if (node == null) return null;
      switch (node.NodeType)
      {
        case NodeType.Module:
        // An Assembly node is routed to the module handler and cast to Module.
        case NodeType.Assembly: return this.VisitModule((Module)node);
        case NodeType.Method: return this.VisitMethod((Method)node);
        case NodeType.Block: return this.VisitBlock((Block)node);
        case NodeType.Local: return this.VisitLocal((Local)node);
        case NodeType.Branch: return this.VisitBranch((Branch)node);
        case NodeType.SwitchInstruction: return this.VisitSwitchInstruction((SwitchInstruction)node);
        case NodeType.AnonymousNestedFunction: return this.VisitAnonymousNestedFunction((AnonymousNestedFunction)node);
        case NodeType.If: return this.VisitIf((If)node);
        case NodeType.While: return this.VisitWhile((While)node);
        case NodeType.DoWhile: return this.VisitDoWhile((DoWhile)node);
        case NodeType.Return: return this.VisitReturn((Return)node);
        case NodeType.Throw: return this.VisitThrow((Throw)node);
        case NodeType.Try: return this.VisitTry((Try)node);
        case NodeType.AssignmentStatement: return this.VisitAssignmentStatement((AssignmentStatement)node);
        case NodeType.LocalDeclarationsStatement: return this.VisitLocalDeclarationsStatement((LocalDeclarationsStatement)node);
        // LocalDeclaration, Catch, NamedArgument, ConstructArray, Indexer and Intrinsic are
        // handled inline with no virtual handler, so a subclass can intercept them only by
        // overriding Visit itself.
        case NodeType.LocalDeclaration: this.Visit(((LocalDeclaration)node).InitialValue); return node;
        case NodeType.ExpressionStatement: return this.VisitExpressionStatement((ExpressionStatement)node);
        case NodeType.Call:
        case NodeType.Callvirt:
        case NodeType.Calli: return this.VisitMethodCall((MethodCall)node);
        case NodeType.Construct: return this.VisitConstruct((Construct)node);
        case NodeType.MemberBinding: return this.VisitMemberBinding((MemberBinding)node);
        case NodeType.Catch: this.VisitBlock(((Catch)node).Block); return node;
        case NodeType.NamedArgument: this.Visit(((NamedArgument)node).Value); return node;
        // Only Size is visited for an array construction.
        case NodeType.ConstructArray: this.Visit(((ConstructArray)node).Size); return node;
        case NodeType.Indexer:
          this.Visit(((Indexer)node).Object);
          this.Visit(((Indexer)node).Index);
          return node;
        case NodeType.Intrinsic: this.VisitExpressionList(((Intrinsic)node).Operands); return node;
      }
      // Node types not listed above fall through here: unary and binary expressions get their
      // operands visited, and any other node is returned untouched as a leaf.
      UnaryExpression unary = node as UnaryExpression;
      if (unary != null) this.Visit(unary.Operand);
      BinaryExpression binary = node as BinaryExpression;
      if (binary != null)
      {
        this.Visit(binary.Operand1);
        this.Visit(binary.Operand2);
      }
      return node;
    }

    public virtual Module VisitModule(Module module)
    {
      // Types are walked through the private VisitType rather than Visit, so no override hook
      // exists for a type itself.
      foreach (TypeNode type in module.Types) this.VisitType(type);
      return module;
    }

    private void VisitType(TypeNode type)
    {
      foreach (Member member in type.Members)
      {
        // Nested types recurse; members that are neither a type nor a method are skipped.
        if (member is TypeNode) this.VisitType((TypeNode)member);
        else if (member is Method) this.VisitMethod((Method)member);
      }
    }

    public virtual Method VisitMethod(Method method)
    {
      // A method without a body is returned without descending into it.
      if (method.Body != null) this.VisitBlock(method.Body);
      return method;
    }

    public virtual Block VisitBlock(Block block)
    {
      if (block != null) this.VisitStatementList(block.Statements);
      return block;
    }

    public virtual StatementList VisitStatementList(StatementList statements)
    {
      for (int i = 0; i < statements.Count; i++) this.Visit(statements[i]);
      return statements;
    }

    private void VisitExpressionList(ExpressionList expressions)
    {
      // A null operand list is treated as empty.
      if (expressions == null) return;
      for (int i = 0; i < expressions.Count; i++) this.Visit(expressions[i]);
    }

    public virtual Expression VisitLocal(Local local)
    {
      // Locals are leaves, so this override sees every use of a local, including assignment
      // targets.
      return local;
    }

    public virtual Statement VisitBranch(Branch branch)
    {
      // Only the condition is visited; the branch's destination is not followed from here.
      this.Visit(branch.Condition);
      return branch;
    }

    public virtual Statement VisitSwitchInstruction(SwitchInstruction switchInstruction)
    {
      this.Visit(switchInstruction.Expression);
      return switchInstruction;
    }

    public virtual Expression VisitAnonymousNestedFunction(AnonymousNestedFunction func)
    {
      this.VisitBlock(func.Body);
      return func;
    }

    public virtual Statement VisitIf(If If)
    {
      this.Visit(If.Condition);
      this.VisitBlock(If.TrueBlock);
      this.VisitBlock(If.FalseBlock);
      return If;
    }

    public virtual Statement VisitWhile(While While)
    {
      this.Visit(While.Condition);
      this.VisitBlock(While.Body);
      return While;
    }

    public virtual Statement VisitDoWhile(DoWhile doWhile)
    {
      // The body is visited before the condition, in the same order the loop runs them.
      this.VisitBlock(doWhile.Body);
      this.Visit(doWhile.Condition);
      return doWhile;
    }

    public virtual Statement VisitReturn(Return Return)
    {
      this.Visit(Return.Expression);
      return Return;
    }

    public virtual Statement VisitThrow(Throw Throw)
    {
      this.Visit(Throw.Expression);
      return Throw;
    }

    public virtual Statement VisitTry(Try Try)
    {
      this.VisitBlock(Try.TryBlock);
      // Catch clauses go through Visit and reach the inline Catch case, which visits only the
      // clause's Block.
      foreach (Catch c in Try.Catchers) this.Visit(c);
      this.VisitBlock(Try.Finally);
      return Try;
    }

    /// <summary>
    /// The target is visited before the source, so a local assigned here is seen first as the
    /// target.
    /// </summary>
    public virtual Statement VisitAssignmentStatement(AssignmentStatement assignment)
    {
      this.Visit(assignment.Target);
      this.Visit(assignment.Source);
      return assignment;
    }

    public virtual Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations)
    {
      // Each declaration reaches the inline LocalDeclaration case, which visits its InitialValue
      // but not the declared local itself.
      foreach (LocalDeclaration declaration in localDeclarations.Declarations) this.Visit(declaration);
      return localDeclarations;
    }

    public virtual Statement VisitExpressionStatement(ExpressionStatement statement)
    {
      this.Visit(statement.Expression);
      return statement;
    }

    public virtual Expression VisitMethodCall(MethodCall call)
    {
      // The callee is visited before the arguments; when it is a member binding, its target object
      // is visited ahead of any operand.
      this.Visit(call.Callee);
      this.VisitExpressionList(call.Operands);
      return call;
    }

    public virtual Expression VisitConstruct(Construct cons)
    {
      this.Visit(cons.Constructor);
      this.VisitExpressionList(cons.Operands);
      return cons;
    }

    public virtual Expression VisitMemberBinding(MemberBinding memberBinding)
    {
      this.Visit(memberBinding.TargetObject);
      return memberBinding;
    }
  }

  /// <summary>
  /// The same walk under the name the decompiler's parts use.
  /// </summary>
  public class BaseRewritingVisitor : StandardVisitor { }
}
