/*
 * Runs the analyser from the command line. With no arguments it prints usage and returns 1.
 * Otherwise it sends the Project's error and status events to the console, loads the given paths
 * with the excluded names, and runs each enabled item of each enabled check list in order.
 * Violations print only while OutputReport is set, and the project is closed before returning 0.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Introspector {

  /// <summary>
  /// The program's start: loads the files and folders it is given as a site, runs the check lists
  /// of the Checklists folder under the current directory and prints their violations. File names
  /// listed in Exclusions.xml in the current directory are not analysed.
  /// </summary>
  public static class Program {
    public static Int32 Main(String[] args) {
      if (args.Length == 0) {
        Console.WriteLine("Usage: Introspector <file or folder> [<file or folder> ...]");
        Console.WriteLine("Check lists are loaded from ./Checklists; ./Exclusions.xml lists file names to skip:");
        Console.WriteLine("  <Exclusions><Exclude>ThirdParty.dll</Exclude></Exclusions>");
        return 1;
      }
      Project project = new Project();
      project.AnalysisError += delegate(Object sender, AnalysisErrorEventArgs e) {
        Console.WriteLine(e.Severity + ": " + e.Module + ": " + e.Comments);
      };
      project.AnalysisStatus += delegate(Object sender, AnalysisStatusEventArgs e) {
        Console.WriteLine(e.StatusMessage);
      };
      // The exclusions are read from a path relative to the current directory before Load, which
      // receives them.
      project.Load(args, ReadExclusions("Exclusions.xml"));
      foreach (PAGChecks.CheckList checkList in project.CheckLists) {
        if (!checkList.IsEnabled)
          continue;
        foreach (PAGChecks.CheckItem checkItem in checkList.CheckListItems) {
          if (!checkItem.IsEnabled)
            continue;
          // Check runs even when OutputReport is false; only the printing is skipped.
          checkItem.Check(project);
          if (!project.OutputReport)
            continue;
          Console.WriteLine(checkItem.Title + " (" + checkItem.Severity + ")");
          foreach (Violation v in checkItem.Violations) {
            Console.WriteLine("  " + v.Module + ": " + v.Member + " at " + v.Source + ", line " + v.Line);
            Console.WriteLine("    " + v.Comments);
          }
        }
      }
      project.Close();
      return 0;
    }

    private static String[] ReadExclusions(String path) {
      List<String> exclusions = new List<String>();
      if (System.IO.File.Exists(path)) {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        // With XmlResolver cleared, Load fetches no external DTD or entity that the file names.
        doc.XmlResolver = null;
        doc.Load(path);
        // Any element child with non-blank trimmed text counts, whatever its name; comments and
        // blank elements are skipped.
        foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
          if (node is System.Xml.XmlElement && node.InnerText.Trim() != "")
            exclusions.Add(node.InnerText.Trim());
      }
      // A missing file gives an empty array.
      return exclusions.ToArray();
    }
  }
}
