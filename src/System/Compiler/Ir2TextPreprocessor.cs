/*
 * Walks a method body once and gathers into BranchTargetBlocks the blocks that Branch and
 * SwitchInstruction statements jump to, including those inside nested functions. VisitMethod
 * clears the list first, so the list only describes the most recent method visited, and a caller
 * must read it before visiting the next method.
 */
using System.Compiler;
using System;
using System.Collections.Generic;

namespace System.Compiler
{
      ///<summary>
      ///Gets the blocks that need to be assigned labels.
      ///</summary>
      internal class Ir2TextPreprocessor : BaseRewritingVisitor
      {
        internal List<Block> BranchTargetBlocks = new List<Block>(24);
        public override Method VisitMethod(Method method)
        {
          this.BranchTargetBlocks.Clear();
          this.VisitStatementList(method.Body.Statements);
          return method;
        }

        public override Statement VisitBranch(Branch branch)
        {
          // The Contains check keeps a block that several branches target from being listed more
          // than once.
          if (!this.BranchTargetBlocks.Contains(branch.Target)) this.BranchTargetBlocks.Add(branch.Target);
          return branch;
        }

        public override Statement VisitSwitchInstruction(SwitchInstruction switchInstruction)
        {
          for (int i=0; i<switchInstruction.Targets.Count; i++)
            this.BranchTargetBlocks.Add(switchInstruction.Targets[i]);
          return switchInstruction;
        }

        public override Expression VisitAnonymousNestedFunction(AnonymousNestedFunction func)
        {
          this.Visit(func.Body);
          return func;
        }

        /// <summary>
        /// Only the true and false blocks are walked; the condition expression is not visited.
        /// </summary>
        public override Statement VisitIf(If If)
        {
          this.VisitBlock(If.TrueBlock);
          if (If.FalseBlock != null) this.VisitBlock(If.FalseBlock);
          return If;
        }

        public override Statement VisitWhile(While While)
        {
          this.VisitBlock(While.Body);
          return While;
        }

        public override Statement VisitDoWhile(DoWhile doWhile)
        {
          this.VisitBlock(doWhile.Body);
          return doWhile;
        }

        /// <summary>
        /// Returns without walking the returned expression; VisitThrow below does the same with its
        /// operand.
        /// </summary>
        public override Statement VisitReturn(Return Return)
        {
          return Return;
        }

        public override Statement VisitThrow(Throw Throw)
        {
          return Throw;
        }

      }
}
