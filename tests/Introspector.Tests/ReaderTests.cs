/*
 * Tests what the assembly reader gives the shared Site.Project. This covers type names and base
 * types, including a base type from an assembly that is not loaded, call counts and the source
 * line of a call, bare methods, try and throw counts, disposability through a base class,
 * serialization attributes and attribute named arguments. Methods are looked up with Site.Method,
 * which throws when the type or name is absent.
 */
using System;
using System.Compiler;
using Microsoft.Introspector;
using Xunit;

/// <summary>
/// The assembly reader, through a Project that loaded the sample site.
/// </summary>
public class ReaderTests {
  /// <summary>
  /// Full name of the Session indexer setter, in the form used to match calls.
  /// </summary>
  private const String SetSession = "System.Web.SessionState.HttpSessionState.set_Item(System.String,System.Object)";

  [Fact]
  public void PageTypeHasItsFullNameAndAMissingAssemblysBase() {
    TypeNode page = Site.Method("SampleSite.DefaultPage", "Page_Load").DeclaringType;
    Assert.Equal("SampleSite.DefaultPage", page.FullName);
    Assert.Equal("System.Web.UI.Page", page.BaseType.FullName);
    Assert.Equal("System.Web", page.BaseType.DeclaringModule.Name);
    // System.Web is not loaded, so the base type of Page is null.
    Assert.Null(page.BaseType.BaseType);
    Assert.Equal("SampleSite", page.DeclaringModule.Name);
  }

  [Fact]
  public void CallsAreCountedByFullNameAndLocatedOnTheirSourceLine() {
    Assert.Equal(1, Site.Project.SearchMethodsWithCallCount(SetSession));
    Method pageLoad = Site.Method("SampleSite.DefaultPage", "Page_Load");
    Method setItem = null;
    // Scans the IL for the call's operand so the line lookup receives the same Method object the
    // project knows; the last match wins.
    foreach (Instruction i in pageLoad.Instructions)
      if (i.Value is Method && ((Method)i.Value).FullName == SetSession)
        setItem = (Method)i.Value;
    Assert.Equal(System.IO.Path.Combine(Site.Folder, "Default.aspx.cs") + " : 14", Site.Project.GetSourceLineForMethodCall(pageLoad, setItem, 1));
    Assert.Null(Site.Project.GetSourceLineForMethodCall(pageLoad, setItem, 2));
  }

  [Fact]
  public void InstructionsShowBareMethodsTriesAndThrows() {
    Assert.True(Site.Project.MethodBare(Site.Method("SampleSite.DefaultPage", "Page_Unload")));
    Assert.False(Site.Project.MethodBare(Site.Method("SampleSite.DefaultPage", "Greeting")));
    // Counts over the whole project: three try blocks and one throw.
    Assert.Equal(3, Site.Project.GetTryCounts());
    Assert.Equal(1, Site.Project.GetThrowCounts());
    // The first instruction of a method body is the _Locals pseudo-op.
    Assert.Equal(OpCode._Locals, Site.Method("SampleSite.ReportsPage", "Factorial").Instructions[0].OpCode);
  }

  [Fact]
  public void DisposableThroughABaseClassOfAReferencedAssembly() {
    TypeNode reader = Site.Method("SampleSite.ReportsPage", "OpenReport").ReturnType;
    Assert.Equal("System.IO.StreamReader", reader.FullName);
    // StreamReader is disposable through its base class in a referenced assembly; Factorial's
    // return type is not disposable.
    Assert.True(Project.IsDisposable(reader));
    Assert.False(Project.IsDisposable(Site.Method("SampleSite.ReportsPage", "Factorial").ReturnType));
  }

  [Fact]
  public void SerializableTypeAndItsNonSerializedField() {
    TypeNode order = Site.Method("SampleSite.Order", ".ctor").DeclaringType;
    Assert.True(Site.Project.IsSerializable(order));
    Assert.False(Site.Project.IsSerializable(Site.Method("SampleSite.Connection", "Close").DeclaringType));
    // Only Cache, the field marked as not serialized, is returned.
    FieldList fields = Site.Project.GetNonserializableFields(order);
    Assert.Single(fields);
    Assert.Equal("SampleSite.Order.Cache", fields[0].FullName);
  }

  [Fact]
  public void AttributeAndItsNamedArgument() {
    Method lastOrder = Site.Method("SampleSite.OrderService", "LastOrder");
    Assert.True(Project.AttributeExists(lastOrder, "System.Web.Services.WebMethodAttribute"));
    Assert.False(Project.AttributeExists(Site.Method("SampleSite.OrderService", ".ctor"), "System.Web.Services.WebMethodAttribute"));
    Assert.Equal("True", Project.GetAttributeNamedArgumentValue(lastOrder, "System.Web.Services.WebMethodAttribute", "EnableSession"));
    // An argument the attribute does not set gives an empty string, and a set Boolean prints as
    // True.
    Assert.Equal("", Project.GetAttributeNamedArgumentValue(lastOrder, "System.Web.Services.WebMethodAttribute", "CacheDuration"));
  }
}
