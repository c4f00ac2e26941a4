/*
 * Tests what Project.Load gathers from a folder besides IL. This covers pages and user controls
 * tied to their code-behind types, Web.config values and their defaults, feature searches over the
 * code, COM interop wrappers, and the errors raised for excluded files, too many files and paths
 * that do not exist. Most tests read the shared Site.Project; the others load fresh temporary
 * folders through Site.Load so that errors can be collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Introspector;
using Xunit;

/// <summary>
/// Project.Load's files: pages, controls, configuration, text searches, COM wrappers and the errors
/// it reports.
/// </summary>
public class ProjectTests {
  /// <summary>
  /// Pages are matched by code-behind file name, so Reports.aspx finds the page whose
  /// CodeBehindFile is Reports.aspx.cs; the result is null when no page matches.
  /// </summary>
  private static AspxPage Page(Project p, String name) {
    return p.Pages.Find(page => page.CodeBehindFile == name + ".cs");
  }

  [Fact]
  public void PagesAndControlsAreLinkedToTheirTypes() {
    Assert.Equal(2, Site.Project.Pages.Count);
    AspxPage reports = Page(Site.Project, "Reports.aspx");
    Assert.Equal("SampleSite.ReportsPage", reports.CciMember.FullName);
    Assert.Equal("Reports.aspx.cs", reports.CodeBehindFile);
    // Reports.aspx turns view state off in its page, while Default.aspx keeps it on.
    Assert.False(reports.EnableViewState);
    Assert.True(Page(Site.Project, "Default.aspx").EnableViewState);
    Assert.Equal("SampleSite.DefaultPage", Page(Site.Project, "Default.aspx").CciMember.FullName);
    Assert.Equal("SampleSite.HeaderControl", Assert.Single(Site.Project.AscxFiles).CciMember.FullName);
  }

  [Fact]
  public void ConfigurationQueries() {
    Project p = Site.Project;
    // WebConfig holds the full path of the site's Web.config, and each query below takes that
    // path.
    String config = p.WebConfig;
    Assert.Equal(Path.Combine(Site.Folder, "Web.config"), config);
    Assert.Equal("StateServer", p.GetSessionStateMode(config));
    Assert.True(p.IsSessionStateEnabled(config));
    Assert.True(p.IsViewStateEnabled(config));
    Assert.True(p.IsDebugTrue(config));
    Assert.Equal("SampleSite.TimingModule, SampleSite", p.GetHttpModules(config)["Timing"]);
    // Numeric settings come back as the attribute's text.
    Assert.Equal("12", p.GetMaxConnectionValue(config));
    Assert.Equal("90", p.GetExecutionTimeoutValue(config));
    Assert.False(p.IsBufferingEnabledInConfig(config));
    Assert.True(p.DoesXmlElementExists(config, "/configuration/system.web/httpRuntime"));
    Assert.False(p.DoesXmlElementExists(config, "/configuration/system.web/trace"));
    Assert.Equal("4.8", p.GetXmlAttributeValue(config, "/configuration/system.web/compilation", "targetFramework"));
  }

  [Fact]
  public void FeaturesTheSampleUses() {
    Project p = Site.Project;
    Assert.True(p.DoesCodeUseCache());
    Assert.True(p.DoesCodeUseSessionState());
    Assert.True(p.DoesCodeUseAppState());
    Assert.True(p.DoesCodeUseCookies());
    Assert.True(p.DoesCodeUseViewState());
    Assert.True(p.DoesCodeDoConcatenation());
    Assert.True(p.DoesCodeUseResponseWrite());
    Assert.True(p.DoesCodeUseStringBuilder());
    Assert.True(p.DoesCodeUseAsyncProgramming());
    Assert.True(p.DoesCodeUseHttpModules());
    Assert.True(p.DoesCodeUseStaticProperties());
    // Each file that holds throws gets one line made of its path, " : ", the count and a \n; only
    // Reports.aspx.cs throws, and only once.
    Assert.Equal(Path.Combine(Site.Folder, "Reports.aspx.cs") + " : 1\n", p.GetThrowCountForFiles());
  }

  [Fact]
  public void ASiteWithoutThoseFeaturesAndItsConfigurationDefaults() {
    String folder = Site.TempFolder();
    String config = Path.Combine(folder, "web.config");
    // A folder with only a minimal web.config: every feature search is false, and each query
    // returns its default of InProc session state, 2 connections, a 110 second timeout and
    // buffering on.
    File.WriteAllText(config, "<configuration><system.web><pages enableViewState=\"false\" /></system.web></configuration>");
    Project p = Site.Load(new List<AnalysisErrorEventArgs>(), folder);
    Assert.False(p.DoesCodeUseCache() || p.DoesCodeUseSessionState() || p.DoesCodeUseAppState() || p.DoesCodeUseCookies());
    Assert.False(p.DoesCodeDoConcatenation() || p.DoesCodeUseResponseWrite() || p.DoesCodeUseStringBuilder());
    Assert.False(p.DoesCodeUseAsyncProgramming() || p.DoesCodeUseHttpModules() || p.DoesCodeUseStaticProperties());
    Assert.False(p.DoesCodeUseViewState());
    Assert.False(p.DoesCodeUseViewState());
    Assert.Equal("InProc", p.GetSessionStateMode(config));
    Assert.False(p.IsViewStateEnabled(config));
    Assert.False(p.IsDebugTrue(config));
    Assert.Equal("2", p.GetMaxConnectionValue(config));
    Assert.Equal("110", p.GetExecutionTimeoutValue(config));
    Assert.True(p.IsBufferingEnabledInConfig(config));
  }

  [Fact]
  public void InteropWrapperIsFoundWithItsComLibrary() {
    String folder = Site.TempFolder();
    // The interop wrapper is the sample assembly under an Interop. prefix, and the COM library has
    // the same name without the prefix; a text file is enough for ComDll to be recorded.
    File.Copy(Site.Assembly, Path.Combine(folder, "Interop.Legacy.dll"));
    String comDll = Path.Combine(folder, "Legacy.dll");
    File.WriteAllText(comDll, "not a .NET assembly");
    List<AnalysisErrorEventArgs> errors = new List<AnalysisErrorEventArgs>();
    Project p = Site.Load(errors, folder);
    ComObject com = Assert.Single(p.ComObjs);
    Assert.Equal("SampleSite.Legacy", com.Type.FullName);
    Assert.Equal(comDll, com.ComDll);
    // The fake COM file also fails to load as a module, which gives one error that names it.
    AnalysisErrorEventArgs error = Assert.Single(errors);
    Assert.Equal(comDll, error.Module);
    Assert.Equal("Module was null for this file and was not analyzed.", error.Comments);
  }

  [Fact]
  public void OtherConstructorLoadsTheSameWay() {
    Project p = new Project(new String[] { Site.Folder }, new String[0]);
    Assert.Equal(2, p.Pages.Count);
    Assert.Equal("SampleSite.HeaderControl", Assert.Single(p.AscxFiles).CciMember.FullName);
    Assert.Equal(Site.Project.WebConfig, p.WebConfig);
    Assert.True(p.DoesCodeUseSessionState());
  }

  [Fact]
  public void LoadReportsExcludedFilesTheFileLimitAndMissingPaths() {
    List<AnalysisErrorEventArgs> errors = new List<AnalysisErrorEventArgs>();
    Project p = new Project();
    p.AnalysisError += (sender, e) => errors.Add(e);
    // Exclusion ignores case: sampleSite.DLL excludes SampleSite.dll, leaving no modules and one
    // Message-level error.
    p.Load(new String[] { Path.Combine(Site.Folder, "bin") }, new String[] { "sampleSite.DLL" });
    Assert.Empty(p.Modules);
    Assert.Equal(MessageSeverity.Message, Assert.Single(errors).Severity);
    Assert.Equal("SampleSite.dll", errors[0].Module);

    String folder = Site.TempFolder();
    // Writes MaxFiles + 1 empty source files, so loading stops at MaxFiles and raises one
    // Error-level event.
    for (Int32 i = 0; i <= Project.MaxFiles; i++)
      File.WriteAllText(Path.Combine(folder, "f" + i + ".cs"), "");
    errors.Clear();
    p = Site.Load(errors, folder);
    Assert.Equal(MessageSeverity.Error, Assert.Single(errors).Severity);
    Assert.Equal("You have exceeded the maximum file count.", errors[0].Error.Message);
    Assert.Equal(Project.MaxFiles, p.projectFiles.Count);

    // A missing path is reported on the console and not through AnalysisError, so Console.Out is
    // redirected and then restored in finally.
    StringWriter console = new StringWriter();
    TextWriter original = Console.Out;
    Console.SetOut(console);
    try {
      Site.Load(errors, Path.Combine(folder, "missing"));
    } finally {
      Console.SetOut(original);
    }
    // The message has a tab between "a" and "valid".
    Assert.Equal(Path.Combine(folder, "missing") + " is not a\tvalid file or directory." + Environment.NewLine, console.ToString());
  }
}
