using System;
using System.Collections;
using System.Compiler;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;

namespace Microsoft.Introspector.PAGChecks
{
  public class CheckItem 
  {  
    /// <summary>
    /// Keys into ReviewerComments and ViolationComments loaded from the guideline resource.
    /// </summary>
    public const String CommentKey1 = "Comment1";
    public const String CommentKey2 = "Comment2";
    public const String CommentKey3 = "Comment3";
    public const String CommentKey4 = "Comment4";
    public const String CommentKey5 = "Comment5";
    public const String CommentKey6 = "Comment6";
    public const String CommentKey7 = "Comment7";
    public const String CommentKey8 = "Comment8";
    public const String CommentKey9 = "Comment9";
    public const String CommentKey10 = "Comment10";

    public const string AdditionalCommentKey = "AdditionalComments";


    #region public enums
    public enum SeverityLevel
    {
      None,
      Warning,
      CriticalWarning,
      Error,
      CriticalError
    }
    #endregion
    #region protected/private data members

    public string Name;
    public CheckList checkList;
    public string Title;
    public string Description;
    public string Guideline;
    public string Category;
    public Dictionary<string, string> ReviewerComments;
    public Dictionary<string, string> ViolationComments;
    
    public StringBuilder Comments;
    public StringBuilder Recommendations;
    public string References;
    public StringBuilder AdditionalComments;
    public bool IsConcern;

    private Assembly Assembly;
    public List<Violation> Violations;
    public int ViolationCount;
    public bool EscapeFormatting;

    public bool IsEnabled=true;
    public SeverityLevel Severity;
    #endregion
    #region Constructor
    public CheckItem(String name)
    {
      Name = name;
      Severity = SeverityLevel.None;
      Comments = new StringBuilder();
      Recommendations = new StringBuilder();
      AdditionalComments = new StringBuilder();
      ReviewerComments = new Dictionary<string, string>();
      ViolationComments = new Dictionary<string, string>();
      Violations = new List<Violation>();
      // The assembly of the concrete subclass, so each check's guideline resources are read from
      // its own assembly.
      Assembly = System.Reflection.Assembly.GetAssembly(this.GetType());
      // Runs last because it replaces the dictionaries just created with the guideline's own.
      LoadResources(name);
    }
    #endregion

    #region Public Methods

    private void LoadResources(string name)
    {
      Guideline guideline = GuidelineReader.GetGuideline(name,Assembly);
      Title = guideline.Title;
      Description = guideline.Description;
      Severity = ConvertStringToSeverity(guideline.Severity);
      Category = guideline.Category;
      Guideline = guideline.Content;
      ReviewerComments = guideline.ReviewerComments;
      ViolationComments = guideline.ViolationComments;
      StringBuilder tempRef = new StringBuilder();
      foreach (string reference in guideline.References)
        tempRef.Append(reference);
      References = tempRef.ToString();
      EscapeFormatting = guideline.EscapeFormatting;
    }
    public void FormatReviewerComments(string key, object FormatValue)
    {
      // Overwrites the stored template, so a second call formats the already formatted text.
      ReviewerComments[key] = string.Format(ReviewerComments[key], FormatValue);
    }

    public void FormatReviewerComments(string key, object[] FormatValues)
    {
      ReviewerComments[key] = string.Format(ReviewerComments[key], FormatValues);
    }

    /// <summary>
    /// Gets the reviewer comments after performing the specified Formatting.
    /// </summary>
    /// <param name="key">The key for the ReviewerComment which has to be returned.</param>
    /// <param name="FormatValue">The argument corresponding to the formatting specified in the string.</param>
    /// <returns></returns>
    public string GetFormattedReviewerComments(string key, object FormatValue)
    {
      return string.Format(ReviewerComments[key], FormatValue);
    }

    /// <summary>
    /// Gets the reviewer comments after performing the specified Formatting.
    /// </summary>
    /// <param name="key">The key for the ReviewerComment which has to be returned.</param>
    /// <param name="FormatValue">The arguments corresponding to the formatting specified in the string.</param>
    /// <returns></returns>
    public string GetFormattedReviewerComments(string key, object[] FormatValues)
    {
      return string.Format(ReviewerComments[key], FormatValues);
    }

    /// <summary>
    /// Gets the Reviewer Comments. These comments are specific to a CheckItem, and not the particular violation.
    /// The reviewer has the option of specifying how they display reviewer comments. 
    /// Typically, the reviewer comments could be about recommendations to fix the violation.
    /// </summary>
    /// <param name="key">Index of the reviewer comment.</param>
    /// <returns></returns>
    public string GetReviewerComments(string key)
    {
      return ReviewerComments[key];
    }

    /// <summary>
    /// Gets the Violation Comments. These comments are specific to a Violation of a CheckItem.
    /// </summary>
    /// <param name="key">Index of the Violation comment.</param>
    /// <returns></returns>
    public string GetViolationComments(string key)
    {
      return ViolationComments[key];
    }

    public void Reset()
    {
      // Recommendations and AdditionalComments are kept across Reset.
      Comments.Remove(0, Comments.Length);
      Violations.Clear();
      IsConcern = false;
    }

    public string GetFormattedViolationComments(string key, object FormatValue)
    {
      return string.Format(ViolationComments[key], FormatValue);
    }

    public string GetFormattedViolationComments(string key, object[] FormatValues)
    {
      return string.Format(ViolationComments[key], FormatValues);
    }

    #endregion
   
    private SeverityLevel ConvertStringToSeverity(String severity)
    {
      // Names are matched ignoring case; unknown names give None.
      if (Array.Exists(Enum.GetNames(typeof(SeverityLevel)), n => n.Equals(severity, StringComparison.OrdinalIgnoreCase)))
      {
        return (SeverityLevel)Enum.Parse(typeof(SeverityLevel), severity, true);
      }
      else
      {
        return SeverityLevel.None;
      }
    }

    /// <summary>
    /// Base check finds nothing; subclasses override it to record violations.
    /// </summary>
    virtual public CheckItem Check(Project project)
    {
      return this;
    }
  }

	/// <summary>
	/// Items added through Add, Insert or the indexer get checkList set to this list.
	/// </summary>
	public class CheckList : System.Collections.CollectionBase
  {
    public AssemblyNode AssNode;
    public string Name;
    public CultureInfo cultureInfo;
    public ArrayList CheckListItems;
    public string ResourceName;
    public Assembly ResourceAssembly;
    public bool IsEnabled = true;

    public CheckList(AssemblyNode assNode, System.Collections.ArrayList checkListItems, string resourceName, Assembly resourceAssembly)
    {
      AssNode = assNode;
      Name = assNode.Name.ToString();
      CheckListItems = checkListItems;
      ResourceName = resourceName;
      ResourceAssembly = resourceAssembly;
    }

    public CheckItem this[int index]
    {
      get { return ((CheckItem)List[index]); }
      set { value.checkList = this; List[index] = value; }
    }

    public int Add(CheckItem value)
    {
      value.checkList = this;
      return (List.Add(value));
    }

    public int IndexOf(CheckItem value)
    {
      return (List.IndexOf(value));
    }

    public void Insert(int index, CheckItem value)
    {
      value.checkList = this;
      List.Insert(index, value);
    }

    public void Remove(CheckItem value)
    {
      List.Remove(value);
    }

    public bool Contains(CheckItem value)
    {
      return (List.Contains(value));
    }

    protected override void OnInsert(int index, Object value)
    {
      // Any CheckItem is accepted, directly derived or through middle classes.
      if (!(value is CheckItem))
        throw new ArgumentException("value must be of type CheckItem.", "value");
    }

    protected override void OnRemove(int index, Object value)
    {
      if (!(value is CheckItem))
        throw new ArgumentException("value must be of type CheckItem.", "value");
    }

    protected override void OnSet(int index, Object oldValue, Object newValue)
    {
      if (!(newValue is CheckItem))
        throw new ArgumentException("newValue must be of type CheckItem.", "newValue");
    }

    protected override void OnValidate(Object value)
    {
      if (!(value is CheckItem))
        throw new ArgumentException("value must be of type CheckItem.");
    }

  }
}
