using System;
using System.Collections.Generic;
using System.Web;

namespace Microsoft.Introspector
{
  /// <summary>
  /// Encapuslates data about a rule-violation
  /// </summary>
  public class Violation
  {
#region instance members
    /// <summary>
    /// The module in which the violation was found
    /// </summary>
    public string Module;

    /// <summary>
    /// The type(class,enum etc) in which the violation was found
    /// </summary>
    public string Type;

    /// <summary>
    /// Type of the source location of the violation.
    /// </summary>
    public string SourceType;

    /// <summary>
    /// The memeber in which the violation was found
    /// </summary>
    public string Member;

    /// <summary>
    /// Statement text for the violation; no summary is given and no code here sets it.
    /// </summary>
    public string Statement;

    /// <summary>
    /// The source location of the violation
    /// </summary>
    public string Source;

    /// <summary>
    /// The line number in the above source location, where the violation occured
    /// </summary>
    public Int32 Line;

    /// <summary>
    /// Comments which describe the violation.
    /// </summary>
    public string Comments;

    /// <summary>
    /// Defines the formattable reviewer-comments. 
    /// Usually used to annotate the source location.
    /// </summary>
    public Dictionary<string, string> CommentsFormatStrings;

    /// <summary>
    /// The arguments for the <see ref="CommentsFormatStrings">format-strings</see> if available.
    /// </summary>
    public Dictionary<string, object[]> CommentsArguments;
    /// <summary>
    /// dflt ctor
    /// </summary>
    public Violation() { }
#endregion instance members
  }
}
