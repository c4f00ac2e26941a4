using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Introspector {

  /// <summary>
  /// A file of the analysed site: an assembly, a text file that the code reads or searches, or
  /// another file, which is not analysed.
  /// </summary>
  public class ProjectFile {
    public enum FileType {
      Binary,
      Text,
      Other
    }

    private static readonly String[] TextExtensions = new String[] { ".aspx", ".ascx", ".asax", ".asmx", ".master", ".config", ".cs", ".vb" };

    public String FilePath;
    public FileType Type;

    public ProjectFile(String path) {
      this.FilePath = path;
      String extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
      if (extension == ".dll" || extension == ".exe")
        this.Type = FileType.Binary;
      else if (Array.IndexOf(TextExtensions, extension) >= 0)
        this.Type = FileType.Text;
      else
        this.Type = FileType.Other;
    }

    /// <summary>
    /// Whether the XML file has an element of that name whose attribute has that value, names and
    /// value compared ignoring case.
    /// </summary>
    public Boolean Search(String filePath, String element, String attribute, String value) {
      try {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.XmlResolver = null;
        doc.Load(filePath);
        foreach (System.Xml.XmlNode node in doc.GetElementsByTagName("*")) {
          if (!node.Name.Equals(element, StringComparison.OrdinalIgnoreCase))
            continue;
          foreach (System.Xml.XmlAttribute att in node.Attributes)
            if (att.Name.Equals(attribute, StringComparison.OrdinalIgnoreCase) && att.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
              return true;
        }
      } catch (System.Xml.XmlException) {
      }
      return false;
    }

    /// <summary>
    /// How often the token stands as a whole word in this file; 0 for a file that is not text.
    /// </summary>
    internal Int64 CountToken(String token) {
      if (this.Type != FileType.Text)
        return 0;
      String text = System.IO.File.ReadAllText(this.FilePath);
      return Regex.Matches(text, @"(?<!\w)" + Regex.Escape(token) + @"(?![\w])").Count;
    }
  }

  /// <summary>
  /// The files of a project, at most max of them.
  /// </summary>
  public class ProjectFiles : IEnumerable<ProjectFile> {
    private List<ProjectFile> files = new List<ProjectFile>();
    private Int32 max;

    public ProjectFiles(Int32 max) {
      this.max = max;
    }

    public Int32 Count {
      get { return files.Count; }
    }

    public ProjectFile this[Int32 index] {
      get { return files[index]; }
    }

    public void Add(ProjectFile file) {
      if (files.Count >= max)
        throw new InvalidOperationException("You have exceeded the maximum file count.");
      files.Add(file);
    }

    public IEnumerator<ProjectFile> GetEnumerator() {
      return files.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return files.GetEnumerator();
    }

    public Int64 SearchWithTokenCount(String token) {
      Int64 count = 0;
      foreach (ProjectFile file in files)
        count += file.CountToken(token);
      return count;
    }

    public Int64 SearchWithTokenCount(ArrayList tokens) {
      Int64 count = 0;
      foreach (String token in tokens)
        count += this.SearchWithTokenCount(token);
      return count;
    }

    /// <summary>
    /// The token count in the .config files; the other two arguments are not used.
    /// </summary>
    public Int64 SearchInConfigFilesWithTokenCount(String token, String element, String attribute) {
      Int64 count = 0;
      foreach (ProjectFile file in files)
        if (file.FilePath.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
          count += file.CountToken(token);
      return count;
    }

    /// <summary>
    /// A line for each file that has the token: its path and the count.
    /// </summary>
    public String SearchWithFileTokenCount(String token) {
      StringBuilder sb = new StringBuilder();
      foreach (ProjectFile file in files) {
        Int64 count = file.CountToken(token);
        if (count > 0)
          sb.Append(file.FilePath + " : " + count + "\n");
      }
      return sb.ToString();
    }
  }
}
