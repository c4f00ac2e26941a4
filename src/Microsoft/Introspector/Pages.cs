using System;
using System.Collections.Generic;
using System.Compiler;
using System.Text.RegularExpressions;

namespace Microsoft.Introspector {

  /// <summary>
  /// An .aspx page: the attributes of its @ Page directive, and the type it inherits once Project has
  /// found it.
  /// </summary>
  public class AspxPage {
    public String Inherits;
    public String CodeBehindFile;
    public Boolean EnableViewState;
    public Member CciMember;

    public AspxPage(ProjectFile projectFile) {
      Dictionary<String, String> directive = Directive.Read(projectFile.FilePath, "Page");
      this.Inherits = Directive.Get(directive, "Inherits");
      this.CodeBehindFile = Directive.Get(directive, "CodeBehind");
      if (this.CodeBehindFile == "")
        this.CodeBehindFile = Directive.Get(directive, "CodeFile");
      this.EnableViewState = !Directive.Get(directive, "EnableViewState").Equals("false", StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// An .ascx user control: the attributes of its @ Control directive.
  /// </summary>
  public class Control {
    public String Inherits;
    public Boolean EnableViewState;
    public Member CciMember;

    public Control(ProjectFile projectFile) {
      Dictionary<String, String> directive = Directive.Read(projectFile.FilePath, "Control");
      this.Inherits = Directive.Get(directive, "Inherits");
      this.EnableViewState = !Directive.Get(directive, "EnableViewState").Equals("false", StringComparison.OrdinalIgnoreCase);
    }
  }

  public class AspxPages : List<AspxPage> {
  }

  public class Controls : List<Control> {
  }

  /// <summary>
  /// Reads the attributes of a page's &lt;%@ Page ... %&gt; or &lt;%@ Control ... %&gt; directive.
  /// </summary>
  internal static class Directive {
    internal static Dictionary<String, String> Read(String path, String name) {
      Dictionary<String, String> attributes = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
      Match directive = Regex.Match(System.IO.File.ReadAllText(path), @"<%@\s*" + name + @"\b(.*?)%>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
      if (directive.Success)
        foreach (Match m in Regex.Matches(directive.Groups[1].Value, @"(\w+)\s*=\s*""([^""]*)"""))
          attributes[m.Groups[1].Value] = m.Groups[2].Value;
      return attributes;
    }

    internal static String Get(Dictionary<String, String> attributes, String name) {
      String value;
      return attributes.TryGetValue(name, out value) ? value : "";
    }
  }
}
