/*
 * Runs the built program as a child dotnet process on the sample site and checks its standard
 * output. The process starts in a working folder that holds a Checklists subfolder with the sample
 * check list and, when given, an Exclusions.xml. A nonzero exit code fails the run before the
 * output is examined.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Introspector;
using Xunit;

/// <summary>
/// The program's start, run as a user runs it: from a folder that holds Checklists/.
/// </summary>
public class ProgramTests {
  private static String Run(String exclusions) {
    String folder = Site.TempFolder();
    Directory.CreateDirectory(Path.Combine(folder, "Checklists"));
    File.Copy(Site.ExampleChecklist, Path.Combine(folder, "Checklists", "SampleChecklist.dll"));
    if (exclusions != null)
      File.WriteAllText(Path.Combine(folder, "Exclusions.xml"), exclusions);
    // The program is started from its assembly path through dotnet, with the site folder as its
    // only argument; the working folder is where it looks for Checklists and Exclusions.xml.
    ProcessStartInfo start = new ProcessStartInfo("dotnet");
    start.ArgumentList.Add(typeof(Project).Assembly.Location);
    start.ArgumentList.Add(Site.Folder);
    start.WorkingDirectory = folder;
    start.RedirectStandardOutput = true;
    using (Process process = Process.Start(start)) {
      // Reading the output to the end before WaitForExit keeps a full pipe buffer from stalling
      // the child process.
      String output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      Assert.Equal(0, process.ExitCode);
      return output;
    }
  }

  [Fact]
  public void PrintsTheExampleCheckListsViolations() {
    String output = Run(null);
    Assert.Contains("Avoid string concatenation in page code (Warning)", output);
    Assert.Contains("  SampleSite: SampleSite.DefaultPage.Page_Load(System.Object,System.EventArgs) at " + Path.Combine(Site.Folder, "Default.aspx.cs") + ", line 17", output);
    Assert.Contains("    String concatenation: consider a StringBuilder.", output);
  }

  [Fact]
  public void ReportsTheFilesThatExclusionsNames() {
    // Excluding the site's assembly by file name produces a Message line and no violations from
    // Page_Load.
    String output = Run("<Exclusions><Exclude>SampleSite.dll</Exclude></Exclusions>");
    Assert.Contains("Message: SampleSite.dll: The assembly " + Site.Assembly + " was excluded from analysis.", output);
    Assert.DoesNotContain("SampleSite.DefaultPage.Page_Load", output);
  }
}
