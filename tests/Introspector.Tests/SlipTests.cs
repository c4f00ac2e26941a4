/*
 * Tests assorted Project queries on the sample site and on small temporary folders. These cover
 * finding pages by the calls they make, reading an XML element's text, locating a call in an
 * assembly without source files, naming a function pointer type, dropping duplicate config files,
 * the default check list folder and the path built for a page type.
 */
using System;
using System.Collections.Generic;
using System.Compiler;
using System.IO;
using Microsoft.Introspector;
using Xunit;

/// <summary>
/// The mended slips that the other tests do not already show.
/// </summary>
public class SlipTests {
  [Fact]
  public void PagesThatCallOrDoNotCallAMethodSkipTypesWithoutBase() {
    // The traces include a method of a type with no base type, so the page searches below must get
    // past it.
    Assert.Contains(Site.Project.MethodTraces.Values, t => t.Method.DeclaringType.BaseType == null);
    Assert.Equal(new String[] { "SampleSite.DefaultPage" }, Site.Project.FindPagesThatCallMethod("System.Web.HttpResponse.Write(System.String)"));
    Assert.Equal(new String[] { "SampleSite.ReportsPage" }, Site.Project.FindPagesThatDoNotCallMethod("System.Web.HttpResponse.Write(System.String)"));
  }

  [Fact]
  public void XmlElementValueIsItsText() {
    String file = Path.Combine(Site.TempFolder(), "site.config");
    File.WriteAllText(file, "<configuration><siteName>Sample</siteName></configuration>");
    Assert.Equal("Sample", Site.Project.GetXmlElementValue(file, "/configuration/siteName"));
    // A missing element gives an empty string.
    Assert.Equal("", Site.Project.GetXmlElementValue(file, "/configuration/missing"));
  }

  [Fact]
  public void CallWithoutSourceIsLocatedByOffset() {
    String folder = Site.TempFolder();
    // Only the DLL is copied, away from the code-behind files, so the line lookup returns the
    // caller's full name and the instruction offset instead of a source line.
    File.Copy(Site.Assembly, Path.Combine(folder, "SampleSite.dll"));
    Project p = Site.Load(new List<AnalysisErrorEventArgs>(), folder);
    Method caller = null;
    foreach (Method m in p.Methods)
      if (m.FullName == "SampleSite.DefaultPage.Greeting(System.String)")
        caller = m;
    Instruction call = caller.Instructions.Find(i => i.Value is Method && ((Method)i.Value).Name.Name == "ToString");
    Assert.Equal(caller.FullName + " : " + call.Offset, p.GetSourceLineForMethodCall(caller, (Method)call.Value, 1));
  }

  [Fact]
  public void FunctionPointerWithoutParametersIsClosed() {
    FunctionPointer fp = (FunctionPointer)Site.Method("SampleSite.Pointers", "Run").Parameters[0].Type;
    // A function pointer without parameters prints with an empty parameter list.
    Assert.Equal("System.Void*()", Project.FullName(fp));
  }

  [Fact]
  public void FilesAreTheSameByFullPathAndPagePathsUseThePlatformSeparator() {
    String folder = Site.TempFolder();
    String[] files = new String[] { Path.Combine(folder, "ab.config"), Path.Combine(folder, "b.config"), Path.Combine(folder, "sub", "ab.config") };
    Directory.CreateDirectory(Path.Combine(folder, "sub"));
    foreach (String f in files)
      File.WriteAllText(f, "<configuration />");
    // files[0] is passed twice and comes back once, while ab.config in two folders stays twice, so
    // duplicates are found by full path and not by file name.
    Project p = Site.Load(new List<AnalysisErrorEventArgs>(), files[0], files[1], files[2], files[0]);
    Assert.Equal(files, p.ConfigFiles.ToArray());
    // A new Project's check list folder defaults to Checklists under the current directory.
    Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "Checklists"), new Project().CheckListDllPath);
    TypeNode reports = Site.Method("SampleSite.ReportsPage", "Digits").DeclaringType;
    // The page path is the site folder, the platform separator and the type's short name followed
    // by .aspx.
    Assert.Equal(Site.Folder + Path.DirectorySeparatorChar + "ReportsPage.aspx", Site.Project.GetPagePathFromTypeNode(reports));
  }
}
