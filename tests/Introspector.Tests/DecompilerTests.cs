/*
 * Tests the per-method traces that Project.Load builds for the sample site. These cover object
 * instances created in a method, loop traces with nesting and conditions, recursion, try blocks
 * and throws, property reads, enum arguments to constructors and the order of paired calls. Two
 * helpers pick an instance from a trace by type name and collect one method's loop traces from the
 * shared Site.Project. The last test loads the tool's own assembly with Microsoft namespaces
 * enabled and then with them disabled: the module is analysed in the first case and skipped with a
 * message in the second.
 */
using System;
using System.Collections.Generic;
using System.Compiler;
using Microsoft.Introspector;
using Xunit;

/// <summary>
/// The decompiler and the visitor, through the traces that Project.Load builds from them.
/// </summary>
public class DecompilerTests {
  /// <summary>
  /// Returns the first instance whose type full name matches, or null.
  /// </summary>
  private static Project.ObjectInstance Instance(Project.MethodTrace trace, String type) {
    return trace.ObjectInstances.Find(oi => oi.Type.FullName == type);
  }

  /// <summary>
  /// Compares Method objects by reference to the result of Site.Method, which searches the same
  /// shared project, so both come from one load.
  /// </summary>
  private static List<Project.LoopTrace> Loops(String type, String method) {
    return Site.Project.LoopTraces.FindAll(l => l.Method == Site.Method(type, method));
  }

  [Fact]
  public void ObjectInstancesFromConstructions() {
    Project.ObjectInstance builder = Instance(Site.Trace("SampleSite.DefaultPage", "Greeting"), "System.Text.StringBuilder");
    Assert.IsType<LocalDeclarationsStatement>(builder.InitialStatement);
    Assert.False(builder.Disposable);
    // StreamReader counts as disposable, while the StringBuilder above does not.
    Assert.True(Instance(Site.Trace("SampleSite.ReportsPage", "CountLines"), "System.IO.StreamReader").Disposable);
    Project.MethodTrace openReport = Site.Trace("SampleSite.ReportsPage", "OpenReport");
    Project.ObjectInstance reader = Instance(openReport, "System.IO.StreamReader");
    // OpenReport returns its reader, so Returned is set and a local declaration is among its
    // related nodes; the FileStream it builds is not returned.
    Assert.True(reader.Returned);
    Assert.Contains(reader.RelatedNodes, rn => rn.Node is LocalDeclaration);
    Assert.False(Instance(openReport, "System.IO.FileStream").Returned);
  }

  [Fact]
  public void ForEachWithANestedWhile() {
    List<Project.LoopTrace> loops = Loops("SampleSite.ReportsPage", "CountLines");
    Assert.Equal(2, loops.Count);
    Project.LoopTrace forEach = loops.Find(l => l.IsForEach);
    Project.LoopTrace inner = loops.Find(l => !l.IsForEach);
    // Loop variables are named by their type and a number, as in string1.
    Assert.Equal("foreach(System.String string1 in files)", forEach.GetForEachStatement());
    Assert.False(forEach.Nested);
    Assert.True(inner.Nested);
    // NestLevel counts the enclosing loops, so the while inside the foreach is at level 1, and its
    // ParentLoop is the foreach's own loop node.
    Assert.Equal(1, inner.NestLevel);
    Assert.Same(forEach.Loop, inner.ParentLoop);
    Assert.Equal(1, inner.MethodCallCount);
    Assert.Equal(4, forEach.MethodCallCount);
  }

  [Fact]
  public void DoWhileRecursionTriesAndThrows() {
    Assert.Equal(NodeType.DoWhile, Assert.Single(Loops("SampleSite.ReportsPage", "Digits")).LoopType);
    Project.MethodTrace factorial = Site.Trace("SampleSite.ReportsPage", "Factorial");
    Assert.True(factorial.Recursive);
    // The recursive call is reported through the statement that holds it, which here is a local
    // declaration.
    Assert.IsType<LocalDeclarationsStatement>(factorial.RecursiveCall);
    Assert.False(Site.Trace("SampleSite.ReportsPage", "Digits").Recursive);
    Project.MethodTrace read = Site.Trace("SampleSite.ReportsPage", "ReadFirstLine");
    // ReadFirstLine has two try blocks and a single throw.
    Assert.Equal(2, read.TryBlocks.Count);
    Assert.Single(read.Throws);
  }

  [Fact]
  public void PropertyReadsEnumArgumentsAndCallOrder() {
    Assert.Equal(new String[] { "SampleSite.DefaultPage" }, Site.Project.FindPagesThatCallProperty("System.Web.UI.Page.IsPostBack"));
    Project.MethodTrace openReport = Site.Trace("SampleSite.ReportsPage", "OpenReport");
    // The first local declaration in OpenReport is the FileStream construction, whose FileMode
    // argument is Open and not Create.
    Statement open = openReport.LocalDeclarations[0];
    Assert.True(openReport.ConstructorSetsEnumValue(open, "System.IO.FileStream", "System.IO.FileMode", "Open"));
    Assert.False(openReport.ConstructorSetsEnumValue(open, "System.IO.FileStream", "System.IO.FileMode", "Create"));
    // Arguments are the predecessor type and method, the successor type and method, and the method
    // to search: in Connection.Use, Open comes before Close, once each.
    Project.PredecessorSuccessorFinder finder = new Project.PredecessorSuccessorFinder("SampleSite.Connection", "Open", "SampleSite.Connection", "Close", Site.Method("SampleSite.Connection", "Use"));
    Assert.True(finder.PredecessorFoundFirst);
    Assert.Equal(1, finder.PredecessorCount);
    Assert.Equal(1, finder.SuccessorCount);
    Assert.Equal("Open", ((MemberBinding)((MethodCall)Assert.Single(finder.GetPredecessors())).Callee).BoundMember.Name.Name);
    Assert.Equal("Close", ((MemberBinding)((MethodCall)Assert.Single(finder.GetSucessors())).Callee).BoundMember.Name.Name);
  }

  [Fact]
  public void OwnBuildDecompilesWhenMicrosoftNamespacesAreAnalysed() {
    String self = typeof(Project).Assembly.Location;
    List<AnalysisErrorEventArgs> errors = new List<AnalysisErrorEventArgs>();
    Project p = new Project();
    p.EnableAnalysisOfMicrosoftNamespaces = true;
    p.AnalysisError += (sender, e) => errors.Add(e);
    // With the Microsoft-namespace switch on, the tool's own assembly must load with no analysis
    // errors and give its methods bodies.
    p.Load(new String[] { self }, new String[0]);
    Assert.Empty(errors);
    Assert.Single(p.Modules);
    Assert.Contains(p.Methods, m => m.FullName == "Microsoft.Introspector.Project.Load(System.String[],System.String[])" && m.Body != null);
    // A debug build: conditions go through temporaries, and loops with continue are still loops.
    List<Project.LoopTrace> main = p.LoopTraces.FindAll(l => l.Method.FullName == "Microsoft.Introspector.Program.Main(System.String[])");
    // Main has three foreach loops, two of them nested inside another loop.
    Assert.Equal(3, main.Count);
    Assert.True(main.TrueForAll(l => l.IsForEach));
    Assert.Equal(2, main.FindAll(l => l.Nested).Count);
    errors.Clear();
    // Site.Load leaves the switch off, so the same file is skipped and the only error is the skip
    // message.
    Project skipping = Site.Load(errors, self);
    Assert.Empty(skipping.Modules);
    Assert.Equal("Skipped Microsoft module.", Assert.Single(errors).Comments);
  }
}
