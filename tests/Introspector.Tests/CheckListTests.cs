/*
 * Tests how check lists are found and run. A private helper copies the sample check list and this
 * test assembly into a fresh Checklists folder, points a Project at that folder and loads the
 * sample site, so the CheckItem subclasses of both assemblies become check lists. The three small
 * check classes give that load a concrete check that derives through an abstract middle class, the
 * abstract class itself, and a check that derives directly. Other tests run a loaded check against
 * the site, fill guideline comment templates and add items to a CheckList by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Compiler;
using System.IO;
using Microsoft.Introspector;
using Microsoft.Introspector.PAGChecks;
using Xunit;

/// <summary>
/// Abstract, so loading must not turn it into a check item;
/// ChecksThroughAMiddleClassAreFoundAndAbstractOnesAreNot asserts that no item of this type
/// appears.
/// </summary>
public abstract class MiddleCheck : CheckItem {
  protected MiddleCheck(String name) : base(name) {
  }
}

public class DerivedCheck : MiddleCheck {
  public DerivedCheck() : base("Derived") {
  }
}

public class DirectCheck : CheckItem {
  public DirectCheck() : base("Direct") {
  }
}

/// <summary>
/// Check lists loaded from a Checklists folder: the example's and this assembly's.
/// </summary>
public class CheckListTests {
  /// <summary>
  /// Each call uses a new temporary folder, so File.Copy never meets an existing file and the tests
  /// share no loaded checks.
  /// </summary>
  private static Project LoadWithCheckLists() {
    String checklists = Path.Combine(Site.TempFolder(), "Checklists");
    Directory.CreateDirectory(checklists);
    File.Copy(Site.ExampleChecklist, Path.Combine(checklists, "SampleChecklist.dll"));
    // Copying this test assembly is what makes DerivedCheck and DirectCheck loadable as a second
    // check list.
    File.Copy(typeof(DirectCheck).Assembly.Location, Path.Combine(checklists, "Introspector.Tests.dll"));
    Project p = new Project();
    p.CheckListDllPath = checklists;
    p.Load(new String[] { Site.Folder }, new String[0]);
    return p;
  }

  /// <summary>
  /// Returns the first item, across all lists in load order, whose runtime type has this short
  /// name, or null when none does.
  /// </summary>
  private static CheckItem Item(Project p, String typeName) {
    foreach (CheckList cl in p.CheckLists)
      foreach (CheckItem ci in cl.CheckListItems)
        if (ci.GetType().Name == typeName)
          return ci;
    return null;
  }

  [Fact]
  public void ExampleCheckListFindsConcatenations() {
    Project p = LoadWithCheckLists();
    CheckItem check = Item(p, "StringConcatenationCheck");
    Assert.Equal("SampleChecklist", check.checkList.Name);
    Assert.Equal(CheckItem.SeverityLevel.Warning, check.Severity);
    check.Check(p);
    Assert.Equal(3, check.Violations.Count);
    Violation v = check.Violations.Find(x => x.Member.StartsWith("SampleSite.DefaultPage.Page_Load"));
    Assert.Equal("SampleSite", v.Module);
    Assert.Equal("SampleSite.DefaultPage.Page_Load(System.Object,System.EventArgs)", v.Member);
    Assert.Equal(Path.Combine(Site.Folder, "Default.aspx.cs"), v.Source);
    Assert.Equal(17, v.Line);
    Assert.Equal("String concatenation: consider a StringBuilder.", v.Comments);
    // The list is expected to hold Greeting and not Page_Load, which is the member of the
    // violation found above.
    List<Violation> notCalling = p.SearchMethodCallsWithComments("System.String.Concat(System.String,System.String)", CheckItem.CommentKey1, check, true);
    Assert.DoesNotContain(notCalling, x => x.Member == v.Member);
    Assert.Contains(notCalling, x => x.Member == "SampleSite.DefaultPage.Greeting(System.String)");
    check.Comments.Append("seen");
    // Reset clears both the violations and the comments appended to the check.
    check.Reset();
    Assert.Empty(check.Violations);
    Assert.Equal(0, check.Comments.Length);
  }

  [Fact]
  public void ChecksThroughAMiddleClassAreFoundAndAbstractOnesAreNot() {
    Project p = LoadWithCheckLists();
    // Two lists: the sample check list and this test assembly.
    Assert.Equal(2, p.CheckLists.Count);
    Assert.NotNull(Item(p, "DerivedCheck"));
    Assert.NotNull(Item(p, "DirectCheck"));
    Assert.Null(Item(p, "MiddleCheck"));
    // The title is "Derived check", while the name given to the base constructor is "Derived".
    Assert.Equal("Derived check", Item(p, "DerivedCheck").Title);
  }

  [Fact]
  public void GuidelineTemplatesAreFilled() {
    CheckItem check = new DerivedCheck();
    Assert.Equal(CheckItem.SeverityLevel.CriticalError, check.Severity);
    // The expected strings follow the guideline text stored for DerivedCheck: one placeholder in
    // the violation template and two in the reviewer template.
    Assert.Equal("Found in Page_Load.", check.GetFormattedViolationComments(CheckItem.CommentKey1, "Page_Load"));
    Assert.Equal("Fix a in b.", check.GetFormattedReviewerComments(CheckItem.CommentKey1, new Object[] { "a", "b" }));
    // FormatReviewerComments stores the filled text, and GetReviewerComments then returns it for
    // the same key.
    check.FormatReviewerComments(CheckItem.CommentKey1, new Object[] { "x", "y" });
    Assert.Equal("Fix x in y.", check.GetReviewerComments(CheckItem.CommentKey1));
    // No guideline named Missing exists in this assembly, and the message must name both the
    // guideline and the assembly.
    Exception e = Assert.Throws<InvalidOperationException>(() => GuidelineReader.GetGuideline("Missing", typeof(DirectCheck).Assembly));
    Assert.Contains("Missing", e.Message);
    Assert.Contains("Introspector.Tests", e.Message);
  }

  [Fact]
  public void CheckListTakesOnlyCheckItems() {
    // A CheckList built by hand over the sample site's assembly, with an empty item list.
    CheckList list = new CheckList(AssemblyNode.GetAssembly(Site.Assembly, null, true, false, true), new ArrayList(), "", null);
    CheckItem added = new DirectCheck();
    list.Add(added);
    Assert.Same(list, added.checkList);
    CheckItem inserted = new DirectCheck();
    // Inserting at index 0 moves the earlier item to index 1, as IndexOf confirms; Add and Insert
    // both set the item's checkList back-reference.
    list.Insert(0, inserted);
    Assert.Same(list, inserted.checkList);
    Assert.Equal(1, list.IndexOf(added));
    list.Add(new DerivedCheck());
    // Through the non-generic IList, a value that is not a CheckItem is refused with
    // ArgumentException.
    Assert.Throws<ArgumentException>(() => ((IList)list).Add("not a check"));
  }
}
