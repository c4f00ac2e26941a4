using System;
using System.Collections.Generic;
using System.Compiler;

namespace Microsoft.Introspector {

  /// <summary>
  /// A COM interop wrapper type and the path of the COM library it wraps (null when that library is
  /// not among the project's files).
  /// </summary>
  public class ComObject {
    public String ComDll;
    public TypeNode Type;

    public ComObject(String comDll, TypeNode type) {
      this.ComDll = comDll;
      this.Type = type;
    }
  }

  public class ComObjects : List<ComObject> {
  }
}
