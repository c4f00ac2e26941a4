/*
 * Recovers what a foreach loop iterates over and which local receives each element, by walking a
 * method body once from the constructor and watching local assignments and declarations. Found
 * checks two patterns: the enumerator local being set from a GetEnumerator() call, which gives the
 * source, and a local being set from the enumerator's Current, directly or through a cast, which
 * gives the target. The three getters only read that state and return "" for whatever was not
 * seen.
 */
using System;
using System.Compiler;

namespace Microsoft.Introspector {

  /// <summary>
  /// For a foreach loop's enumerator, finds in the method where the enumerator is taken from a
  /// GetEnumerator() call and the local that is assigned from its Current.
  /// </summary>
  public class EnumeratorFinder : StandardVisitor {
    /// <summary>
    /// Name of the enumerator local; it stays null when the constructor got no local or a method
    /// without a body, and then nothing is ever matched.
    /// </summary>
    private Identifier _enumerator;
    private Expression _source;
    private Identifier _targetVariable;
    private TypeNode _targetType;

    public EnumeratorFinder(Expression enumerator, Method method) {
      Local local = enumerator as Local;
      if (local == null || method.Body == null)
        return;
      this._enumerator = local.Name;
      Visit(method.Body);
    }

    public String GetForEachSourceEnumerable() {
      return this._source == null ? "" : Project.PrintNode(this._source);
    }

    public String GetForEachTargetVariable() {
      return this._targetVariable == null ? "" : this._targetVariable.Name;
    }

    public String GetForEachTargetType() {
      return this._targetType == null ? "" : this._targetType.FullName;
    }

    private void Found(Identifier name, TypeNode type, Expression value) {
      MethodCall call = value as MethodCall;
      // Only the enumerator's own local counts here, and the source is the object GetEnumerator()
      // was called on, so e = list.GetEnumerator() gives list; a later such assignment replaces an
      // earlier one.
      if (name == this._enumerator && call != null && ((MemberBinding)call.Callee).BoundMember.Name.Name == "GetEnumerator")
        this._source = ((MemberBinding)call.Callee).TargetObject;
      MemberBinding current = value as MemberBinding;
      if (value is UnaryExpression && value.NodeType == NodeType.Cast)
        current = ((UnaryExpression)value).Operand as MemberBinding;
      Local target = current == null ? null : current.TargetObject as Local;
      // The first assignment from Current wins, so a later read of Current in the loop body does
      // not replace the loop variable. Current shows up as a MemberBinding because AddCall turns a
      // parameterless get_Current() into a binding to the property.
      if (this._targetVariable == null && target != null && target.Name == this._enumerator && current.BoundMember.Name.Name == "Current") {
        this._targetVariable = name;
        this._targetType = type;
      }
    }

    public override Statement VisitAssignmentStatement(AssignmentStatement assignment) {
      Local local = assignment.Target as Local;
      if (local != null)
        Found(local.Name, local.Type, assignment.Source);
      return base.VisitAssignmentStatement(assignment);
    }

    public override Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations) {
      foreach (LocalDeclaration declaration in localDeclarations.Declarations)
        Found(declaration.Name, localDeclarations.Type, declaration.InitialValue);
      return base.VisitLocalDeclarationsStatement(localDeclarations);
    }
  }
}
