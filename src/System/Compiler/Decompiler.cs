using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using Emit = System.Reflection.Emit;

namespace System.Compiler
{
  /// <summary>
  /// Gives every method that has IL a Body: statements and expressions from the evaluation stack,
  /// protected regions as Try, loops as While and DoWhile, forward branches over a self-contained
  /// part as If; what does not fit stays as Branch and SwitchInstruction to its blocks. Locals are
  /// then declared and named by LocalDeclarationGenerator.
  /// </summary>
  public class Decompiler : BaseRewritingVisitor
  {
    /// <summary>
    /// Parent block of each block in the current method's tree, null for the body itself; filled by
    /// Register, read by ContainingBlock.
    /// </summary>
    private Dictionary<Block, Block> containingBlocks = new Dictionary<Block, Block>();
    /// <summary>
    /// Statement owning each block: the If, While, DoWhile or Try it belongs to, or the block
    /// itself when it sits directly in a statement list.
    /// </summary>
    private Dictionary<Block, Statement> containingStatements = new Dictionary<Block, Statement>();
    private Ir2TextPreprocessor preprocessor = new Ir2TextPreprocessor();

    public Decompiler() { }

    public override Method VisitMethod(Method method)
    {
      // A method that already has a body, or has no IL, is returned untouched, so visiting it
      // again does not rebuild it.
      if (method.Body != null || method.Instructions.Count == 0) return method;
      // The maps are per method; clearing them stops ContainingBlock answering for blocks of a
      // method visited earlier.
      containingBlocks.Clear();
      containingStatements.Clear();
      method.Body = new MethodDecompiler(method).Build();
      // Containment is registered before LocalDeclarationGenerator runs, because that generator
      // receives this instance and its maps must already describe the new body.
      Register(method.Body, null, null);
      preprocessor.VisitMethod(method);
      new LocalDeclarationGenerator(this).VisitMethod(method, preprocessor.BranchTargetBlocks);
      return method;
    }

    public Block ContainingBlock(Block block)
    {
      Block result;
      // Null, or a block outside the current tree, yields null, the same answer as for the body
      // itself.
      return block != null && containingBlocks.TryGetValue(block, out result) ? result : null;
    }

    public Statement ContainingStatement(Block block)
    {
      Statement result;
      return block != null && containingStatements.TryGetValue(block, out result) ? result : null;
    }

    private void Register(Block block, Block parent, Statement statement)
    {
      if (block == null) return;
      containingBlocks[block] = parent;
      containingStatements[block] = statement;
      // Only nested blocks and the blocks of structured statements are descended into; Branch and
      // SwitchInstruction targets are not followed.
      foreach (Statement s in block.Statements)
      {
        switch (s.NodeType)
        {
          case NodeType.Block: Register((Block)s, block, s); break;
          case NodeType.If: Register(((If)s).TrueBlock, block, s); Register(((If)s).FalseBlock, block, s); break;
          case NodeType.While: Register(((While)s).Body, block, s); break;
          case NodeType.DoWhile: Register(((DoWhile)s).Body, block, s); break;
          case NodeType.Try:
            Try t = (Try)s;
            Register(t.TryBlock, block, s);
            // Each catch block is registered under the Try itself; there is no separate entry for
            // the Catch.
            foreach (Catch c in t.Catchers) Register(c.Block, block, s);
            Register(t.Finally, block, s);
            break;
        }
      }
    }
  }

  internal class MethodDecompiler
  {
    /// <summary>
    /// One run of instructions between block starts: Start is its IL offset, First and Last are
    /// inclusive indices into code, Block receives its statements, EntryStack holds the values it
    /// starts with, and Referrers lists the indices of blocks that jump to it explicitly.
    /// </summary>
    private class BasicBlock
    {
      internal int Start;
      internal int First;
      internal int Last;
      internal Block Block = new Block();
      internal Expression[] EntryStack;
      internal List<int> Referrers = new List<int>();
    }

    /// <summary>
    /// All clauses over one protected range: TryStart and TryEnd bound the protected code, End is
    /// the furthest handler end and so the offset after the whole construct, and Done keeps
    /// BuildRange from building it twice.
    /// </summary>
    private class TryGroup
    {
      internal int TryStart;
      internal int TryEnd;
      internal int End;
      internal bool Done;
      internal List<ExceptionRegion> Clauses = new List<ExceptionRegion>();
    }

    private Method method;
    private List<Instruction> code = new List<Instruction>();
    private LocalList locals;
    private List<BasicBlock> blocks = new List<BasicBlock>();
    /// <summary>
    /// IL offset of each block start to that block's index.
    /// </summary>
    private Dictionary<int, int> blockAt = new Dictionary<int, int>();
    /// <summary>
    /// Block node back to its index, for resolving branch targets.
    /// </summary>
    private Dictionary<Block, int> indexOf = new Dictionary<Block, int>();
    private List<TryGroup> tries = new List<TryGroup>();
    /// <summary>
    /// Exception local by handler offset; the catch clause and the value on the handler's entry
    /// stack share it.
    /// </summary>
    private Dictionary<int, Local> exceptionLocals = new Dictionary<int, Local>();
    /// <summary>
    /// Counter naming stack0, stack1 and so on across the method.
    /// </summary>
    private int stackLocals;
    /// <summary>
    /// Indices in code of the instructions Simulate skips.
    /// </summary>
    private HashSet<int> elided = new HashSet<int>();
    private List<Expression> stack = new List<Expression>();
    private This thisNode;
    private int codeEnd;
    /// <summary>
    /// Counter naming temp0, temp1 and so on for dup.
    /// </summary>
    private int temps;
    private BasicBlock current;

    internal MethodDecompiler(Method method)
    {
      this.method = method;
      // _Locals carries the local list and _Try is region bookkeeping; neither is simulated, so
      // code holds only real instructions.
      foreach (Instruction i in method.Instructions)
        if (i.OpCode == OpCode._Locals) locals = (LocalList)i.Value;
        else if (i.OpCode != OpCode._Try) code.Add(i);
      // Only instance methods have a this, which shifts IL argument numbers by one.
      if (!method.IsStatic) thisNode = new This(method.DeclaringType);
    }

    internal Block Build()
    {
      Instruction lastInstruction = code[code.Count - 1];
      // One past the last instruction's offset; it bounds the final block and is the fall-through
      // successor of the last block.
      codeEnd = lastInstruction.Offset + 1;
      SortedSet<int> starts = new SortedSet<int>();
      starts.Add(0);
      for (int k = 0; k < code.Count; k++)
      {
        Instruction i = code[k];
        Emit.OpCode op = Reader.GetOpCode(i.OpCode);
        int next = k + 1 < code.Count ? code[k + 1].Offset : codeEnd;
        // Branch targets and every switch target open a block.
        if (i.Value is int && (op.OperandType == Emit.OperandType.InlineBrTarget || op.OperandType == Emit.OperandType.ShortInlineBrTarget))
          starts.Add((int)i.Value);
        if (i.Value is int[])
          foreach (int t in (int[])i.Value) starts.Add(t);
        // The instruction after a jump, return or throw also opens a block, so such an instruction
        // can only be the last of its block.
        if (op.FlowControl == Emit.FlowControl.Branch || op.FlowControl == Emit.FlowControl.Cond_Branch || op.FlowControl == Emit.FlowControl.Return || op.FlowControl == Emit.FlowControl.Throw)
          starts.Add(next);
      }
      // Try, handler and filter edges open blocks so every region begins and ends on a block
      // boundary.
      foreach (ExceptionRegion r in method.exceptionRegions)
      {
        starts.Add(r.TryOffset);
        starts.Add(r.TryOffset + r.TryLength);
        starts.Add(r.HandlerOffset);
        starts.Add(r.HandlerOffset + r.HandlerLength);
        if (r.Kind == ExceptionRegionKind.Filter) starts.Add(r.FilterOffset);
      }
      int first = 0;
      foreach (int start in starts)
      {
        // Offsets at or past the end of the code, such as a region that ends the method, form no
        // block.
        if (start >= codeEnd) break;
        BasicBlock bb = new BasicBlock();
        bb.Start = start;
        while (first < code.Count && code[first].Offset < start) first++;
        bb.First = first;
        blockAt[start] = blocks.Count;
        indexOf[bb.Block] = blocks.Count;
        blocks.Add(bb);
      }
      for (int b = 0; b < blocks.Count; b++)
        blocks[b].Last = b + 1 < blocks.Count ? blocks[b + 1].First - 1 : code.Count - 1;
      foreach (ExceptionRegion r in method.exceptionRegions)
      {
        // Clauses over the same protected range join one group: a try with two catches and a
        // finally is one TryGroup of three clauses.
        TryGroup g = tries.Find(x => x.TryStart == r.TryOffset && x.TryEnd == r.TryOffset + r.TryLength);
        if (g == null)
        {
          g = new TryGroup();
          g.TryStart = r.TryOffset;
          g.TryEnd = r.TryOffset + r.TryLength;
          tries.Add(g);
        }
        g.Clauses.Add(r);
        // End takes the furthest handler end, so a finally placed after the catches sets it.
        g.End = Math.Max(g.End, r.HandlerOffset + r.HandlerLength);
        if (r.Kind == ExceptionRegionKind.Catch || r.Kind == ExceptionRegionKind.Filter)
        {
          TypeNode type = r.Kind == ExceptionRegionKind.Catch ? method.reader.GetType(r.CatchType, new GenericContext()) : SystemTypes.Get(PrimitiveTypeCode.Object);
          Local ex = new Local(new Identifier("ex"), type);
          exceptionLocals[r.HandlerOffset] = ex;
          // A catch or filter is entered with the exception on the stack; seeding the entry stack
          // with ex makes the handler's first stloc or pop consume that local.
          blocks[blockAt[r.HandlerOffset]].EntryStack = new Expression[] { ex };
          // Filter code is entered with the exception too and shares the same local.
          if (r.Kind == ExceptionRegionKind.Filter) blocks[blockAt[r.FilterOffset]].EntryStack = new Expression[] { ex };
        }
      }
      ElideTemporaries();
      // Blocks are simulated in offset order; a block's entry stack is whatever an earlier block
      // spilled into it.
      for (int b = 0; b < blocks.Count; b++) Simulate(b);
      return BuildRange(0, blocks.Count);
    }

    /// <summary>
    /// The slot of a local that the instruction loads (ldloc, ldloca) or stores (stloc); -1 for
    /// another instruction.
    /// </summary>
    private static int LocalSlot(Instruction i, out bool isStore)
    {
      // Ldloc_0 to Ldloc_3 and Stloc_0 to Stloc_3 are consecutive opcode values, so the slot is
      // the distance from the first of each run.
      ILOpCode op = (ILOpCode)(int)i.OpCode;
      isStore = op == ILOpCode.Stloc_0 || op == ILOpCode.Stloc_1 || op == ILOpCode.Stloc_2 || op == ILOpCode.Stloc_3 || op == ILOpCode.Stloc_s || op == ILOpCode.Stloc;
      if (op >= ILOpCode.Ldloc_0 && op <= ILOpCode.Ldloc_3) return op - ILOpCode.Ldloc_0;
      if (op >= ILOpCode.Stloc_0 && op <= ILOpCode.Stloc_3) return op - ILOpCode.Stloc_0;
      // Address loads count as loads here; the long forms carry the slot as their operand.
      if (isStore || op == ILOpCode.Ldloc_s || op == ILOpCode.Ldloc || op == ILOpCode.Ldloca_s || op == ILOpCode.Ldloca) return (int)i.Value;
      return -1;
    }

    /// <summary>
    /// A temporary of the compiler (as a debug build keeps a condition in) that is stored once and
    /// loaded once, right after the store in the same block: its value stays on the stack.
    /// </summary>
    private void ElideTemporaries()
    {
      // Counts cover the whole method, so a temporary used anywhere else is left alone.
      int[] loads = new int[locals.Count], stores = new int[locals.Count];
      bool isStore;
      foreach (Instruction i in code)
      {
        int slot = LocalSlot(i, out isStore);
        if (slot >= 0)
        {
          if (isStore) stores[slot]++;
          else loads[slot]++;
        }
      }
      for (int k = 0; k + 1 < code.Count; k++)
      {
        bool nextIsStore;
        int slot = LocalSlot(code[k], out isStore);
        // The pair is removed only when the load directly follows the store, loads the value
        // rather than its address, and does not begin a block, so no branch can arrive there
        // expecting the local. Example: stloc.1; ldloc.1; brfalse L, with temporary slot 1 used
        // only there, leaves the condition on the stack for brfalse.
        if (isStore && locals[slot].IsTemporary && stores[slot] == 1 && loads[slot] == 1 && LocalSlot(code[k + 1], out nextIsStore) == slot && !nextIsStore
          && (ILOpCode)(int)code[k + 1].OpCode != ILOpCode.Ldloca && (ILOpCode)(int)code[k + 1].OpCode != ILOpCode.Ldloca_s && !blockAt.ContainsKey(code[k + 1].Offset))
        {
          elided.Add(k);
          elided.Add(k + 1);
        }
      }
    }

    private Expression Pop()
    {
      Expression e = stack[stack.Count - 1];
      stack.RemoveAt(stack.Count - 1);
      return e;
    }

    private void Push(Expression e, Instruction i)
    {
      // Locals, parameters and this are shared nodes reused for every use, so only freshly made
      // expressions take the instruction's source context.
      if (e.NodeType != NodeType.Local && e.NodeType != NodeType.Parameter && e.NodeType != NodeType.This)
        e.SourceContext = i.SourceContext;
      stack.Add(e);
    }

    private void Add(Statement s, Instruction i)
    {
      s.SourceContext = i.SourceContext;
      current.Block.Statements.Add(s);
    }

    private ExpressionList PopArguments(int count)
    {
      ExpressionList list = new ExpressionList();
      // Arguments are pushed left to right, so each pop goes to the front: a stack of a, b, c
      // gives the list [a, b, c].
      for (int k = 0; k < count; k++) list.Insert(0, Pop());
      return list;
    }

    private static TypeNode Primitive(PrimitiveTypeCode code)
    {
      return SystemTypes.Get(code);
    }

    private Expression Argument(int n)
    {
      if (thisNode != null)
      {
        // In an instance method IL argument 0 is this and argument n is parameter n - 1.
        if (n == 0) return thisNode;
        n--;
      }
      return method.Parameters[n];
    }

    private static Expression StripAddress(Expression e)
    {
      UnaryExpression u = e as UnaryExpression;
      // A receiver loaded by address, as in ldloca s; call, is shown as s itself.
      return u != null && u.NodeType == NodeType.AddressOf ? u.Operand : e;
    }

    private static TypeNode ElementOf(TypeNode type)
    {
      ConstructedType constructed = type as ConstructedType;
      // A type that is not a constructed type gives object as its element type.
      return constructed != null ? constructed.ElementType : Primitive(PrimitiveTypeCode.Object);
    }

    private static Expression Deref(Expression address)
    {
      UnaryExpression u = address as UnaryExpression;
      // Dereferencing an address-of cancels out, so *(&x) is x.
      if (u != null && u.NodeType == NodeType.AddressOf) return u.Operand;
      return new UnaryExpression(NodeType.Deref, address, ElementOf(address.Type));
    }

    private Block Target(int offset)
    {
      return blocks[blockAt[offset]].Block;
    }

    private void SetEntry(int offset, Expression[] entry)
    {
      int b;
      // The first stack given to a block is kept; later ones leave it unchanged.
      if (blockAt.TryGetValue(offset, out b) && blocks[b].EntryStack == null) blocks[b].EntryStack = entry;
    }

    /// <summary>
    /// Values still on the stack at the end of a block go through stack locals, which the
    /// successors start with; a successor that another block already spilled into keeps its locals.
    /// </summary>
    private void Spill(Instruction i, List<int> successors)
    {
      if (stack.Count == 0) return;
      Expression[] entry = null;
      foreach (int s in successors)
      {
        int b;
        // A successor that already has an entry stack of the same depth lends its locals, so every
        // predecessor writes the same variables. Example: in c ? x : y the first arm creates
        // stack0 = x and gives stack0 to the join block; the second arm finds stack0 there and
        // writes stack0 = y.
        if (blockAt.TryGetValue(s, out b) && blocks[b].EntryStack != null && blocks[b].EntryStack.Length == stack.Count) entry = blocks[b].EntryStack;
      }
      if (entry == null)
      {
        entry = new Expression[stack.Count];
        for (int d = 0; d < stack.Count; d++)
          entry[d] = new Local(new Identifier("stack" + stackLocals++), stack[d].Type ?? Primitive(PrimitiveTypeCode.Object));
      }
      for (int d = 0; d < stack.Count; d++)
        if (stack[d] != entry[d]) Add(new AssignmentStatement(entry[d], Coerce(stack[d], entry[d].Type)), i);
      stack.Clear();
      // Only successors without an entry stack take this one.
      foreach (int s in successors) SetEntry(s, entry);
    }

    private void AddBranch(Statement branch, Instruction i, List<int> targets, bool fallsThrough, int next)
    {
      List<int> successors = new List<int>(targets);
      if (fallsThrough) successors.Add(next);
      // Spilling first places the stack-local assignments before the jump, so they run on every
      // outgoing path.
      Spill(i, successors);
      Add(branch, i);
      // Referrers record explicit jumps only, not the fall-through edge; BuildRange reads them in
      // SelfContained and its loop tests.
      foreach (int t in targets) blocks[blockAt[t]].Referrers.Add(blockAt[current.Start]);
    }

    private void Simulate(int b)
    {
      current = blocks[b];
      // Each block starts from its own entry stack alone, never from the values left by the block
      // simulated before it.
      stack.Clear();
      if (current.EntryStack != null) stack.AddRange(current.EntryStack);
      for (int k = current.First; k <= current.Last; k++)
      {
        Instruction i = code[k];
        int next = k + 1 < code.Count ? code[k + 1].Offset : codeEnd;
        if (elided.Contains(k)) continue;
        // True means the block ended in a jump, return or throw that already dealt with its stack.
        if (Step(i, next)) return;
      }
      // A block that runs into the next spills toward the next block's start, or toward codeEnd
      // for the last one.
      Spill(code[current.Last], new List<int> { b + 1 < blocks.Count ? blocks[b + 1].Start : codeEnd });
    }

    /// <summary>
    /// Turns one instruction into stack values and statements; true when it ends the block.
    /// </summary>
    private bool Step(Instruction i, int next)
    {
      ILOpCode op = (ILOpCode)(int)i.OpCode;
      Emit.OpCode emit = Reader.GetOpCode(i.OpCode);
      string name = emit.Name;
      Expression a, b;
      switch (op)
      {
        // Prefixes, nop and break add nothing; endfinally needs no statement because the end of
        // the Finally block already marks it.
        case ILOpCode.Nop: case ILOpCode.Break: case ILOpCode.Endfinally:
        case ILOpCode.Constrained: case ILOpCode.Volatile: case ILOpCode.Unaligned: case ILOpCode.Tail: case ILOpCode.Readonly:
          return false;
        case ILOpCode.Ldarg_0: case ILOpCode.Ldarg_1: case ILOpCode.Ldarg_2: case ILOpCode.Ldarg_3:
          Push(Argument(op - ILOpCode.Ldarg_0), i); return false;
        case ILOpCode.Ldarg_s: case ILOpCode.Ldarg: Push(Argument((int)i.Value), i); return false;
        case ILOpCode.Ldarga_s: case ILOpCode.Ldarga:
          a = Argument((int)i.Value);
          Push(new UnaryExpression(NodeType.AddressOf, a, a.Type.GetReferenceType()), i);
          return false;
        case ILOpCode.Starg_s: case ILOpCode.Starg: Store(Argument((int)i.Value), i); return false;
        case ILOpCode.Ldloc_0: case ILOpCode.Ldloc_1: case ILOpCode.Ldloc_2: case ILOpCode.Ldloc_3:
          Push(locals[op - ILOpCode.Ldloc_0], i); return false;
        case ILOpCode.Ldloc_s: case ILOpCode.Ldloc: Push(locals[(int)i.Value], i); return false;
        case ILOpCode.Ldloca_s: case ILOpCode.Ldloca:
          a = locals[(int)i.Value];
          Push(new UnaryExpression(NodeType.AddressOf, a, a.Type.GetReferenceType()), i);
          return false;
        case ILOpCode.Stloc_0: case ILOpCode.Stloc_1: case ILOpCode.Stloc_2: case ILOpCode.Stloc_3:
          Store(locals[op - ILOpCode.Stloc_0], i); return false;
        case ILOpCode.Stloc_s: case ILOpCode.Stloc: Store(locals[(int)i.Value], i); return false;
        case ILOpCode.Ldnull: Push(new Literal(null, Primitive(PrimitiveTypeCode.Object)), i); return false;
        case ILOpCode.Ldc_i4_m1: case ILOpCode.Ldc_i4_0: case ILOpCode.Ldc_i4_1: case ILOpCode.Ldc_i4_2: case ILOpCode.Ldc_i4_3:
        case ILOpCode.Ldc_i4_4: case ILOpCode.Ldc_i4_5: case ILOpCode.Ldc_i4_6: case ILOpCode.Ldc_i4_7: case ILOpCode.Ldc_i4_8:
          // Ldc_i4_m1 sits one below Ldc_i4_0, so the subtraction yields -1 through 8.
          Push(new Literal((int)op - (int)ILOpCode.Ldc_i4_0, Primitive(PrimitiveTypeCode.Int32)), i); return false;
        case ILOpCode.Ldc_i4_s: case ILOpCode.Ldc_i4: Push(new Literal(i.Value, Primitive(PrimitiveTypeCode.Int32)), i); return false;
        case ILOpCode.Ldc_i8: Push(new Literal(i.Value, Primitive(PrimitiveTypeCode.Int64)), i); return false;
        case ILOpCode.Ldc_r4: Push(new Literal(i.Value, Primitive(PrimitiveTypeCode.Single)), i); return false;
        case ILOpCode.Ldc_r8: Push(new Literal(i.Value, Primitive(PrimitiveTypeCode.Double)), i); return false;
        case ILOpCode.Ldstr: Push(new Literal(i.Value, Primitive(PrimitiveTypeCode.String)), i); return false;
        // The handle type follows the token: type, field, or otherwise method.
        case ILOpCode.Ldtoken: Push(new Literal(i.Value, SystemTypes.GetType(i.Value is TypeNode ? "RuntimeTypeHandle" : i.Value is Field ? "RuntimeFieldHandle" : "RuntimeMethodHandle")), i); return false;
        case ILOpCode.Dup:
          a = Pop();
          // An expression other than a local, parameter, this or literal is stored once into tempN
          // and both stack copies refer to it, so it appears only once in the output.
          if (a.NodeType != NodeType.Local && a.NodeType != NodeType.Parameter && a.NodeType != NodeType.This && a.NodeType != NodeType.Literal)
          {
            Local temp = new Local(new Identifier("temp" + temps++), a.Type ?? Primitive(PrimitiveTypeCode.Object));
            Add(new AssignmentStatement(temp, a), i);
            a = temp;
          }
          stack.Add(a);
          stack.Add(a);
          return false;
        case ILOpCode.Pop:
          a = Pop();
          // A discarded value is kept as a statement only when it is a call, construction or
          // intrinsic; any other dropped value vanishes.
          if (a is MethodCall || a is Construct || a is Intrinsic) Add(new ExpressionStatement(a), i);
          return false;
        case ILOpCode.Call: case ILOpCode.Callvirt: AddCall(i, op == ILOpCode.Callvirt ? NodeType.Callvirt : NodeType.Call); return false;
        case ILOpCode.Calli:
          FunctionPointer fp = (FunctionPointer)i.Value;
          a = Pop();
          // The function pointer is on top, above the arguments, and an instance signature counts
          // its receiver as one more argument.
          ExpressionList operands = PopArguments(fp.ParameterTypes.Count + (fp.HasThis ? 1 : 0));
          MethodCall calli = new MethodCall(new MemberBinding(a, fp, fp.ReturnType), operands, NodeType.Calli);
          calli.Type = fp.ReturnType;
          if (fp.ReturnType.FullName == "System.Void") Add(new ExpressionStatement(calli), i);
          else Push(calli, i);
          return false;
        case ILOpCode.Newobj:
          Method constructor = (Method)i.Value;
          ExpressionList arguments = PopArguments(constructor.Parameters.Count);
          UseEnumValues(arguments, constructor);
          Push(new Construct(new MemberBinding(null, constructor, constructor.DeclaringType), arguments, constructor.DeclaringType), i);
          return false;
        case ILOpCode.Ret:
          // A void method, or a ret that finds nothing on the stack, gives return; a value is
          // coerced, so returning 1 from a bool method reads true.
          Add(new Return(method.ReturnType.FullName == "System.Void" || stack.Count == 0 ? null : Coerce(Pop(), method.ReturnType)), i);
          return true;
        case ILOpCode.Throw: Add(new Throw(Pop()), i); return true;
        case ILOpCode.Rethrow: Add(new Throw(null), i); return true;
        case ILOpCode.Br_s: case ILOpCode.Br: case ILOpCode.Leave_s: case ILOpCode.Leave:
          // Leave is handled like br; when it goes to the code after its try, RemoveLeave later
          // drops it.
          AddBranch(new Branch(null, Target((int)i.Value)), i, new List<int> { (int)i.Value }, false, next);
          return true;
        case ILOpCode.Brfalse_s: case ILOpCode.Brfalse: case ILOpCode.Brtrue_s: case ILOpCode.Brtrue:
          a = Truth(Pop());
          // brfalse x becomes the negated truth test: x == null for a reference, x == 0 for a
          // number, !b for a bool.
          if (op == ILOpCode.Brfalse || op == ILOpCode.Brfalse_s) a = Negate(a);
          AddBranch(new Branch(a, Target((int)i.Value)), i, new List<int> { (int)i.Value }, true, next);
          return true;
        case ILOpCode.Beq_s: case ILOpCode.Beq: case ILOpCode.Bne_un_s: case ILOpCode.Bne_un:
        case ILOpCode.Bge_s: case ILOpCode.Bge: case ILOpCode.Bge_un_s: case ILOpCode.Bge_un:
        case ILOpCode.Bgt_s: case ILOpCode.Bgt: case ILOpCode.Bgt_un_s: case ILOpCode.Bgt_un:
        case ILOpCode.Ble_s: case ILOpCode.Ble: case ILOpCode.Ble_un_s: case ILOpCode.Ble_un:
        case ILOpCode.Blt_s: case ILOpCode.Blt: case ILOpCode.Blt_un_s: case ILOpCode.Blt_un:
          b = Pop();
          a = Pop();
          // Characters 1 and 2 of the opcode name give the relation: bge.un.s gives ge and bne.un
          // gives ne, so the .un forms map to the same operator.
          string comparison = name.Substring(1, 2);
          NodeType compare = comparison == "eq" ? NodeType.Eq : comparison == "ne" ? NodeType.Ne : comparison == "ge" ? NodeType.Ge
            : comparison == "gt" ? NodeType.Gt : comparison == "le" ? NodeType.Le : NodeType.Lt;
          AddBranch(new Branch(new BinaryExpression(compare, a, b, Primitive(PrimitiveTypeCode.Boolean)), Target((int)i.Value)), i, new List<int> { (int)i.Value }, true, next);
          return true;
        case ILOpCode.Switch:
          SwitchInstruction sw = new SwitchInstruction(Pop());
          foreach (int t in (int[])i.Value) sw.Targets.Add(Target(t));
          // A switch continues at next when no case applies, so next is a successor too.
          AddBranch(sw, i, new List<int>((int[])i.Value), true, next);
          return true;
        case ILOpCode.Ceq: case ILOpCode.Cgt: case ILOpCode.Cgt_un: case ILOpCode.Clt: case ILOpCode.Clt_un:
          b = Pop();
          a = Pop();
          Literal right = b as Literal;
          // A bool compared with 0 reads as its negation, so b == 0 becomes !b; cgt.un against
          // null reads as x != null, other cgt forms as > and clt forms as <. The right side is
          // coerced to the left's type, so c == 97 for a char c shows 'a'.
          if (op == ILOpCode.Ceq && right != null && 0.Equals(right.Value) && a.Type != null && a.Type.FullName == "System.Boolean")
            Push(Negate(a), i);
          else
            Push(new BinaryExpression(op == ILOpCode.Ceq ? NodeType.Eq : op == ILOpCode.Cgt_un && right != null && right.Value == null ? NodeType.Ne
              : name.StartsWith("cgt") ? NodeType.Gt : NodeType.Lt, a, Coerce(b, a.Type), Primitive(PrimitiveTypeCode.Boolean)), i);
          return false;
        case ILOpCode.Add: case ILOpCode.Add_ovf: case ILOpCode.Add_ovf_un: case ILOpCode.Sub: case ILOpCode.Sub_ovf: case ILOpCode.Sub_ovf_un:
        case ILOpCode.Mul: case ILOpCode.Mul_ovf: case ILOpCode.Mul_ovf_un: case ILOpCode.Div: case ILOpCode.Div_un: case ILOpCode.Rem: case ILOpCode.Rem_un:
        case ILOpCode.And: case ILOpCode.Or: case ILOpCode.Xor: case ILOpCode.Shl: case ILOpCode.Shr: case ILOpCode.Shr_un:
          b = Pop();
          a = Pop();
          // The opcode name before its first dot names the NodeType, compared ignoring case:
          // add.ovf.un gives Add and shr.un gives Shr; the result takes the left operand's type.
          NodeType binary = (NodeType)Enum.Parse(typeof(NodeType), name.Split('.')[0], true);
          Push(new BinaryExpression(binary, a, b, a.Type), i);
          return false;
        case ILOpCode.Neg: a = Pop(); Push(new UnaryExpression(NodeType.Neg, a, a.Type), i); return false;
        case ILOpCode.Not: a = Pop(); Push(new UnaryExpression(NodeType.Not, a, a.Type), i); return false;
        case ILOpCode.Castclass: case ILOpCode.Unbox_any: case ILOpCode.Unbox:
          Push(new UnaryExpression(NodeType.Cast, Pop(), (TypeNode)i.Value), i); return false;
        case ILOpCode.Isinst: Push(new UnaryExpression(NodeType.As, Pop(), (TypeNode)i.Value), i); return false;
        // Box leaves the value as it is, so boxing does not appear in the tree.
        case ILOpCode.Box: return false;
        case ILOpCode.Ldfld: case ILOpCode.Ldsfld: case ILOpCode.Ldflda: case ILOpCode.Ldsflda:
          Field field = (Field)i.Value;
          // Instance field access pops its object, stripping an address so ldloca s; ldfld f shows
          // as s.f; static access has no target.
          a = new MemberBinding(op == ILOpCode.Ldfld || op == ILOpCode.Ldflda ? StripAddress(Pop()) : null, field, field.Type);
          // For an address load the inner binding gets the context here, since Push sets it only
          // on the outer address node.
          if (op == ILOpCode.Ldflda || op == ILOpCode.Ldsflda) { a.SourceContext = i.SourceContext; a = new UnaryExpression(NodeType.AddressOf, a, field.Type.GetReferenceType()); }
          Push(a, i);
          return false;
        case ILOpCode.Stfld: case ILOpCode.Stsfld:
          // The value is on top, above the object.
          b = Pop();
          a = op == ILOpCode.Stfld ? StripAddress(Pop()) : null;
          MemberBinding target = new MemberBinding(a, (Field)i.Value, ((Field)i.Value).Type);
          target.SourceContext = i.SourceContext;
          Add(new AssignmentStatement(target, Coerce(b, target.Type)), i);
          return false;
        case ILOpCode.Ldlen: Push(new UnaryExpression(NodeType.Ldlen, Pop(), Primitive(PrimitiveTypeCode.Int32)), i); return false;
        case ILOpCode.Newarr: Push(new ConstructArray((TypeNode)i.Value, Pop()), i); return false;
        case ILOpCode.Ldftn: Push(new MemberBinding(null, (Member)i.Value, Primitive(PrimitiveTypeCode.IntPtr)), i); return false;
        case ILOpCode.Ldvirtftn: Push(new MemberBinding(Pop(), (Member)i.Value, Primitive(PrimitiveTypeCode.IntPtr)), i); return false;
        case ILOpCode.Endfilter: Pop(); return true;
        case ILOpCode.Initobj:
          // initobj on &x gives x assigned a null literal of T, which prints as default(T) for a
          // value type.
          Add(new AssignmentStatement(Deref(Pop()), new Literal(null, (TypeNode)i.Value)), i);
          return false;
        case ILOpCode.Ldobj: Push(Deref(Pop()), i); return false;
      }
      if (name.StartsWith("conv."))
      {
        // Strips conv., ovf. and .un to leave the target code: conv.ovf.u1.un gives u1 and
        // conv.r.un gives r; r8 and any unmatched code fall to Double.
        string t = name.Replace("conv.", "").Replace("ovf.", "").Replace(".un", "");
        PrimitiveTypeCode code = t == "i1" ? PrimitiveTypeCode.SByte : t == "i2" ? PrimitiveTypeCode.Int16 : t == "i4" ? PrimitiveTypeCode.Int32
          : t == "i8" ? PrimitiveTypeCode.Int64 : t == "u1" ? PrimitiveTypeCode.Byte : t == "u2" ? PrimitiveTypeCode.UInt16 : t == "u4" ? PrimitiveTypeCode.UInt32
          : t == "u8" ? PrimitiveTypeCode.UInt64 : t == "r4" ? PrimitiveTypeCode.Single : t == "i" ? PrimitiveTypeCode.IntPtr : t == "u" ? PrimitiveTypeCode.UIntPtr : PrimitiveTypeCode.Double;
        Push(new UnaryExpression(NodeType.Conv, Pop(), Primitive(code)), i);
        return false;
      }
      if (name.StartsWith("ldind.") || name.StartsWith("stind.") || name.StartsWith("ldelem") || name.StartsWith("stelem") || op == ILOpCode.Stobj)
      {
        // Store forms have the value on top, popped before the location.
        Expression value = name.StartsWith("st") ? Pop() : null;
        Expression location;
        if (name.StartsWith("ldelem") || name.StartsWith("stelem"))
        {
          b = Pop();
          a = Pop();
          // The element type comes from the array expression's type, or object when that is not a
          // constructed type.
          location = new Indexer(a, b, ElementOf(a.Type));
          location.SourceContext = i.SourceContext;
          // ldelema also matches the ldelem prefix and is wrapped as an address.
          if (op == ILOpCode.Ldelema) location = new UnaryExpression(NodeType.AddressOf, location, location.Type.GetReferenceType());
        }
        else
          location = Deref(Pop());
        if (value == null) Push(location, i);
        else Add(new AssignmentStatement(location, Coerce(value, location.Type)), i);
        return false;
      }
      // Any other opcode becomes an Intrinsic, which ends the block only when its flow control is
      // Return.
      AddIntrinsic(i, emit);
      return emit.FlowControl == Emit.FlowControl.Return;
    }

    /// <summary>
    /// An operation with no C# form (cpblk, localloc, arglist, sizeof...) keeps its IL name, its
    /// operands and its token.
    /// </summary>
    private void AddIntrinsic(Instruction i, Emit.OpCode emit)
    {
      int pops = 0;
      string behaviour = emit.StackBehaviourPop.ToString();
      // The pop count is read from the StackBehaviour name: Pop1 gives 1, Popi_popi gives 2,
      // Popref_popi_pop1 gives 3; Pop0 and Varpop pop nothing.
      if (behaviour != "Pop0" && behaviour != "Varpop") pops = behaviour.Split('_').Length;
      ExpressionList operands = PopArguments(pops);
      // The operand, if any, is kept as the last argument.
      if (i.Value != null) operands.Add(new Literal(i.Value, Primitive(PrimitiveTypeCode.Object)));
      Intrinsic intrinsic = new Intrinsic(emit.Name, operands, Primitive(emit.StackBehaviourPush == Emit.StackBehaviour.Pushi ? PrimitiveTypeCode.IntPtr : PrimitiveTypeCode.Object));
      // An opcode that pushes nothing becomes a statement; otherwise the result stays on the
      // stack, typed IntPtr for Pushi and object for anything else.
      if (emit.StackBehaviourPush == Emit.StackBehaviour.Push0) Add(new ExpressionStatement(intrinsic), i);
      else Push(intrinsic, i);
    }

    private void AddCall(Instruction i, NodeType callType)
    {
      Method callee = (Method)i.Value;
      // Arguments sit above the receiver, so they are popped first and the receiver after.
      ExpressionList arguments = PopArguments(callee.Parameters.Count);
      UseEnumValues(arguments, callee);
      Expression target = callee.IsStatic ? null : StripAddress(Pop());
      string name = callee.Name.Name;
      bool isVoid = callee.ReturnType.FullName == "System.Void";
      // A parameterless non-void get_X is shown as a read of property X, found by name, type and
      // staticness; get_Item(i) keeps its call form because it has an argument.
      if (arguments.Count == 0 && !isVoid && name.StartsWith("get_"))
      {
        Property property = callee.DeclaringType.GetProperty(name.Substring(4), callee.ReturnType, callee.IsStatic);
        Push(new MemberBinding(target, property, callee.ReturnType), i);
        return;
      }
      // A one-argument void set_X becomes an assignment to property X.
      if (arguments.Count == 1 && isVoid && name.StartsWith("set_"))
      {
        Property property = callee.DeclaringType.GetProperty(name.Substring(4), callee.Parameters[0].Type, callee.IsStatic);
        MemberBinding binding = new MemberBinding(target, property, callee.Parameters[0].Type);
        binding.SourceContext = i.SourceContext;
        Add(new AssignmentStatement(binding, arguments[0]), i);
        return;
      }
      MemberBinding calleeBinding = new MemberBinding(target, callee, callee.ReturnType);
      calleeBinding.SourceContext = i.SourceContext;
      MethodCall call = new MethodCall(calleeBinding, arguments, callType);
      call.Type = callee.ReturnType;
      // A void call becomes a statement at once; a value-returning call waits on the stack.
      if (isVoid) Add(new ExpressionStatement(call) { SourceContext = i.SourceContext }, i);
      else Push(call, i);
      // The call node of a void statement gets its context here, since it never passes through
      // Push.
      if (isVoid) call.SourceContext = i.SourceContext;
    }

    /// <summary>
    /// An integer constant passed for a parameter of an enum type becomes a binding to the enum's
    /// field of that value.
    /// </summary>
    private static void UseEnumValues(ExpressionList arguments, Method callee)
    {
      for (int k = 0; k < arguments.Count; k++)
      {
        TypeNode type = callee.Parameters[k].Type;
        // Every argument is first coerced to its parameter type, so 1 passed for a bool reads
        // true.
        arguments[k] = Coerce(arguments[k], type);
        Literal literal = arguments[k] as Literal;
        if (literal == null || !(type is EnumNode) || !(literal.Value is int || literal.Value is long)) continue;
        foreach (Member m in type.Members)
        {
          Field f = m as Field;
          // Only static fields whose constant is held as a long are compared, and the first match
          // is taken; a value with no field of its own, such as a flag combination, stays a
          // number. Example: 2 passed for an enum parameter E becomes E.F when F's constant is 2.
          if (f != null && f.IsStatic && f.constantValue is long && (long)f.constantValue == Convert.ToInt64(literal.Value))
          {
            MemberBinding binding = new MemberBinding(null, f, type);
            binding.SourceContext = literal.SourceContext;
            arguments[k] = binding;
            break;
          }
        }
      }
    }

    private void Store(Expression target, Instruction i)
    {
      Add(new AssignmentStatement(target, Coerce(Pop(), target.Type)), i);
    }

    /// <summary>
    /// A constant stored into, passed as or returned for a bool or a char is written as one.
    /// </summary>
    private static Expression Coerce(Expression value, TypeNode type)
    {
      Literal literal = value as Literal;
      if (literal == null || !(literal.Value is int) || type == null) return value;
      // Other target types leave the literal alone: 97 stored into a char reads 'a', 0 into a bool
      // reads false.
      object coerced = type.FullName == "System.Boolean" ? (object)((int)literal.Value != 0) : type.FullName == "System.Char" ? (object)(char)(int)literal.Value : null;
      if (coerced == null) return value;
      Literal result = new Literal(coerced, type);
      result.SourceContext = literal.SourceContext;
      return result;
    }

    /// <summary>
    /// What a brtrue tests: a bool as it is, a reference against null, a number against 0.
    /// </summary>
    private static Expression Truth(Expression value)
    {
      TypeNode type = value.Type;
      if (type == null || type.FullName == "System.Boolean") return value;
      // Structs, enums, pointers and type parameters are compared with 0; every other type with a
      // null of its own type.
      bool isReference = !(type is Struct || type is EnumNode || type is Pointer || type is TypeParameter);
      BinaryExpression test = new BinaryExpression(NodeType.Ne, value, new Literal(isReference ? null : (object)0, isReference ? type : Primitive(PrimitiveTypeCode.Int32)), Primitive(PrimitiveTypeCode.Boolean));
      test.SourceContext = value.SourceContext;
      return test;
    }

    private static Expression Negate(Expression condition)
    {
      switch (condition.NodeType)
      {
        case NodeType.LogicalNot: return ((UnaryExpression)condition).Operand;
        case NodeType.Eq: case NodeType.Ne: case NodeType.Lt: case NodeType.Ge: case NodeType.Gt: case NodeType.Le:
          BinaryExpression b = (BinaryExpression)condition;
          // Relations flip to their complement: == and !=, < and >=, > and <=; a negated ! is
          // unwrapped rather than nested.
          NodeType inverse = b.NodeType == NodeType.Eq ? NodeType.Ne : b.NodeType == NodeType.Ne ? NodeType.Eq : b.NodeType == NodeType.Lt ? NodeType.Ge
            : b.NodeType == NodeType.Ge ? NodeType.Lt : b.NodeType == NodeType.Gt ? NodeType.Le : NodeType.Gt;
          BinaryExpression result = new BinaryExpression(inverse, b.Operand1, b.Operand2, b.Type);
          result.SourceContext = b.SourceContext;
          return result;
      }
      UnaryExpression not = new UnaryExpression(NodeType.LogicalNot, condition, Primitive(PrimitiveTypeCode.Boolean));
      not.SourceContext = condition.SourceContext;
      return not;
    }

    private int Index(Block block)
    {
      return indexOf[block];
    }

    private int IndexAt(int offset)
    {
      int b;
      // An offset that is not a block start, such as codeEnd, maps to blocks.Count, past all
      // blocks.
      return blockAt.TryGetValue(offset, out b) ? b : blocks.Count;
    }

    private int EndOffset(int to)
    {
      return to < blocks.Count ? blocks[to].Start : codeEnd;
    }

    private static Statement LastStatement(Block block)
    {
      return block.Statements.Count == 0 ? null : block.Statements[block.Statements.Count - 1];
    }

    /// <summary>
    /// True when no branch from outside blocks [from, to) enters them, but the one allowed.
    /// </summary>
    private bool SelfContained(int from, int to, int allowed)
    {
      for (int j = from; j < to; j++)
        foreach (int r in blocks[j].Referrers)
          if ((r < from || r >= to) && !(j == from && r == allowed)) return false;
      return true;
    }

    private Block BuildRange(int from, int to)
    {
      Block range = new Block();
      int i = from;
      while (i < to)
      {
        BasicBlock bb = blocks[i];
        StatementList statements = bb.Block.Statements;
        Branch branch = LastStatement(bb.Block) as Branch;
        TryGroup group = null;
        foreach (TryGroup g in tries)
          if (!g.Done && g.TryStart == bb.Start && g.End <= EndOffset(to) && (group == null || g.TryEnd > group.TryEnd)) group = g;
        int latch = -1;
        for (int k = to - 1; k >= i && latch < 0; k--)
        {
          Branch back = LastStatement(blocks[k].Block) as Branch;
          // A latch is the furthest block in range ending in a conditional jump back here, when
          // that jump is the head's only referrer and the blocks after the head up to the latch
          // are entered only from inside.
          if (back != null && back.Condition != null && back.Target == bb.Block && bb.Referrers.Count == 1 && SelfContained(i + 1, k + 1, -1)) latch = k;
        }
        // A try starting at the head goes inside the loop body only when the latch lies at or past
        // the try's end; otherwise the try is built first.
        if (latch >= 0 && (group == null || blocks[latch].Start >= group.End))
        {
          Branch back = (Branch)LastStatement(blocks[latch].Block);
          // Removing the back jump before building the body keeps the recursive call from finding
          // the same loop again at this head.
          blocks[latch].Block.Statements.RemoveAt(blocks[latch].Block.Statements.Count - 1);
          DoWhile doWhile = new DoWhile(BuildRange(i, latch + 1), back.Condition);
          doWhile.SourceContext = back.SourceContext;
          range.Statements.Add(doWhile);
          i = latch + 1;
          continue;
        }
        if (group != null)
        {
          group.Done = true;
          range.Statements.Add(BuildTry(group));
          i = IndexAt(group.End);
          continue;
        }
        if (branch != null && branch.Condition == null)
        {
          int c = Index(branch.Target);
          Branch test = blocks[c].Block.Statements.Count == 1 ? blocks[c].Block.Statements[0] as Branch : null;
          // Matches a jump forward to a test block holding only a conditional jump back to the
          // block after this one: block i jumps to the test, the body runs from i + 1 to c - 1 and
          // may jump to the test from inside, and nothing else enters the body start or the test.
          if (c > i && c < to && test != null && test.Condition != null && test.Target == blocks[i + 1].Block && blocks[i + 1].Referrers.Count == 1
            && blocks[c].Referrers.TrueForAll(r => r >= i && r < c))
          {
            statements.RemoveAt(statements.Count - 1);
            range.Statements.Add(bb.Block);
            Block body = BuildRange(i + 1, c);
            // The test's block stays, emptied, at the end of the body for the continues that jump
            // to it.
            blocks[c].Block.Statements.Clear();
            // More than one referrer means jumps from inside the body reach the test, so the
            // emptied block stays as their target; with only the entry jump it is dropped.
            if (blocks[c].Referrers.Count > 1) body.Statements.Add(blocks[c].Block);
            While loop = new While(test.Condition, body);
            loop.SourceContext = test.SourceContext;
            range.Statements.Add(loop);
            i = c + 1;
            continue;
          }
        }
        if (branch != null && branch.Condition != null)
        {
          int t = Index(branch.Target);
          // A forward conditional jump over a run that nothing outside enters is an if: the
          // skipped blocks run when the condition is false, so the If tests its negation.
          if (t > i + 1 && t <= to && SelfContained(i + 1, t, -1))
          {
            statements.RemoveAt(statements.Count - 1);
            range.Statements.Add(bb.Block);
            int next = t;
            Branch jump = LastStatement(blocks[t - 1].Block) as Branch;
            int e = jump != null && jump.Condition == null ? Index(jump.Target) : -1;
            // If the then-part ends in a jump past t to e, and [t, e) is entered only from inside
            // or, at t, from this block's branch, that run is the else. Example: if (c) goto T; A;
            // goto E; T: B; E: gives if (!c) { A } else { B }.
            bool hasElse = e > t && e <= to && t < to && SelfContained(t, e, i);
            if (hasElse)
            {
              // The jump over the else is removed so the then-part ends normally.
              blocks[t - 1].Block.Statements.RemoveAt(blocks[t - 1].Block.Statements.Count - 1);
              next = e;
            }
            If conditional = new If(Negate(branch.Condition), BuildRange(i + 1, t), hasElse ? BuildRange(t, e) : null);
            conditional.SourceContext = branch.SourceContext;
            range.Statements.Add(conditional);
            i = next;
            continue;
          }
        }
        // A jump to the block that follows anyway is dropped.
        if (branch != null && branch.Condition == null && i + 1 < to && branch.Target == blocks[i + 1].Block)
          statements.RemoveAt(statements.Count - 1);
        range.Statements.Add(bb.Block);
        i++;
      }
      return range;
    }

    private Try BuildTry(TryGroup group)
    {
      // The block after the whole construct, where leaves from the try and catches go; null when
      // the construct ends the method.
      Block after = IndexAt(group.End) < blocks.Count ? blocks[IndexAt(group.End)].Block : null;
      Try t = new Try(BuildRange(IndexAt(group.TryStart), IndexAt(group.TryEnd)));
      RemoveLeave(t.TryBlock, after);
      // Clauses are built in handler order so catches keep their IL order.
      group.Clauses.Sort((x, y) => x.HandlerOffset.CompareTo(y.HandlerOffset));
      foreach (ExceptionRegion r in group.Clauses)
      {
        // A filtered handler's range starts at its filter code, so filter and handler form one
        // block.
        int start = r.Kind == ExceptionRegionKind.Filter ? r.FilterOffset : r.HandlerOffset;
        Block handler = BuildRange(IndexAt(start), IndexAt(r.HandlerOffset + r.HandlerLength));
        // Fault clauses are shown as a finally.
        if (r.Kind == ExceptionRegionKind.Finally || r.Kind == ExceptionRegionKind.Fault)
          t.Finally = handler;
        else
        {
          RemoveLeave(handler, after);
          // Each catch reuses the ex local Build made for its handler, so uses of the exception in
          // the handler refer to the caught variable; a filter's catch is typed object.
          Local ex = exceptionLocals[r.HandlerOffset];
          t.Catchers.Add(new Catch(ex.Type, ex, handler));
        }
      }
      return t;
    }

    /// <summary>
    /// Drops the leave that ends a protected block when it goes to the statement after the try.
    /// </summary>
    private static void RemoveLeave(Block block, Block after)
    {
      Statement last = LastStatement(block);
      // Descends through trailing nested blocks, since basic blocks are kept as statements, to
      // reach the real last statement; an empty nested block stops the descent.
      while (last is Block && ((Block)last).Statements.Count > 0)
      {
        block = (Block)last;
        last = LastStatement(block);
      }
      Branch leave = last as Branch;
      if (leave != null && leave.Condition == null && leave.Target == after)
        block.Statements.RemoveAt(block.Statements.Count - 1);
    }
  }
}
