/*
 * Shared fixture for all the test classes. It finds the repository root by walking up from the
 * test binaries, holds the paths to the sample site and the sample check list, and loads the site
 * once, on first use, into a Project that most tests read. Helpers load other paths into fresh
 * projects that report to an error list, make unique temporary folders, and find methods and their
 * traces by type and name.
 */
using System;
using System.Collections.Generic;
using System.Compiler;
using System.IO;
using Microsoft.Introspector;
using Xunit;

// Tests share the console and the loaded sample, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The sample site, loaded once through Project.Load as the program loads it, and the paths the
/// tests use.
/// </summary>
public static class Site {
  public static readonly String Root = FindRoot();
  public static readonly String Folder = Path.Combine(Root, "tests", "SampleSite");
  public static readonly String Assembly = Path.Combine(Folder, "bin", "SampleSite.dll");
  public static readonly String ExampleChecklist = Path.Combine(Root, "examples", "SampleChecklist", "bin", "SampleChecklist.dll");
  /// <summary>
  /// Set on the first read of Project; test parallelization is off, so no two tests race on this
  /// null check.
  /// </summary>
  private static Project project;

  public static Project Project {
    get {
      if (project == null)
        project = Load(new List<AnalysisErrorEventArgs>(), Folder);
      return project;
    }
  }

  private static String FindRoot() {
    // Walks up parent folders until it reaches one that contains tests/SampleSite.
    String dir = AppContext.BaseDirectory;
    while (!Directory.Exists(Path.Combine(dir, "tests", "SampleSite")))
      dir = Path.GetDirectoryName(dir);
    return dir;
  }

  public static Project Load(List<AnalysisErrorEventArgs> errors, params String[] paths) {
    Project p = new Project();
    // Each load points CheckListDllPath at an unused Checklists path under a new temporary folder,
    // so it picks up no check lists from the working directory.
    p.CheckListDllPath = Path.Combine(TempFolder(), "Checklists");
    // Errors raised through AnalysisError are appended to the caller's list.
    p.AnalysisError += (sender, e) => errors.Add(e);
    p.Load(paths, new String[0]);
    return p;
  }

  public static String TempFolder() {
    // A GUID in N format keeps the folders unique across tests and runs.
    String dir = Path.Combine(Path.GetTempPath(), "introspector-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    return dir;
  }

  /// <summary>
  /// Matches the member's short name, so among overloads the first in member order is returned;
  /// when nothing matches it throws ArgumentException naming the type and method.
  /// </summary>
  public static Method Method(String type, String name) {
    foreach (Module m in Project.Modules)
      foreach (TypeNode t in m.Types)
        if (t.FullName == type)
          foreach (Member member in t.Members)
            if (member is Method && member.Name.Name == name)
              return (Method)member;
    throw new ArgumentException(type + "." + name);
  }

  public static Project.MethodTrace Trace(String type, String name) {
    // Traces are keyed by the method's UniqueKey.
    return Project.MethodTraces[Method(type, name).UniqueKey];
  }
}
