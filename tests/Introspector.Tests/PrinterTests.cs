/*
 * Tests the C# text that Project.PrintNode and Project.PrintMethod produce for nodes taken from
 * the sample site's traces, and the hash that tells member bindings apart. The expected strings
 * show the printer's conventions: members of the page are reached through this, indexers print as
 * get_Item calls, string + prints as String.Concat, and locals are named by type and a running
 * number.
 */
using System;
using System.Compiler;
using Microsoft.Introspector;
using Xunit;

/// <summary>
/// The C# printer, through Project.PrintNode and PrintMethod.
/// </summary>
public class PrinterTests {
  [Fact]
  public void NodesPrintAsCSharp() {
    Project.MethodTrace pageLoad = Site.Trace("SampleSite.DefaultPage", "Page_Load");
    MemberBinding isPostBack = pageLoad.PropertyCalls.Find(mb => mb.BoundMember.Name.Name == "IsPostBack");
    Assert.Equal("this.IsPostBack", Project.PrintNode(isPostBack));
    MethodCall write = pageLoad.MethodCalls.Find(mc => ((MemberBinding)mc.Callee).BoundMember.Name.Name == "Write");
    Assert.Equal("this.Response.Write(System.String.Concat(\"Hello \", this.Request.QueryString.get_Item(\"name\")))", Project.PrintNode(write));
    Assert.Equal("System.Text.StringBuilder builder1 = new System.Text.StringBuilder();", Project.PrintNode(Site.Trace("SampleSite.DefaultPage", "Greeting").LocalDeclarations[0]));
  }

  [Fact]
  public void BindingsPrintAlikeOnlyForOneMemberOnOneTarget() {
    Project.MethodTrace pageLoad = Site.Trace("SampleSite.DefaultPage", "Page_Load");
    // Page_Load reads Response twice: the two bindings are separate objects but hash alike because
    // they bind one member on one target, while Session hashes differently.
    MemberBinding[] responses = pageLoad.PropertyCalls.FindAll(mb => mb.BoundMember.Name.Name == "Response").ToArray();
    Assert.Equal(2, responses.Length);
    Assert.NotSame(responses[0], responses[1]);
    Assert.Equal(Project.GetMemberBindingHash(responses[0]), Project.GetMemberBindingHash(responses[1]));
    MemberBinding session = pageLoad.PropertyCalls.Find(mb => mb.BoundMember.Name.Name == "Session");
    Assert.NotEqual(Project.GetMemberBindingHash(responses[0]), Project.GetMemberBindingHash(session));
    MemberBinding current = Site.Trace("SampleSite.ReportsPage", "CountLines").PropertyCalls.Find(mb => mb.BoundMember.Name.Name == "Current");
    // Inside a foreach the enumerator is a local named enumerator1, and Current prints as a
    // property read on it.
    Assert.Equal("enumerator1.Current", Project.PrintNode(current));
  }

  [Fact]
  public void MethodWithALoopAndAnIf() {
    // The loop prints as a while over a counter with explicit increments, and Length carries a
    // cast to Int32; lines are joined with Environment.NewLine, and the final empty element adds a
    // trailing newline.
    String expected = String.Join(Environment.NewLine,
      "public System.Int32 CountEven(System.Int32[] values)",
      "{",
      "  System.Int32 int1 = 0;",
      "  System.Int32 int2 = 0;",
      "  while (int2 < (System.Int32)values.Length)",
      "  {",
      "    if (values[int2] % 2 == 0)",
      "    {",
      "      int1 = int1 + 1;",
      "    }",
      "    int2 = int2 + 1;",
      "  }",
      "  return int1;",
      "}",
      "");
    Assert.Equal(expected, Project.PrintMethod(Site.Method("SampleSite.ReportsPage", "CountEven")));
  }

  [Fact]
  public void ConditionalValuesGoThroughLocalsOfTheirOwnType() {
    String printed = Project.PrintMethod(Site.Method("SampleSite.DefaultPage", "Describe"));
    // The expected text is written with \n and converted to Environment.NewLine so it matches on
    // every platform; each conditional value is assigned through a declared local of its own type,
    // int1 for the Int32 and string1 for the String.
    Assert.Contains("  System.Int32 int1;\n  if (count <= 9)\n  {\n    int1 = 1;\n  }\n  else\n  {\n    int1 = 2;\n  }".Replace("\n", Environment.NewLine), printed);
    Assert.Contains("  System.String string1;\n  if (!loud)\n  {\n    string1 = \"many\";\n  }".Replace("\n", Environment.NewLine), printed);
  }

  [Fact]
  public void LoopConditions() {
    Project.LoopTrace inner = Site.Project.LoopTraces.Find(l => l.Method == Site.Method("SampleSite.ReportsPage", "CountLines") && !l.IsForEach);
    // Conditions print with the printer's local names, or with the parameter's own name when a
    // parameter is tested.
    Assert.Equal("string2 != null", inner.GetLoopCondition());
    Project.LoopTrace digits = Site.Project.LoopTraces.Find(l => l.Method == Site.Method("SampleSite.ReportsPage", "Digits"));
    Assert.Equal("value != 0", digits.GetLoopCondition());
  }
}
