using System;
using Microsoft.Introspector;
using Microsoft.Introspector.PAGChecks;

namespace SampleChecklist {

  /// <summary>
  /// Reports each String.Concat of two strings, the call that a + between strings compiles to.
  /// </summary>
  public class StringConcatenationCheck : CheckItem {
    public StringConcatenationCheck() : base("StringConcatenation") {
    }

    public override CheckItem Check(Project project) {
      Reset();
      Violations.AddRange(project.SearchMethodCallsWithComments("System.String.Concat(System.String,System.String)", CommentKey1, this, false));
      ViolationCount = Violations.Count;
      IsConcern = ViolationCount > 0;
      return this;
    }
  }
}
