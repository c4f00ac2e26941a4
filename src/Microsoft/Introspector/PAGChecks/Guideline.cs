/*
 * Looks up a check's guideline text in the XML resources embedded in an assembly and copies it
 * into a Guideline object. GetGuideline loads each resource whose name ends in .xml, in the order
 * the assembly lists them, and passes the first guideline element whose name attribute matches to
 * Read, which fills the fields from that element's attributes and child elements.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Xml;

namespace Microsoft.Introspector.PAGChecks {

  /// <summary>
  /// A check's guideline, as its check list's embedded XML file gives it.
  /// </summary>
  public class Guideline {
    /// <summary>
    /// Fields start empty, so an element or attribute the XML leaves out reads as "" rather than
    /// null.
    /// </summary>
    public String Title = "";
    public String Description = "";
    public String Severity = "";
    public String Category = "";
    public String Content = "";
    public Dictionary<String, String> ReviewerComments = new Dictionary<String, String>();
    public Dictionary<String, String> ViolationComments = new Dictionary<String, String>();
    public List<String> References = new List<String>();
    public Boolean EscapeFormatting;
  }

  /// <summary>
  /// Reads guidelines from the XML files embedded in a check list's assembly:
  /// &lt;guidelines&gt;&lt;guideline name="Check" severity="Warning" category="..." escapeFormatting="false"&gt;
  /// with title, description, content, reviewerComment key="Comment1", violationComment key="Comment1"
  /// and reference elements.
  /// </summary>
  public static class GuidelineReader {
    public static Guideline GetGuideline(String name, Assembly assembly) {
      foreach (String resource in assembly.GetManifestResourceNames()) {
        if (!resource.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
          continue;
        XmlDocument doc = new XmlDocument();
        // With no resolver, DTDs and external entities the XML refers to are not fetched.
        doc.XmlResolver = null;
        using (System.IO.Stream stream = assembly.GetManifestResourceStream(resource))
          doc.Load(stream);
        foreach (XmlElement element in doc.GetElementsByTagName("guideline"))
          if (element.GetAttribute("name") == name)
            return Read(element);
      }
      // Reached when no embedded .xml resource holds a guideline of that name; the name comparison
      // is exact and case-sensitive.
      throw new InvalidOperationException("No guideline for the check " + name + " is embedded in " + assembly.GetName().Name + ".");
    }

    private static Guideline Read(XmlElement element) {
      Guideline guideline = new Guideline();
      guideline.Severity = element.GetAttribute("severity");
      guideline.Category = element.GetAttribute("category");
      // Only an explicit "true", in any case, sets EscapeFormatting; a missing attribute reads as
      // "" and leaves it false.
      guideline.EscapeFormatting = element.GetAttribute("escapeFormatting").Equals("true", StringComparison.OrdinalIgnoreCase);
      foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>()) {
        // A repeated title, description or content keeps the last one; comments are keyed by their
        // key attribute, so a repeated key also keeps the last text and a missing key files the
        // text under "".
        switch (child.Name) {
          case "title": guideline.Title = child.InnerText; break;
          case "description": guideline.Description = child.InnerText; break;
          case "content": guideline.Content = child.InnerText; break;
          case "reviewerComment": guideline.ReviewerComments[child.GetAttribute("key")] = child.InnerText; break;
          case "violationComment": guideline.ViolationComments[child.GetAttribute("key")] = child.InnerText; break;
          // References keep document order, duplicates included.
          case "reference": guideline.References.Add(child.InnerText); break;
        }
      }
      return guideline;
    }
  }
}
