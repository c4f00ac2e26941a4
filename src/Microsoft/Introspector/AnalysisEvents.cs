using System;

namespace Microsoft.Introspector {

  public enum MessageSeverity {
    Error,
    Message
  }

  /// <summary>
  /// An error or message of the analysis: the module it concerns and what is wrong.
  /// </summary>
  public class AnalysisErrorEventArgs : EventArgs {
    public Exception Error;
    public MessageSeverity Severity;
    public String Module;
    public String Comments;
  }

  public class AnalysisStatusEventArgs : EventArgs {
    public String StatusMessage;
  }

  public delegate void AnalysisErrorEventHandler(Object sender, AnalysisErrorEventArgs e);

  public delegate void AnalysisStatusEventHandler(Object sender, AnalysisStatusEventArgs e);
}
