/*
 * Inserts a declaration for each local in a method body and renames locals after their types. The
 * two-argument VisitMethod walks the body. VisitBlock flattens nested blocks that are not branch
 * targets and tracks the current block and statement index. VisitLocal uses these to record each
 * local's declaring block and first-using statement, moving both outward when a later use lies
 * outside that block. Locals are then renamed, and each declaration is placed before its first use
 * or merged into that use when it assigns the local.
 */
using System;
using System.Collections.Generic;
using System.Compiler;

namespace System.Compiler
{
  internal class LocalDeclarationGenerator : BaseRewritingVisitor
  {
    /// <summary>
    /// Per-local record kept in _locals; Local.Index holds the local's position in that list so
    /// VisitLocal can later update FirstUsedIn.
    /// </summary>
    struct LocalInfo
    {
      internal Local Local;
      internal Statement FirstUsedIn;
    }

    /// <summary>
    /// Per-type naming state: BaseName is the chosen stem, or null when no distinct stem could be
    /// built, and LastIndex is the last number appended.
    /// </summary>
    struct VarNameForType
    {
      internal string BaseName;
      internal int LastIndex;
    }

    private Decompiler _decompiler;
    private List<LocalInfo> _locals = new List<LocalInfo>(24);
    private Dictionary<TypeNode, VarNameForType> _localNames = new Dictionary<TypeNode, VarNameForType>(24);
    private List<Block> _remainingBranchTargets;
    private Block _currentBlock;
    private int _iCurrentStatement;
    private StatementList _oneStatementList;

    internal LocalDeclarationGenerator(Decompiler decompiler)
    {
      _decompiler = decompiler;
      _oneStatementList = new StatementList(1);
      _oneStatementList.Add(null);
    }

    public override Method VisitMethod(Method method)
    {
      //This should not be called. Call the version below.
      throw new InvalidOperationException();
    }

    internal void VisitMethod(Method method, List<Block> remainingBranchTargets)
    {
      _remainingBranchTargets = remainingBranchTargets;
      _currentBlock = null;
      _iCurrentStatement = -1;
      VisitBlock(method.Body);
      _currentBlock = null;
      _remainingBranchTargets = null;
      // CapturedLocal instances keep their names; all other locals get a type-based name.
      foreach (LocalInfo li in _locals)
        if (li.Local.GetType() != typeof(CapturedLocal))
          RenameLocal(li.Local);
      for (int i = _locals.Count - 1; i >= 0; i--)
      {
        //Add the local declaration just before the first place its used.        
        LocalInfo li = _locals[i];
        Local local = li.Local;
        // The index is searched for here rather than stored, because declarations already inserted
        // into the same block shift positions.
        int iFirstUse = Utils.IndexOf(li.FirstUsedIn, local.DeclaringBlock);
        bool declaredAtAssignment = false;
        // If the first use assigns this local, that statement is replaced by an initialized
        // declaration, so x = f() becomes T x = f(); otherwise an uninitialized declaration is
        // inserted before it.
        if (li.FirstUsedIn.NodeType == NodeType.AssignmentStatement)
        {
          AssignmentStatement assignment;
          if ((assignment = li.FirstUsedIn as AssignmentStatement) != null && assignment.Target == local)
          {
            local.DeclaringBlock.Statements[iFirstUse] =
              new LocalDeclarationsStatement(new LocalDeclaration(local.Name, assignment.Source), local.Type);
            declaredAtAssignment = true;
          }
        }
        if (!declaredAtAssignment)
        {
          _oneStatementList[0] = new LocalDeclarationsStatement(new LocalDeclaration(local.Name, null), local.Type);
          Utils.InsertStatements(local.DeclaringBlock.Statements, iFirstUse, _oneStatementList);
        }
        if (local.Type.NodeType == NodeType.Reference || local.Type.NodeType == NodeType.Pointer)
          method.IsUnsafe = true;
      }
      // Clearing both tables lets the generator serve another method, with numbering restarting at
      // 1.
      _locals.Clear();
      _localNames.Clear();
    }

    /// <summary>
    /// Names the local BaseName plus a per-type counter, so two locals of a type named
    /// StringBuilder become builder1 and builder2. The stem is built once per type, after trailing
    /// digits are dropped, and cached in _localNames.
    /// </summary>
    private void RenameLocal(Local local)
    {
      TypeNode type = local.Type;
      VarNameForType existingRename;
      if (!_localNames.TryGetValue(type, out existingRename))
      {
        string prefix = null;
        string suffix = null;
        string baseName = GetTypeBaseName(type, ref prefix, ref suffix);
        int iLastChar = baseName.Length - 1;
        while (iLastChar > 0 && Char.IsDigit(baseName[iLastChar])) iLastChar--;
        if (iLastChar < baseName.Length - 1) baseName = baseName.Substring(0, iLastChar + 1);
        int iLastUpper = iLastChar;
        string w1 = ExtractWordFromName(baseName, iLastUpper);
        int w1Length = w1.Length;
        w1 = prefix != null ? prefix + w1 : w1.ToLower();
        if (suffix != null) w1 += suffix;
        bool failedToExtendName = false;
        bool renamed;
        // While another type already uses the stem, the preceding word of the type name is
        // prepended: if builder is taken, StringBuilder yields stringBuilder. Running out of words
        // sets failedToExtendName.
        do
        {
          renamed = false;
          foreach (VarNameForType vntt in _localNames.Values)
          {
            if (vntt.BaseName == w1)
            {
              iLastChar -= w1Length;
              if (iLastChar < 0) { failedToExtendName = true; break; }
              w1 = ExtractWordFromName(baseName, iLastChar);
              w1Length = w1.Length;
              w1 = prefix != null ? prefix + w1 : w1.ToLower();
              w1 += baseName.Substring(iLastChar + 1, iLastUpper - iLastChar) + suffix;
              renamed = true;
              break;
            }
          }
        } while (renamed);
        // On failure BaseName stays null, so the type is cached but its locals keep their existing
        // names.
        if (!failedToExtendName)
          existingRename.BaseName = w1;
        _localNames[type] = existingRename;
      }
      if (existingRename.BaseName != null)
      {
        existingRename.LastIndex++;
        _localNames[type] = existingRename;
        local.Name = new Identifier(existingRename.BaseName+existingRename.LastIndex.ToString());
      }
    }

    /// <summary>
    /// Arrays, pointers and references take the element type's name: an array adds the suffix
    /// Array, a pointer the prefix p, a reference the prefix r, applied from the innermost type
    /// out. A backquote arity is stripped, so List`1 gives List.
    /// </summary>
    private static string GetTypeBaseName(TypeNode type, ref string prefix, ref string suffix)
    {
      type = TypeNode.StripModifiers(type);
      string result;
      switch (type.NodeType)
      {
        case NodeType.ArrayType:
          result = GetTypeBaseName(((ArrayType)type).ElementType, ref prefix, ref suffix);
          suffix += "Array";
          break;
        case NodeType.Pointer:
          result = GetTypeBaseName(((Pointer)type).ElementType, ref prefix, ref suffix);
          prefix = "p" + prefix;
          break;
        case NodeType.Reference:
          result = GetTypeBaseName(((Reference)type).ElementType, ref prefix, ref suffix);
          prefix = "r" + prefix;
          break;
        default:
          result = type.Name.Name;
          int i = result.IndexOf('`');
          if (i > 0 && i < result.Length - 1 && Char.IsDigit(result[i + 1]))
            result = result.Substring(0, i); //Arity encoding
          break;
      }
      return result;
    }

    /// <summary>
    /// Returns the camel-case word ending at endIndex, keeping trailing non-letters. A run of
    /// capitals is taken whole (XmlIO gives IO), and lowercase letters take the capital before them
    /// (StringBuilder gives Builder). A lone final capital after lowercase joins the preceding word
    /// by recursion (FooB gives FooB).
    /// </summary>
    private static string ExtractWordFromName(string name, int endIndex)
    {
      int lastLetterIndex = endIndex;
      while(lastLetterIndex > 0 && !Char.IsLetter(name[lastLetterIndex]))
        lastLetterIndex--;
      int start;
      if (Char.IsUpper(name[lastLetterIndex]))
      {
        start = lastLetterIndex-1;
        while(start >= 0 && Char.IsUpper(name[start]))
          start--;
        if (start == lastLetterIndex - 1 && start > 0)
        {
          return ExtractWordFromName(name, start) + name.Substring(start+1, endIndex - start);
        }
      }
      else 
      {
        start = lastLetterIndex-1;
        while(start >= 0 && Char.IsLower(name[start]))
          start--;
        if (start >= 0 && Char.IsUpper(name[start]))
          start --;
      }
      string result = name.Substring(start+1, lastLetterIndex - start);
      if (lastLetterIndex < endIndex)
        result += name.Substring(lastLetterIndex+1, endIndex - lastLetterIndex);
      return result;
    }

    /// <summary>
    /// A nested Block that is not a remaining branch target is spliced in: its statements are
    /// inserted after the current one and its slot is nulled, so this loop visits them as part of
    /// this block. The saved block and index are restored afterwards, so recursion leaves the
    /// caller's position intact.
    /// </summary>
    public override Block VisitBlock(Block block)
    {
      if (block == null) return null;
      Block previousBlock = _currentBlock;
      int previousStatementIndex = _iCurrentStatement;
      _currentBlock = block;
      StatementList statements = block.Statements;
      
      for (_iCurrentStatement = 0; _iCurrentStatement < statements.Count; _iCurrentStatement++)
      {
        Statement s = statements[_iCurrentStatement];
        if (s == null) continue;
        switch (s.NodeType)
        {
          case NodeType.Block:
            Block b = s as Block;
            if (_remainingBranchTargets != null && _remainingBranchTargets.Contains(b)) goto default;
            Utils.InsertStatements(statements, _iCurrentStatement + 1, b.Statements);
            statements[_iCurrentStatement] = null;
            break;
          default:
            this.Visit(s);
            break;
        }
      }

      _currentBlock = previousBlock;
      _iCurrentStatement = previousStatementIndex;
      return block;
    }
    
    public override Expression VisitLocal(Local local)
    {
      if (local.Name.Name == "ex") return local;//HACK: this name is never used
      if (local.DeclaringBlock == null)
      {
        // On first sight a local is assigned to the current block, with the current statement as
        // its first use.
        local.DeclaringBlock = _currentBlock;
        LocalInfo li = new LocalInfo();
        li.Local = local;
        li.FirstUsedIn = _currentBlock.Statements[_iCurrentStatement];
        local.Index = _locals.Count;
        _locals.Add(li);
      }
      else if (local.DeclaringBlock != _currentBlock)
      {
        Block b = _currentBlock;
        // Walks outward from the current block; reaching the declaring block means the use is
        // already in scope and nothing changes.
        do { b = _decompiler.ContainingBlock(b); } while (b != null && b != local.DeclaringBlock);
        if (b == null)
        {
          // The use lies outside the declaring block's scope. Walking outward from the using
          // block, the first block enclosing the declaring block becomes the new DeclaringBlock.
          // FirstUsedIn becomes the statement there that contains the old block, or the old block
          // itself when it sits in the new block directly.
          Block usageBlock = _currentBlock;
          for (; ; )
          {
            b = local.DeclaringBlock;
            Block statementInParentBlock;
            do { statementInParentBlock = b; b = _decompiler.ContainingBlock(b); } while (b != null && b != usageBlock);
            if (b != null)
            {
              Statement containingStatement = _decompiler.ContainingStatement(statementInParentBlock);
              if (containingStatement.NodeType == NodeType.Block)
                containingStatement = statementInParentBlock;
              local.DeclaringBlock = usageBlock;
              LocalInfo li = _locals[local.Index];
              li.FirstUsedIn = containingStatement;
              _locals[local.Index] = li;
              break;
            }
            usageBlock = _decompiler.ContainingBlock(usageBlock);
          }
        }
      }
      return local;
    }
  }
}
