using System;
using System.Compiler;
using Microsoft.Introspector;
using Xunit;

public class ScratchTests {
  [Fact]
  public void Dump() {
    foreach (String path in new String[] { "../../../../SampleSite", "Introspector.dll", "xunit.core.dll", "xunit.execution.dotnet.dll", "/usr/share/dotnet/shared/Microsoft.NETCore.App/10.0.12/System.Linq.dll", "/usr/share/dotnet/shared/Microsoft.NETCore.App/10.0.12/System.Private.Xml.dll" }) {
    String site = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, path));
    Project p = new Project();
    p.EnableAnalysisOfMicrosoftNamespaces = true;
    p.AnalysisError += (s, e) => System.IO.File.AppendAllText("/tmp/scratch/out.txt", "ERR " + e.Module + " " + e.Comments + "\n");
    var sw = System.Diagnostics.Stopwatch.StartNew();
    p.Load(new String[] { site }, new String[0]);
    var sb = new System.Text.StringBuilder();
    foreach (Module m in p.Modules)
      foreach (TypeNode t in m.Types) {
        sb.Append("TYPE " + t.FullName + " : " + (t.BaseType == null ? "-" : t.BaseType.FullName) + "\n");
        foreach (Member mem in t.Members)
          if (mem is Method) sb.Append(Project.PrintMethod((Method)mem));
      }
    System.IO.File.WriteAllText("/tmp/scratch/dump" + System.IO.Path.GetFileName(path) + ".txt", sb.ToString());
    System.IO.File.AppendAllText("/tmp/scratch/out.txt", path + " " + sw.ElapsedMilliseconds + "ms methods " + p.Methods.Count + "\n");
    }
  }
}
