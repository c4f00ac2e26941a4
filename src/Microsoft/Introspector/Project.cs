/*
 * Loads binaries, pages, controls and config files from the given paths, walks each kept module
 * with this visitor, and keeps per-method traces that checks query afterwards. ProcessFile and
 * ProcessDirectory gather the files. Each module's walk runs the Visit overrides, which share
 * currentMethodTrace, currentStatement and LoopStack to fill MethodTraces, LoopTraces and the call
 * lists. An assignment, declaration or expression statement that creates or receives an object
 * yields an ObjectInstance, whose constructor runs RelatedNodeFinder to follow the value into
 * later assignments and returns. Config lookups, lazily cached DoesCode counters and search
 * methods then answer questions over what was loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Compiler;


namespace Microsoft.Introspector {

  /// <summary>
  /// This is the main class for the Practices Checker object model.  It provides all necessary things for the framework to function.
  /// 
  /// </summary>
  public class Project : StandardVisitor {
    /// <summary>
    /// Every ProjectFiles built in this class is created with this limit. When Load catches an
    /// exception carrying the file-count message, it reports this number back in the analysis error
    /// it raises.
    /// </summary>
    public const int MaxFiles = 5000;  // 5000 file limit

    /// <summary>
    /// IsDisposable returns false for types whose exact full name is listed here, before it looks
    /// at any interfaces. A type deriving from one of these names is not excluded: it is checked
    /// through its base chain as usual.
    /// </summary>
    private static readonly string[] DisposableExclusions = new string[] {
		"System.Data.DataTable",
		"System.Data.DataSet",
    };

    /// <summary>
    /// Used to store disposable items, instances, related nodes and any disposal issues with them
    /// </summary>
    public class ObjectInstance {
      /// <summary>
      /// The key comes from the creating statement, not from the object node.
      /// VisitLocalDeclarationsStatement can add several instances for one statement, one per
      /// constructor found, and those instances then share a key.
      /// </summary>
      public int UniqueKey;
      public MethodTrace MethodTrace;
      /// <summary>
      /// Disposable, ServicedComponent and CompilerGenerated are all computed once from the type in
      /// the constructor. Because Disposable comes from IsDisposable, types listed in
      /// DisposableExclusions give false here.
      /// </summary>
      public bool Disposable;
      public bool ServicedComponent;
      public TypeNode Type;
      public bool Disposed;
      public MethodCall DisposeMethodCall;
      /// <summary>
      /// InitialStatement is the statement that produced the object: an assignment, a local
      /// declaration statement or an expression statement. ObjectNode is what holds the object: the
      /// assignment target, the first declaration, or the expression statement itself.
      /// </summary>
      public Node InitialStatement;
      public bool Returned;
      public bool CompilerGenerated;
      public Node ObjectNode;
      /// <summary>
      /// RelatedAssignments holds the creating assignment only when the instance came from an
      /// AssignmentStatement. Instances from other statements leave it empty.
      /// </summary>
      public List<AssignmentStatement> RelatedAssignments = new List<AssignmentStatement>();
      public List<RelatedNode> RelatedNodes = new List<RelatedNode>();

      /// <summary>
      /// Every flag is set from the type up front. Before returning, the constructor runs a
      /// RelatedNodeFinder over the whole containing method. Building one instance therefore costs
      /// a full walk of that method body, plus one further walk for each variable the value flows
      /// into.
      /// </summary>
      public ObjectInstance(Node objectNode, Node statement, TypeNode type, MethodTrace methodTrace) {
        this.UniqueKey = statement.UniqueKey;
        this.MethodTrace = methodTrace;
        this.Disposable = Project.IsDisposable(type);
        this.ServicedComponent = Project.IsServicedComponent(type);
        this.ObjectNode = objectNode;
        this.Type = type;
        this.CompilerGenerated = Project.IsGeneratedType(type);
        this.InitialStatement = statement;

        RelatedNode relatedNode;

        // For an assignment, the target is what gets followed. For a = new X(), the finder first
        // looks for statements whose source is a, such as b = a, and then for statements whose
        // source is b.
        if (statement is AssignmentStatement) {
          // The root related node has a null CompareNode and is not itself added to RelatedNodes.
          // It is passed as the finder's parent, so any nested search stops when a chain leads
          // back to an item named like this root.
          relatedNode = new RelatedNode(null, ((AssignmentStatement)statement).Target, statement, methodTrace.Method);
          RelatedNodeFinder relatedNodeFinder = new RelatedNodeFinder(relatedNode, ((AssignmentStatement)statement).Target, methodTrace.Method);
          if (relatedNodeFinder.relatedNodes.Count > 0)
            RelatedNodes.AddRange(relatedNodeFinder.relatedNodes);
          RelatedAssignments.Add((AssignmentStatement)statement);
        } else {
          // Any other statement is itself the compare node. A LocalDeclarationsStatement is
          // matched through its first declaration's name. An ExpressionStatement matches no case
          // in the finder's switches, so RelatedNodes stays empty and Returned stays false.
          relatedNode = new RelatedNode(null, statement, statement, methodTrace.Method);
          RelatedNodeFinder relatedNodeFinder = new RelatedNodeFinder(relatedNode, statement, methodTrace.Method);
          if (relatedNodeFinder.relatedNodes.Count > 0)
            RelatedNodes.AddRange(relatedNodeFinder.relatedNodes);
        }

        // Returned becomes true as soon as any followed node is a Return. Example: for X a = new
        // X(); return a; the declaration is compared by the name a, so the return of a is found
        // and the flag is set.
        foreach (RelatedNode rn in RelatedNodes) {
          if (rn.Node is Return) {
            Returned = true;
            break;
          }
        }
      }
    }

    /// <summary>
    /// Used to store useful loop information
    /// </summary>
    public class LoopTrace {
      /// <summary>
      /// Module is taken from the method's declaring type when the trace is built. Loop is the
      /// While or DoWhile node itself, and LoopType repeats its node type so GetLoopCondition can
      /// switch on it.
      /// </summary>
      public Module Module;
      public Method Method;
      public Node Loop;
      public NodeType LoopType;
      /// <summary>
      /// MethodCalls and MethodCallCount are filled by Project.VisitMethodCall only while this
      /// trace is on top of LoopStack. A call inside a nested while loop therefore counts only
      /// toward the innermost loop.
      /// </summary>
      public List<MethodCall> MethodCalls;
      public Boolean Nested;
      /// <summary>
      /// NestLevel is the depth of LoopStack when the loop was reached, so a while inside one other
      /// while gets 1. It stays 0 when the loop is not nested in a loop of the same method.
      /// </summary>
      public Int32 NestLevel;
      public Node ParentLoop;
      public List<Node> ChildLoops;
      public Int32 MethodCallCount;
      /// <summary>
      /// StatementCount counts only the top-level statements of a while body, so a nested block
      /// counts as a single statement.
      /// </summary>
      public Int32 StatementCount;
      /// <summary>
      /// These fields are filled only for while loops whose condition calls an enumerator's
      /// MoveNext. The three strings are whatever EnumeratorFinder returns, and GetForEachStatement
      /// tolerates any of them being null or empty.
      /// </summary>
      public Boolean IsForEach;
      public String ForEachSourceEnumerable;
      public String ForEachTargetVariable;
      public String ForEachTargetType;

      /// <summary>
      /// The method must have a DeclaringType, because the module is read through it. Both lists
      /// start empty.
      /// </summary>
      public LoopTrace(Method method, Node loop) {
        this.Module = method.DeclaringType.DeclaringModule;
        this.Method = method;
        this.Loop = loop;
        this.LoopType = loop.NodeType;
        this.MethodCalls = new List<MethodCall>();
        this.ChildLoops = new List<Node>();
      }

      /// <summary>
      /// Prints the condition through PrintNode for while and do-while loops. Every other loop type
      /// gives an empty string.
      /// </summary>
      public String GetLoopCondition() {
        var loopCond = "";
        switch (this.LoopType) {
          case NodeType.While:
            loopCond = Project.PrintNode(((While)this.Loop).Condition);
            break;
          case NodeType.DoWhile:
            loopCond = Project.PrintNode(((DoWhile)this.Loop).Condition);
            break;
        }
        return loopCond;
      }

      /// <summary>
      /// With type, variable and source all present, this gives text such as foreach(Int32 i in
      /// list). With only type and variable, the source is shown as &lt;Collection Not
      /// Resolved&gt;. In every other case it returns an empty string.
      /// </summary>
      public String GetForEachStatement() {
        if (!String.IsNullOrEmpty(this.ForEachTargetVariable) &&
                   !String.IsNullOrEmpty(this.ForEachSourceEnumerable) &&
                   !String.IsNullOrEmpty(this.ForEachTargetType)) {
          return "foreach(" + this.ForEachTargetType + " " + this.ForEachTargetVariable + " in " + this.ForEachSourceEnumerable + ")";
        } else if (!String.IsNullOrEmpty(this.ForEachTargetType) && !String.IsNullOrEmpty(this.ForEachTargetVariable)) {
          return "foreach(" + this.ForEachTargetType + " " + this.ForEachTargetVariable + " in <Collection Not Resolved>)";
        }
        return "";
      }
    }

    /// <summary>
    /// Used to hold a node and the statement it is contained within.  Nodes can be Locals, MemberBindings, Literals, etc.
    /// </summary>
    public class RelatedNode {
      /// <summary>
      /// CompareNode is the item the finder was looking for. Node is what it found: an assignment
      /// target, a declaration or a Return. ContainingStatement is the statement holding Node, and
      /// VisitedNode is the node that was walked, which is the method in ObjectInstance's use.
      /// </summary>
      public Node CompareNode;
      public Node Node;
      public Node ContainingStatement;
      public Node VisitedNode;

      /// <summary>
      /// Leaves all four fields null.
      /// </summary>
      public RelatedNode() {
      }
      public RelatedNode(Node compareNode, Node node, Node containingStatement, Node visitedNode) {
        this.CompareNode = compareNode;
        this.Node = node;
        this.ContainingStatement = containingStatement;
        this.VisitedNode = visitedNode;
      }
    }

    /// <summary>
    /// This finds predecessors and successors based on two node types passed in.  A visit node is passed in and visited to find statements.  The class keeps track of which node was found
    /// first using the PredecessorFoundFirst member.  The reason for this, is you can have recursive calls of the same method within a method.
    /// One case we use this class is to ensure Singletons are opened and closed(or disposed) properly.  For each open or close of the singleton, we keep track of a count of each type of method call, and we store the method call expression node.
    /// After that, we ensure they are ordered properly using the PredecessorFoundFirst member, such as, open before close.  If the count is not consistent for the methods you are comparing, we record an error.
    /// </summary>
    public class PredecessorSuccessorFinder : StandardVisitor {
      /// <summary>
      /// Type names are full names, matched exactly or through any base class. Method names are
      /// compared with the bare member name, so every overload of that name matches.
      /// </summary>
      private String _predecessorType;
      private String _predecessorName;
      private String _successorType;
      private String _successorName;
      private Node _visitNode;
      /// <summary>
      /// The counts and PredecessorFoundFirst are complete once the constructor returns, because
      /// the constructor walks the node straight away.
      /// </summary>
      public Int32 PredecessorCount;
      public Int32 SuccessorCount;
      /// <summary>
      /// This flag is decided by whichever matching call is recorded first and is not changed
      /// afterwards. It keeps its default false both when a successor comes first and when no call
      /// matches at all.
      /// </summary>
      public Boolean PredecessorFoundFirst;
      /// <summary>
      /// Holds every matching call in visit order. GetPredecessors and GetSucessors filter this
      /// list, so their results keep the same order.
      /// </summary>
      private List<Node> OrderedPredecessorSuccessors = new List<Node>();

      /// <summary>
      /// All matching happens inside this constructor, so the finder is used by reading its fields
      /// after creation. Walking a different node needs a new instance.
      /// </summary>
      public PredecessorSuccessorFinder(String predecessorType, String predecessorName, String successorType, String successorName, Node visitNode) {
        this._predecessorType = predecessorType;
        this._predecessorName = predecessorName;
        this._successorType = successorType;
        this._successorName = successorName;
        this._visitNode = visitNode;

        Visit(this._visitNode);
      }

      /// <summary>
      /// A call is recorded before base.VisitMethodCall walks its callee and operands. In
      /// Close(Open()) the Close call is therefore seen first, and for an Open/Close pair
      /// PredecessorFoundFirst stays false.
      /// </summary>
      public override Expression VisitMethodCall(MethodCall call) {
        // Only callees bound to a Method take part in matching. Other calls are still walked by
        // the base visitor, so calls nested inside them are found.
        Method m = ((MemberBinding)call.Callee).BoundMember as Method;
        if (m != null) {
          // A match is on the exact type name or on any base class with that name, and on the
          // method name. A call that is not the predecessor is still tested as the successor, so
          // the two may be on the same type.
          if ((m.DeclaringType.FullName == this._predecessorType || Project.TypeInherits(m.DeclaringType, this._predecessorType)) && m.Name.ToString() == this._predecessorName) {
            // A count of zero here means this is the first matching call of either kind. Example:
            // the sequence Open, Close, Open gives PredecessorCount 2, SuccessorCount 1 and
            // PredecessorFoundFirst true.
            if (this.OrderedPredecessorSuccessors.Count == 0)
              this.PredecessorFoundFirst = true;
            this.OrderedPredecessorSuccessors.Add(call);
            ++this.PredecessorCount;
          } else if ((m.DeclaringType.FullName == this._successorType || Project.TypeInherits(m.DeclaringType, this._successorType)) && m.Name.ToString() == this._successorName) {
            if (this.OrderedPredecessorSuccessors.Count == 0)
              this.PredecessorFoundFirst = false;
            this.OrderedPredecessorSuccessors.Add(call);
            ++this.SuccessorCount;
          }
        }
        return base.VisitMethodCall(call);
      }

      /// <summary>
      /// Checks each recorded call again against the predecessor type and name, and keeps the
      /// matching ones in visit order.
      /// </summary>
      public List<Node> GetPredecessors() {
        var oPredecessors = new List<Node>();
        Method m;

        foreach (Node n in this.OrderedPredecessorSuccessors) {
          if (n is MethodCall) {
            m = ((MemberBinding)((MethodCall)n).Callee).BoundMember as Method;
            if (m != null && (m.DeclaringType.FullName == this._predecessorType || Project.TypeInherits(m.DeclaringType, this._predecessorType)))
              if (m.Name.ToString() == this._predecessorName)
                oPredecessors.Add(n);
          }
        }

        return oPredecessors;
      }

      /// <summary>
      /// When predecessor and successor name the same type and method, the visitor counted each
      /// such call only as a predecessor. This filter still returns those calls, so the list then
      /// equals GetPredecessors.
      /// </summary>
      public List<Node> GetSucessors() {
        var oSuccessors = new List<Node>();
        Method m;

        foreach (Node n in this.OrderedPredecessorSuccessors) {
          if (n is MethodCall) {
            m = ((MemberBinding)((MethodCall)n).Callee).BoundMember as Method;
            if (m != null) {
              if (m.DeclaringType.FullName == this._successorType || Project.TypeInherits(m.DeclaringType, this._successorType))
                if (m.Name.ToString() == this._successorName)
                  oSuccessors.Add(n);
            }
          }
        }

        return oSuccessors;
      }
    }

    /// <summary>
    /// This class finds nodes related to coding items, like variables.
    /// The class takes a comparision node(compareNode), starts at a source node(node) and finds all related nodes in the code.
    /// In addition, it can have a 'parent' related node that is passed in for recursion purposes.  As it finds related nodes, it sends them
    /// back to itself to search for more related nodes deeper in the code snippet.  The nestedNodeFinder member is used during recursion to keep the finder alive,
    /// so the relatedNodes list is not reset.  Otherwise, infinite loops occur.  As you visit statements, each statement type is checked in related context to the compareNode, since different
    /// statements have varying structures, e.g. localDeclaration.Name in a LocalDeclaration is different than the source node in an AssignmentsStatement
    /// </summary>
    public class RelatedNodeFinder : StandardVisitor {
      /// <summary>
      /// _compareNode is the variable or binding being followed. _visitNode is the whole node
      /// walked, which is the containing method when ObjectInstance creates the finder.
      /// </summary>
      private Node _compareNode;
      private Node _visitNode;
      private ObjectInstance _objectInstance;
      /// <summary>
      /// The same root is passed unchanged to every nested finder. Each level therefore stops
      /// recursing when it finds a target named like the root.
      /// </summary>
      private RelatedNode _parentRelatedNode;
      /// <summary>
      /// This links to the finder that created this one. Following NestedNodeFinder from here
      /// climbs through every outer finder up to the top-level one, whose link is null.
      /// </summary>
      private RelatedNodeFinder _nestedNodeFinder;

      /// <summary>
      /// This public result list is complete when the constructor returns. It holds the nodes this
      /// finder found, each followed directly by the nodes found by the finder it spawned.
      /// </summary>
      public List<RelatedNode> relatedNodes = new List<RelatedNode>();

      /// <summary>
      /// Starts a search with no parent. RelatedNodesNameSameItem then always gives false, so
      /// nested searches stop only through the already-found check against outer finders.
      /// </summary>
      public RelatedNodeFinder(Node node, Node visitNode) {
        this._compareNode = node;
        this._visitNode = visitNode;
        this._parentRelatedNode = null;
        this._nestedNodeFinder = null;
        Visit(visitNode);
      }

      /// <summary>
      /// ObjectInstance uses this form: the root related node becomes the parent, and the whole
      /// walk runs here in the constructor.
      /// </summary>
      public RelatedNodeFinder(RelatedNode parentRelatedNode, Node node, Node visitNode) {
        this._compareNode = node;
        this._visitNode = visitNode;
        this._parentRelatedNode = parentRelatedNode;
        this._nestedNodeFinder = null;
        Visit(visitNode);
      }

      /// <summary>
      /// Recursion uses this form. Passing the outer finder keeps its relatedNodes reachable, so
      /// targets it has already recorded are skipped instead of being followed again.
      /// </summary>
      public RelatedNodeFinder(RelatedNode parentRelatedNode, Node node, Node visitNode, RelatedNodeFinder nestedNodeFinder) {
        this._compareNode = node;
        this._visitNode = visitNode;
        this._parentRelatedNode = parentRelatedNode;
        this._nestedNodeFinder = nestedNodeFinder;
        Visit(visitNode);
      }

      public RelatedNodeFinder NestedNodeFinder {
        get { return this._nestedNodeFinder; }
        set { this._nestedNodeFinder = value; }
      }

      /// <summary>
      /// Two nodes name the same item when both are local-like and their coerced Locals share a
      /// Name, or when both are member bindings with equal printed-text hashes. A null on either
      /// side gives false. Example: the root of a = new X() and a later a = b both resolve to the
      /// name a.
      /// </summary>
      private Boolean RelatedNodesNameSameItem(RelatedNode node1, RelatedNode node2) {
        if (node1 == null || node2 == null)
          return false;
        if ((node1.Node.NodeType == NodeType.Local || node1.Node.NodeType == NodeType.LocalDeclarationsStatement || node1.Node.NodeType == NodeType.LocalDeclaration) &&
            (node2.Node.NodeType == NodeType.Local || node2.Node.NodeType == NodeType.LocalDeclarationsStatement || node2.Node.NodeType == NodeType.LocalDeclaration)) {
          var l = CoerceNodeToLocal(node1.Node);
          var r = CoerceNodeToLocal(node2.Node);
          if (l.Name == r.Name)
            return true;
        } else if (node1.Node.NodeType == NodeType.MemberBinding && node2.Node.NodeType == NodeType.MemberBinding) {
          if (GetMemberBindingHash((MemberBinding)node1.Node) == GetMemberBindingHash((MemberBinding)node2.Node)) {
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Turns a Local, LocalDeclaration or LocalDeclarationsStatement into a Local carrying its
      /// name, and gives null for any other node type. Every caller here checks the node type
      /// before calling.
      /// </summary>
      private Local CoerceNodeToLocal(Node node) {
        if (node.NodeType == NodeType.Local)
          return (Local)node;
        else if (node.NodeType == NodeType.LocalDeclaration)
          return LocalDeclarationToLocal((LocalDeclaration)node);
        else if (node.NodeType == NodeType.LocalDeclarationsStatement)
          return LocalDeclarationsStatementToLocal((LocalDeclarationsStatement)node);
        return null;
      }

      /// <summary>
      /// Only the first declaration is used, so for int a = 1, b = 2; the statement stands for a
      /// alone.
      /// </summary>
      private Local LocalDeclarationsStatementToLocal(LocalDeclarationsStatement lds) {
        return new Local(lds.Declarations[0].Name, lds.Type);
      }

      /// <summary>
      /// Only Name is set on the new Local, and the callers here read nothing else from it.
      /// </summary>
      private Local LocalDeclarationToLocal(LocalDeclaration ld) {
        return new Local() { Name = ld.Name };
      }

      /// <summary>
      /// Compares UniqueKey values rather than object references.
      /// </summary>
      private Boolean NodesEqual(Node node1, Node node2) {
        return node1.UniqueKey == node2.UniqueKey;
      }

      /// <summary>
      /// Records an assignment whose source is the followed item. It then spawns a nested finder on
      /// the target, which walks the whole visit node again. That nested walk finishes before this
      /// visit goes on, and its results are appended right after the node that caused it.
      /// </summary>
      public override Statement VisitAssignmentStatement(AssignmentStatement assignment) {
        var objectAlreadyFound = false;
        // Only the outer finders' lists are searched, not this finder's own list. A target that an
        // outer finder has already recorded, compared with ==, is skipped, so nested searches do
        // not record and follow the same node again.
        for (RelatedNodeFinder r = this._nestedNodeFinder; r != null; r = r.NestedNodeFinder) {
          foreach (RelatedNode pn in r.relatedNodes)
            if (pn.Node == assignment.Target)
              objectAlreadyFound = true;
        }
        if (!objectAlreadyFound) {
          switch (this._compareNode.NodeType) {
            case NodeType.Local:
              // The source must be a Local with the followed name. Source and target must also not
              // share a UniqueKey, which excludes an assignment whose source and target are the
              // same node.
              if (assignment.Source is Local && ((Local)assignment.Source).Name == ((Local)this._compareNode).Name && !NodesEqual(assignment.Source, assignment.Target)) {
                RelatedNode rn = new RelatedNode(this._compareNode, assignment.Target, assignment, this._visitNode);
                relatedNodes.Add(rn);
                // Breaking here keeps the node just added but does not follow it, because it names
                // the root item again. Example: for a = new X(); b = a; a = b; the search stops at
                // the second a.
                if (RelatedNodesNameSameItem(this._parentRelatedNode, rn))
                  break;
                var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                if (relatedNodeFinder.relatedNodes.Count > 0)
                  relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
              }
              break;
            case NodeType.LocalDeclarationsStatement:
              // For a declaration statement, the followed name is that of its first declaration.
              // The same-UniqueKey test used for Locals is not applied here.
              if (assignment.Source is Local && ((Local)assignment.Source).Name == ((LocalDeclarationsStatement)this._compareNode).Declarations[0].Name) {
                RelatedNode rn = new RelatedNode(this._compareNode, assignment.Target, assignment, this._visitNode);
                relatedNodes.Add(rn);
                if (RelatedNodesNameSameItem(this._parentRelatedNode, rn))
                  break;
                var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                if (relatedNodeFinder.relatedNodes.Count > 0)
                  relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
              }
              break;
            case NodeType.LocalDeclaration:
              // A single LocalDeclaration is matched by its own name, in the same way.
              if (assignment.Source is Local && ((Local)assignment.Source).Name == ((LocalDeclaration)this._compareNode).Name) {
                RelatedNode rn = new RelatedNode(this._compareNode, assignment.Target, assignment, this._visitNode);
                relatedNodes.Add(rn);
                if (RelatedNodesNameSameItem(this._parentRelatedNode, rn))
                  break;
                var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                if (relatedNodeFinder.relatedNodes.Count > 0)
                  relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
              }
              break;
            case NodeType.MemberBinding:
              // Member bindings match when the printed texts of the source and of the followed
              // binding give equal hashes. The recursion test is inverted here, but it has the
              // same effect as the break used in the other cases.
              if (assignment.Source is MemberBinding && GetMemberBindingHash((MemberBinding)assignment.Source) == GetMemberBindingHash((MemberBinding)this._compareNode)) {
                RelatedNode rn = new RelatedNode(this._compareNode, assignment.Target, assignment, this._visitNode);
                relatedNodes.Add(rn);
                if (!RelatedNodesNameSameItem(this._parentRelatedNode, rn)) {
                  var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, assignment.Target, this._visitNode, this);
                  if (relatedNodeFinder.relatedNodes.Count > 0)
                    relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
                }
              }
              break;
            default:
              break;
          }
        }
        return base.VisitAssignmentStatement(assignment);
      }

      /// <summary>
      /// Handles declarations initialised from the followed item, such as X b = a;. The first
      /// declaration becomes the found node and is followed through a nested finder; later
      /// declarations in the same statement are not examined.
      /// </summary>
      public override Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations) {
        var objectAlreadyFound = false;
        // Declarations[0] is read before any check, so the statement must contain at least one
        // declaration.
        LocalDeclaration localDeclaration = localDeclarations.Declarations[0];
        for (RelatedNodeFinder r = this._nestedNodeFinder; r != null; r = r.NestedNodeFinder) {
          foreach (RelatedNode pn in r.relatedNodes)
            if (pn.Node == localDeclaration)
              objectAlreadyFound = true;
        }
        if (!objectAlreadyFound) {
          switch (this._compareNode.NodeType) {
            case NodeType.Local:
              Local l = (Local)this._compareNode;
              if (localDeclaration.InitialValue is Local && l.Name == ((Local)localDeclaration.InitialValue).Name) {
                RelatedNode rn = new RelatedNode(this._compareNode, localDeclaration, localDeclarations, this._visitNode);
                relatedNodes.Add(rn);
                if (RelatedNodesNameSameItem(this._parentRelatedNode, rn))
                  break;
                var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, localDeclaration, this._visitNode, this);
                if (relatedNodeFinder.relatedNodes.Count > 0)
                  relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
              }
              break;
            case NodeType.LocalDeclaration:
            case NodeType.LocalDeclarationsStatement:
              // Both declaration kinds share this branch. A LocalDeclaration compare node is used
              // as it is, while a declaration statement contributes its first declaration.
              LocalDeclaration ld = this._compareNode as LocalDeclaration ?? ((LocalDeclarationsStatement)this._compareNode).Declarations[0];
              if (ld != null && localDeclaration != null && localDeclaration.InitialValue is Local && ld.Name == ((Local)localDeclaration.InitialValue).Name) {
                RelatedNode rn = new RelatedNode(this._compareNode, localDeclaration, localDeclarations, this._visitNode);
                relatedNodes.Add(rn);
                if (RelatedNodesNameSameItem(this._parentRelatedNode, rn))
                  break;
                var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, localDeclaration, this._visitNode, this);
                if (relatedNodeFinder.relatedNodes.Count > 0)
                  relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
              }
              break;
            case NodeType.MemberBinding:
              if (localDeclaration != null && localDeclaration.InitialValue is MemberBinding && GetMemberBindingHash((MemberBinding)localDeclaration.InitialValue) == GetMemberBindingHash((MemberBinding)this._compareNode)) {
                RelatedNode rn = new RelatedNode(this._compareNode, localDeclaration, localDeclarations, this._visitNode);
                relatedNodes.Add(rn);
                if (!RelatedNodesNameSameItem(this._parentRelatedNode, rn)) {
                  var relatedNodeFinder = new RelatedNodeFinder(this._parentRelatedNode, localDeclaration, this._visitNode, this);
                  if (relatedNodeFinder.relatedNodes.Count > 0)
                    relatedNodes.AddRange(relatedNodeFinder.relatedNodes);
                }
              }
              break;
            default:
              break;
          }
        }
        return base.VisitLocalDeclarationsStatement(localDeclarations);
      }

      /// <summary>
      /// A Return ends a chain. No nested finder is started here, and outer finders are not
      /// consulted before recording.
      /// </summary>
      public override Statement VisitReturn(Return Return) {
        switch (this._compareNode.NodeType) {
          case NodeType.LocalDeclaration:
            var trackedLocal = CoerceNodeToLocal(this._compareNode);
            var returnedLocal = Return.Expression as Local;
            // trackedLocal comes from CoerceNodeToLocal and for these node types is never null.
            if (returnedLocal != null && returnedLocal.Name == trackedLocal.Name) {
              RelatedNode rn = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
              relatedNodes.Add(rn);
            }
            break;
          case NodeType.LocalDeclarationsStatement:
            trackedLocal = CoerceNodeToLocal(this._compareNode);
            returnedLocal = Return.Expression as Local;
            if (returnedLocal != null && returnedLocal.Name == trackedLocal.Name) {
              RelatedNode rn = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
              relatedNodes.Add(rn);
            }
            break;
          // For a Local compare node, the returned Local must be the very same object, compared
          // with ==. The declaration cases above compare names instead.
          case NodeType.Local:
            returnedLocal = Return.Expression as Local;
            if (returnedLocal != null && returnedLocal == this._compareNode) {
              RelatedNode rn = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
              relatedNodes.Add(rn);
            }
            break;
          // A returned member binding matches through the same printed-text hash test used for
          // assignments.
          case NodeType.MemberBinding:
            var returnedBinding = Return.Expression as MemberBinding;
            if (returnedBinding != null && GetMemberBindingHash(returnedBinding) == GetMemberBindingHash((MemberBinding)this._compareNode)) {
              RelatedNode rn = new RelatedNode(this._compareNode, Return, Return, this._visitNode);
              relatedNodes.Add(rn);
            }
            break;
          default:
            break;
        }
        return base.VisitReturn(Return);
      }
    }

    /// <summary>
    /// This class actually visits through the code-base in the project.  In this visit, this class builds and stores all kinds of component information.
    /// Method bodies, calls, constructors, local declarations, objects and returns are stored.
    /// In addition, it builds logic about loops, property and assignments.  
    /// This a required class for Practices Checker checks to probe for particular known behaviors in relation to disposing of unmanaged resources or seeing overuse of code in other areas.
    /// </summary>
    public class MethodTrace : StandardVisitor {
      /// <summary>
      /// The key is copied from the method, and it is the same key under which Project.MethodTraces
      /// stores this trace.
      /// </summary>
      public int UniqueKey;
      public Module Module;
      public Method Method;
      /// <summary>
      /// Project.VisitMethodCall sets both fields. RecursiveCall is the statement that was current
      /// at that moment, which is null when the call sat outside an assignment, declaration or
      /// expression statement.
      /// </summary>
      public Boolean Recursive;
      public Statement RecursiveCall;
      /// <summary>
      /// These lists are filled by Project's visit overrides while this trace is current.
      /// Statements holds only expression statements.
      /// </summary>
      public List<AssignmentStatement> Assignments = new List<AssignmentStatement>();
      public List<Statement> Statements = new List<Statement>();
      public List<LocalDeclarationsStatement> LocalDeclarations = new List<LocalDeclarationsStatement>();
      /// <summary>
      /// Gets one entry for each assignment from a call or from a new object, and one for each
      /// constructor found in declarations and expression statements.
      /// </summary>
      public List<ObjectInstance> ObjectInstances = new List<ObjectInstance>();
      public List<MethodCall> MethodCalls = new List<MethodCall>();
      public List<MemberBinding> PropertyCalls = new List<MemberBinding>();
      /// <summary>
      /// Lists the traces of methods that assign this method's call result, each listed at most
      /// once.
      /// </summary>
      public List<MethodTrace> ReturnsTo = new List<MethodTrace>();
      public List<Return> Returns = new List<Return>();
      public List<LoopTrace> Loops = new List<LoopTrace>();
      public List<Try> TryBlocks = new List<Try>();
      public List<Throw> Throws = new List<Throw>();

      /// <summary>
      /// Scratch list shared by every constructor query below. Each query clears it, visits a node
      /// so that VisitConstruct appends to it, and then reads it. Queries must not overlap, and a
      /// list returned by GetConstructorCallFromNode is emptied by the next query.
      /// </summary>
      private List<Construct> currentConstructors = new List<Construct>();
      private List<Node> currentRelatedNodes = new List<Node>();

      /// <summary>
      /// Only the key, the module and the method are set; every list starts empty until Project's
      /// visit fills it.
      /// </summary>
      public MethodTrace(Method method) {
        this.UniqueKey = method.UniqueKey;
        this.Module = method.DeclaringType.DeclaringModule;
        this.Method = method;
      }

      /// <summary>
      /// Passes false for onlyNoArgsConstructors, so a constructor of the type with any arguments
      /// counts.
      /// </summary>
      public Boolean StatementContainsConstructorCall(Statement statement, String type) {
        return this.StatementContainsConstructorCall(statement, type, false);
      }

      /// <summary>
      /// The three overloads differ only in the node they visit. Each gathers constructors into the
      /// shared list and hands it to the private check.
      /// </summary>
      public Boolean ConstructorSetsEnumValue(Statement statement, String type, String enumType, String enumValue) {
        currentConstructors.Clear();
        Visit(statement);
        return this.ConstructorSetsEnumValue(currentConstructors, type, enumType, enumValue);
      }

      public Boolean ConstructorSetsEnumValue(AssignmentStatement assignment, String type, String enumType, String enumValue) {
        currentConstructors.Clear();
        Visit(assignment);
        return this.ConstructorSetsEnumValue(currentConstructors, type, enumType, enumValue);
      }

      public Boolean ConstructorSetsEnumValue(LocalDeclaration declaration, String type, String enumType, String enumValue) {
        currentConstructors.Clear();
        Visit(declaration);
        return this.ConstructorSetsEnumValue(currentConstructors, type, enumType, enumValue);
      }

      /// <summary>
      /// Type names are compared ignoring case here, unlike the other queries. The result is true
      /// for the first constructor of that type with an operand that is a member binding whose type
      /// text and member text equal enumType and enumValue, again ignoring case.
      /// </summary>
      private Boolean ConstructorSetsEnumValue(List<Construct> constructors, String type, String enumType, String enumValue) {
        if (constructors.Count > 0) {
          foreach (Construct cons in constructors)
            if (cons.Type.FullName.Equals(type, StringComparison.InvariantCultureIgnoreCase)) {
              foreach (Expression exp in cons.Operands) {
                var memberBinding = exp as MemberBinding;
                if (memberBinding != null && memberBinding.Type.ToString().Equals(enumType, StringComparison.InvariantCultureIgnoreCase) && memberBinding.BoundMember.ToString().Equals(enumValue, StringComparison.InvariantCultureIgnoreCase))
                  return true;
              }
            }
        }
        return false;
      }

      /// <summary>
      /// Type names compare exactly. With onlyNoArgsConstructors, a constructor counts only when
      /// its bound member's text ends with "()", which is taken as a parameterless constructor. A
      /// constructor whose expression is not a member binding is skipped in that mode.
      /// </summary>
      public Boolean StatementContainsConstructorCall(Statement statement, String type, Boolean onlyNoArgsConstructors) {
        currentConstructors.Clear();
        Visit(statement);
        if (currentConstructors.Count > 0) {
          foreach (Construct cons in currentConstructors)
            if (cons.Type.FullName == type) {
              if (onlyNoArgsConstructors) {
                var memberBinding = cons.Constructor as MemberBinding;
                if (memberBinding != null && memberBinding.BoundMember.ToString().EndsWith("()"))
                  return true;
              } else
                return true;
            }
        }
        return false;
      }

      /// <summary>
      /// A constructor of the exact type anywhere inside the expression gives true, including
      /// constructors nested in arguments.
      /// </summary>
      public Boolean ExpressionContainsConstructorCall(Expression expression, String type) {
        currentConstructors.Clear();
        Visit(expression);
        if (currentConstructors.Count > 0) {
          foreach (Construct cons in currentConstructors)
            if (cons.Type.FullName == type)
              return true;
        }
        return false;
      }

      public Boolean LocalDeclarationContainsConstructorCall(LocalDeclarationsStatement localDeclaration, String type) {
        return this.LocalDeclarationContainsConstructorCall(localDeclaration, type, false);
      }

      /// <summary>
      /// Applies the same rule as StatementContainsConstructorCall to a whole declaration
      /// statement.
      /// </summary>
      public Boolean LocalDeclarationContainsConstructorCall(LocalDeclarationsStatement localDeclaration, String type, Boolean onlyNoArgsConstructors) {
        currentConstructors.Clear();
        Visit(localDeclaration);
        if (currentConstructors.Count > 0) {
          foreach (Construct cons in currentConstructors)
            if (cons.Type.FullName == type) {
              if (onlyNoArgsConstructors) {
                var memberBinding = cons.Constructor as MemberBinding;
                if (memberBinding != null && memberBinding.BoundMember.ToString().EndsWith("()"))
                  return true;
              } else
                return true;
            }
        }
        return false;
      }

      /// <summary>
      /// Returns true for a constructor of the exact type found anywhere under the node.
      /// </summary>
      public Boolean NodeContainsConstructorCall(Node node, String type) {
        currentConstructors.Clear();
        Visit(node);
        if (currentConstructors.Count > 0) {
          foreach (Construct cons in currentConstructors)
            if (cons.Type.FullName == type)
              return true;
        }
        return false;
      }

      /// <summary>
      /// Returns the shared scratch list itself, or null rather than an empty list when nothing was
      /// found. Callers must finish using it before any other query runs on this trace.
      /// </summary>
      public List<Construct> GetConstructorCallFromNode(Node node) {
        currentConstructors.Clear();
        Visit(node);
        if (currentConstructors.Count > 0)
          return currentConstructors;
        return null;
      }

      public Boolean AssignmentContainsConstructorCall(AssignmentStatement assignment, String type) {
        return this.AssignmentContainsConstructorCall(assignment, type, false);
      }

      /// <summary>
      /// Same rule as the statement query, applied to an assignment with both its target and its
      /// source walked.
      /// </summary>
      public Boolean AssignmentContainsConstructorCall(AssignmentStatement assignment, String type, Boolean onlyNoArgsConstructors) {
        currentConstructors.Clear();
        Visit(assignment);
        if (currentConstructors.Count > 0) {
          foreach (Construct cons in currentConstructors)
            if (cons.Type.FullName == type)
              if (onlyNoArgsConstructors) {
                var memberBinding = cons.Constructor as MemberBinding;
                if (memberBinding != null && memberBinding.BoundMember.ToString().EndsWith("()"))
                  return true;
              } else
                return true;
        }
        return false;
      }

      /// <summary>
      /// Runs for every Construct the walk reaches. Appending before the base call puts an outer
      /// constructor ahead of the ones in its arguments, so new A(new B()) yields A and then B.
      /// </summary>
      public override Expression VisitConstruct(Construct cons) {
        currentConstructors.Add(cons);
        return base.VisitConstruct(cons);
      }
    }

    /// <summary>
    /// The project object is constructed and initialized by the compiled managed assemblies logic that is passed into the Project's Load method
    /// </summary>
    public Project() {
      // Replaces the containers made by the field initialisers and creates the ArrayLists that
      // have none. Checklist assemblies are loaded only when the Checklists folder under the
      // current directory exists.
      this.projectFiles = new ProjectFiles(Project.MaxFiles);
      Pages = new AspxPages();
      AscxFiles = new Controls();
      ComObjs = new ComObjects();
      ComDlls = new System.Collections.ArrayList();
      ConfigFiles = new System.Collections.ArrayList();
      CheckLists = new System.Collections.ArrayList();
      SystemTypes.Initialize(true, true);
      if (System.IO.Directory.Exists(CheckListDllPath))
        LoadCheckLists();
    }

    /// <summary>
    /// When EnableAnalysisOfMicrosoftNamespaces is on this always returns false, so every module is
    /// analysed. When it is off, a module with any namespace starting with "system." or
    /// "microsoft." (ignoring case) is skipped as a whole.
    /// </summary>
    private Boolean IsMSAssembly(Module module) {
        NamespaceList nl = module.GetNamespaceList();
        foreach (Namespace n in nl)
        {
            if (!EnableAnalysisOfMicrosoftNamespaces)
            {
                if (n.FullName.ToLower().StartsWith("system.") || n.FullName.ToLower().StartsWith("microsoft."))
                    return true;
            }
        }
        return false;
    }
    public Boolean OutputReport = true;
    /// <summary>
    /// Resolved from the current directory when the object is created. A path assigned later takes
    /// effect only in Load, which loads checklists when none are loaded yet.
    /// </summary>
    public String CheckListDllPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Checklists");
    public ProjectFiles projectFiles = new ProjectFiles(MaxFiles);
    public Dictionary<String, String> Guidelines = new Dictionary<String, String>();
    /// <summary>
    /// Each count starts at -1, meaning not yet computed. The matching DoesCode method fills it on
    /// its first call and reuses it afterwards, including a computed 0.
    /// </summary>
    public Int64 ConcatenationCount = -1;
    public Int64 AsyncKeywordCount = -1;
    public Int64 HttpModuleCount = -1;
    public Int64 ResponseWriteCount = -1;
    public Int64 StringBuilderCount = -1;
    public Int64 AppStateCallCount = -1;
    public Int64 CacheCallCount = -1;
    public Int64 SessionCallCount = -1;
    public Int64 ViewStateCallCount = -1;
    public Int64 StaticPropertyCount = -1;
    public Int64 CookieCallCount = -1;
    /// <summary>
    /// DoesCodeUseViewState overwrites ViewStateEnabled on the call that computes its count.
    /// </summary>
    public Boolean ViewStateEnabled = true;
    public Boolean SessionStateEnabled = true;
    /// <summary>
    /// Holds the while loops being walked, with the innermost on top. VisitWhile pushes and pops
    /// it, and VisitMethodCall reads the top entry.
    /// </summary>
    public Stack<LoopTrace> LoopStack = new Stack<LoopTrace>();
    public List<Module> Modules = new List<Module>();
    public List<TypeNode> Types = new List<TypeNode>();
    public List<AssignmentStatement> AssignmentStatements = new List<AssignmentStatement>();
    public List<MethodCall> MethodCalls = new List<MethodCall>();
    public List<MethodCall> DisposeCalls = new List<MethodCall>();
    public List<Method> Methods = new List<Method>();
    public List<Parameter> Parameters = new List<Parameter>();
    public List<Return> Returns = new List<Return>();
    public List<LoopTrace> LoopTraces = new List<LoopTrace>();
    /// <summary>
    /// Keyed by Method.UniqueKey. VisitMethod adds entries, and VisitAssignmentStatement adds them
    /// for called methods, so a trace can exist for a method that is never walked, with every list
    /// empty except ReturnsTo.
    /// </summary>
    public Dictionary<Int32, MethodTrace> MethodTraces = new Dictionary<int, MethodTrace>();
    /// <summary>
    /// Holds the trace of the method most recently entered by VisitMethod. It is not reset when
    /// that method's walk ends.
    /// </summary>
    public MethodTrace currentMethodTrace;
    /// <summary>
    /// Set during assignment, declaration and expression statement visits and set back to null
    /// after each. This lets VisitMethodCall name the statement that holds a recursive call.
    /// </summary>
    public Statement currentStatement;
    public LoopTrace currentLoopTrace;

    /// <summary>
    /// The load method populates the Project component information from the Reflection and MetaData objects that the Cci supplies.
    /// </summary>
    public void Load(String[] Directories, String[] excludedAssemblies)
    {
        // Resets the file containers and MethodTraces before reading. Each entry is handled as a
        // file or a folder, and anything else only prints a console message.
        this.projectFiles = new ProjectFiles(MaxFiles);
        Pages = new AspxPages();
        AscxFiles = new Controls();
        ComObjs = new ComObjects();
        ComDlls = new System.Collections.ArrayList();
        ConfigFiles = new System.Collections.ArrayList();
        MethodTraces = new Dictionary<int, MethodTrace>();
        try
        {
            foreach (String Dir in Directories)
            {
                // Path is overwritten for each entry, so it ends up holding the last one.
                // GetPagePathFromTypeNode builds page paths from it.
                Path = Dir;
                if (System.IO.File.Exists(Dir))
                    ProcessFile(Dir);
                else if (System.IO.Directory.Exists(Dir))
                    ProcessDirectory(Dir, excludedAssemblies);
                else
                    System.Console.WriteLine(Dir + " is not a\tvalid file or directory.");
            }
        }
        catch(Exception e)
        {
            // Only an exception with exactly this message becomes an analysis error. Entries after
            // the failing one are not read, but the page, control, COM and config loading below
            // still runs on what was read. Any other exception is rethrown.
            if (e.Message == "You have exceeded the maximum file count.")
            {
                AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
                ae.Error = e;
                ae.Severity = MessageSeverity.Error;
                ae.Comments = "Please limit the number of files to below " + MaxFiles + ".";
                OnAnalysisError(ae);
            }
            else
            {
                throw;
            }
        }

        // Checklists load only when none are loaded, so calling Load a second time does not add
        // them again.
        if (CheckLists.Count == 0 && System.IO.Directory.Exists(CheckListDllPath))
            LoadCheckLists();

        // These steps need the file lists and Modules to be complete. Page and control types are
        // looked up in the loaded modules, and the config paths are picked from projectFiles.
        LoadPageMembers();
        LoadControlMembers();
        LoadComObjects();
        MachineConfig = GetMachineConfig();
        WebConfig = GetWebConfig();
        AppConfig = GetAppConfig();
    }
    /// <summary>
    /// Does the same reading as Load, but any exception, the file-count one included, leaves the
    /// constructor. MethodTraces keeps its initialiser here, and checklists load whenever the
    /// folder exists.
    /// </summary>
    public Project(String[] Directories, String[] exclusions) {
      this.projectFiles = new ProjectFiles(Project.MaxFiles);
      CheckLists = new System.Collections.ArrayList();
      Pages = new AspxPages();
      AscxFiles = new Controls();
      ComObjs = new ComObjects();
      ComDlls = new System.Collections.ArrayList();
      ConfigFiles = new System.Collections.ArrayList();

      foreach (String Dir in Directories) {
        Path = Dir;
        if (System.IO.File.Exists(Dir))
          ProcessFile(Dir);
        else if (System.IO.Directory.Exists(Dir))
          ProcessDirectory(Dir, exclusions);
        else
          System.Console.WriteLine(Dir + " is not a\tvalid file or directory.");
      }
      if (System.IO.Directory.Exists(CheckListDllPath))
        LoadCheckLists();
      LoadPageMembers();
      LoadControlMembers();
      LoadComObjects();
      MachineConfig = GetMachineConfig();
      WebConfig = GetWebConfig();
      AppConfig = GetAppConfig();
    }

    /// <summary>
    /// Clears the gathered lists, disposes every loaded module and each checklist's assembly node,
    /// and leaves Modules empty.
    /// </summary>
    public void Close() {
      Pages.Clear();
      AscxFiles.Clear();
      AssignmentStatements.Clear();
      MethodCalls.Clear();
      Parameters.Clear();
      Returns.Clear();
      LoopStack.Clear();
      LoopTraces.Clear();
      Methods.Clear();
      MethodTraces.Clear();
      Types.Clear();
      foreach (Module module in this.Modules)
        module.Dispose();
      this.Modules.Clear();
      foreach (PAGChecks.CheckList cl in CheckLists) {
        cl.AssNode.Dispose();
        cl.CheckListItems.Clear();
      }
      if (CheckListObjects != null)
        CheckListObjects.Clear();
    }

    public String Path;
    public String Title;
    public Boolean TracingEnabled;
    /// <summary>
    /// Each entry is a PAGChecks.CheckList, one for each checklist assembly loaded.
    /// </summary>
    public System.Collections.ArrayList CheckLists;
    public System.Collections.ArrayList CheckListObjects;
    public String SharepointDisposeCheckPath;
    public AspxPages Pages;
    public Controls AscxFiles;
    public ComObjects ComObjs;
    public System.Collections.ArrayList ComDlls;
    public System.Collections.ArrayList ConfigFiles;
    /// <summary>
    /// These hold the path of the first project file whose name ends with the matching config name,
    /// or null when none does.
    /// </summary>
    public String WebConfig;
    public String MachineConfig;
    public String AppConfig;
    /// <summary>
    /// When false, ProcessFile drops files named system.* or microsoft.*, and IsMSAssembly skips
    /// modules with such namespaces.
    /// </summary>
    public Boolean EnableAnalysisOfMicrosoftNamespaces;

    /// <summary>
    /// Reads the embedded guideline XML. Each guideline's title becomes a key, and its content
    /// text, prefixed by a heading such as &lt;h1&gt; Caching&lt;/h1&gt;&lt;hr&gt;, becomes the
    /// value. Dictionary.Add throws on a repeated title.
    /// </summary>
    private Boolean LoadGuidelines() {
      using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Microsoft.Introspector.Guidelines.AspNetPerformance.xml"))) {
        reader.ReadToFollowing("guideline");
        do {
          String title = reader.GetAttribute("title").ToString();
          reader.ReadToFollowing("content");
          String content = "<h1> " + title + "</h1><hr>" + reader.ReadElementContentAsString();
          Guidelines.Add(title, content);
        } while (reader.ReadToFollowing("guideline"));
      }
      return true;
    }

    private String BuildHtml(String guideline) {
      System.Text.StringBuilder html = new System.Text.StringBuilder();
      html.Append("<html>");
      String thisElement = Guidelines[guideline].ToString();
      html.Append("</html>");
      return html.ToString();
    }

    public void DebugWriteCheckItem(Microsoft.Introspector.PAGChecks.CheckItem ci) {
      foreach (KeyValuePair<String, String> kvp in ci.ReviewerComments) {
        System.Diagnostics.Debug.WriteLine("Search String: " + kvp.Key + "\n");
        System.Diagnostics.Debug.WriteLine("Example Fix: " + kvp.Value + "\n");
      }
      foreach (Violation viol in ci.Violations) {
        String location = "";
        if (String.IsNullOrEmpty(viol.Source))
          location = viol.Module + "\\" + viol.Member;
        System.Diagnostics.Debug.WriteLine("Location: " + location);
        System.Diagnostics.Debug.WriteLine("Guideline: " + viol.Comments + "\n");
      }
    }

    /// <summary>
    /// Files count as duplicates when a known file has the same full path, so a file given twice is
    /// read once.
    /// </summary>
    private Boolean ContainsProjectFile(ProjectFiles projectFiles, ProjectFile projectFile) {
      // Full paths are compared as exact strings, so paths differing only in letter case count as
      // different files. Each check scans the whole list.
      for (int i = 0; i < projectFiles.Count; i++) {
        if (System.IO.Path.GetFullPath(projectFiles[i].FilePath) == System.IO.Path.GetFullPath(projectFile.FilePath))
          return true;
      }
      return false;
    }

    private void ProcessFile(String path) {
        // The test looks only at the file name, ignoring case, so Microsoft.Foo.dll or
        // System.Bar.xml is dropped before any other check.
        if (!EnableAnalysisOfMicrosoftNamespaces)
        {
            if (System.IO.Path.GetFileName(path).ToLower().StartsWith("microsoft.") || System.IO.Path.GetFileName(path).ToLower().StartsWith("system."))
                return;
        }
      ProjectFile projectFile = new ProjectFile(path);
      // Files of type Other are dropped before the duplicate check, so they never count toward the
      // file limit.
      if (projectFile.Type == ProjectFile.FileType.Other)
        return;
      // The duplicate check happens before Add, so the file limit counts only distinct files.
      if (ContainsProjectFile(projectFiles, projectFile))
        return;
      projectFiles.Add(projectFile);
      // A binary file is opened as a module. The module is first passed through another visitor,
      // and the result is walked by this one, whose overrides fill MethodTraces, LoopTraces and
      // the call lists as they go; the walked module is then stored in Modules.
      if (projectFile.Type == ProjectFile.FileType.Binary) {
        Module module = GetModule(projectFile.FilePath);
        if (module != null) {
          if (!IsMSAssembly(module)) {
            try {
                Decompiler d = new Decompiler();
              this.Modules.Add(VisitModule(d.VisitModule(module)));
            } catch {
              AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
              ae.Module = module.Name;
              ae.Severity = MessageSeverity.Error;
              ae.Comments = "Failed to decompile module.  This likely indicates that it contains obfuscated code and cannot be analyzed by Practices Checker.  If this is a third-party component please add it to the Exclusions.xml file.";
              this.OnAnalysisError(ae);
            }
          } else {
            AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
            ae.Module = module.Name;
            ae.Severity = MessageSeverity.Error;
            ae.Comments = "Skipped Microsoft module.";
            this.OnAnalysisError(ae);
          }
        } else {
          AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
          ae.Module = projectFile.FilePath;
          ae.Severity = MessageSeverity.Error;
          ae.Comments = "Module was null for this file and was not analyzed.";
          this.OnAnalysisError(ae);
        }
      } else if (projectFile.FilePath.ToUpper().EndsWith(".ASPX")) {
        AspxPage page = new AspxPage(projectFile);
        Pages.Add(page);
      } else if (projectFile.FilePath.ToUpper().EndsWith(".ASCX")) {
        Control ascx = new Control(projectFile);
        AscxFiles.Add(ascx);
      } else if (projectFile.FilePath.ToUpper().EndsWith(".CONFIG")) {
        ConfigFiles.Add(projectFile.FilePath);
      }
      if (TracingEnabled)
        System.Console.WriteLine("Processed file " + path + ".");
    }
    private void ProcessDirectory(String targetDirectory, String[] excludedAssemblies) {
        // Process the list of files found in the directory. 
        String[] filearray = System.IO.Directory.GetFiles(targetDirectory);
        // Files are handled before sub-folders. The 260-character limit applies to the whole path
        // as returned by GetFiles. An exclusion entry Foo.dll matches foo.DLL in any folder, and
        // that file is reported as a message instead of being processed.
        foreach (String file in filearray)
            if (file.Length <= 260)
            {
                var fileInfo = new System.IO.FileInfo(file);
                if (Array.Exists(excludedAssemblies, assemblyName => assemblyName.Equals(fileInfo.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
                    ae.Severity = MessageSeverity.Message;
                    ae.Module = fileInfo.Name;
                    ae.Comments = String.Format("The assembly {0} was excluded from analysis.", fileInfo.FullName);
                    OnAnalysisError(ae);
                }
                else
                    ProcessFile(file);
            }
            else
            {
                AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
                ae.Severity = MessageSeverity.Message;
                ae.Module = "File Load Error";
                ae.Comments = String.Format("The file {0} contains a path greater than 260 characters.", file);
                OnAnalysisError(ae);
            }

        // Recurse into sub-directories.
        String[] dirarray = System.IO.Directory.GetDirectories(targetDirectory);
        // Recursion is depth-first with no depth limit.
        foreach (String dir in dirarray)
            ProcessDirectory(dir, excludedAssemblies);
    }

    /// <summary>
    /// Records a loop trace but does not push it on LoopStack. Calls in a do-while body are
    /// therefore charged to an enclosing while loop, if there is one, and the trace's nesting
    /// fields keep their defaults.
    /// </summary>
    public override Statement VisitDoWhile(DoWhile doWhile) {
      LoopTrace loopTrace = new LoopTrace(currentMethodTrace.Method, doWhile);
      LoopTraces.Add(loopTrace);
      return base.VisitDoWhile(doWhile);
    }

    /// <summary>
    /// Throw and try nodes are stored only while a method trace is current.
    /// </summary>
    public override Statement VisitThrow(Throw Throw) {
      if (currentMethodTrace != null)
        currentMethodTrace.Throws.Add(Throw);
      return base.VisitThrow(Throw);
    }

    public override Statement VisitTry(Try Try) {
      if (currentMethodTrace != null)
        currentMethodTrace.TryBlocks.Add(Try);
      return base.VisitTry(Try);
    }

    public override Statement VisitWhile(While While) {
      try {
        LoopTrace loopTrace = new LoopTrace(currentMethodTrace.Method, While);
        // Nesting is recorded only when the loop on top of the stack belongs to the same method,
        // and the parent then lists this loop in ChildLoops. Example: a while inside one other
        // while gets NestLevel 1.
        if (LoopStack.Count > 0 && LoopStack.Peek().Method == currentMethodTrace.Method) {
          loopTrace.Nested = true;
          loopTrace.NestLevel = LoopStack.Count;
          loopTrace.ParentLoop = LoopStack.Peek().Loop;
          LoopStack.Peek().ChildLoops.Add(While);
        }
        loopTrace.StatementCount = While.Body.Statements.Count;
        // A condition calling IEnumerator.MoveNext, or the MoveNext of a type whose name ends in
        // +Enumerator, marks the loop as a foreach over that enumerator. EnumeratorFinder then
        // supplies the source, variable and type.
        if (While.Condition is MethodCall) {
          MethodCall call = (MethodCall)While.Condition;
          Member member = ((MemberBinding)call.Callee).BoundMember;
          if (member.FullName == "System.Collections.IEnumerator.MoveNext" || member.FullName.EndsWith("+Enumerator.MoveNext")) {
            Expression enumerator = ((MemberBinding)call.Callee).TargetObject;
            loopTrace.IsForEach = true;
            EnumeratorFinder enumeratorFinder = new EnumeratorFinder(enumerator, loopTrace.Method);
            loopTrace.ForEachSourceEnumerable = enumeratorFinder.GetForEachSourceEnumerable();
            loopTrace.ForEachTargetVariable = enumeratorFinder.GetForEachTargetVariable();
            loopTrace.ForEachTargetType = enumeratorFinder.GetForEachTargetType();
          }
        }
        // The trace is pushed before the body is walked, so calls and inner loops see it on top.
        // The finally block pops it once the body is done.
        LoopStack.Push(loopTrace);
        LoopTraces.Add(loopTrace);
        return base.VisitWhile(While);
      } finally {
        LoopStack.Pop();
      }
    }

    /// <summary>
    /// Makes the method's trace current before its body is walked. A trace created earlier, by an
    /// assignment from a call to this method, is reused and keeps its ReturnsTo entries. Each visit
    /// also appends the method to Methods.
    /// </summary>
    public override Method VisitMethod(Method method) {
      if (!MethodTraces.ContainsKey(method.UniqueKey) && !IsMSAssembly(method.DeclaringType.DeclaringModule))
        MethodTraces.Add(method.UniqueKey, new MethodTrace(method));
      currentMethodTrace = MethodTraces[method.UniqueKey];
      Methods.Add(method);
      return base.VisitMethod(method);
    }

    /// <summary>
    /// Stores every assignment. When the source is a call or a new object, an ObjectInstance of the
    /// source's type joins the current trace. For a call bound to a Method, the callee's trace,
    /// created if needed, gets the caller's trace once: x = Make(); inside Run adds Run's trace to
    /// Make's ReturnsTo.
    /// </summary>
    public override Statement VisitAssignmentStatement(AssignmentStatement assignment) {
      try {
        currentStatement = assignment;
        AssignmentStatements.Add(assignment);
        currentMethodTrace.Assignments.Add(assignment);
        switch (assignment.Source.NodeType) {
          case NodeType.Call:
          case NodeType.Calli:
          case NodeType.Callvirt:
            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(assignment.Target, assignment, assignment.Source.Type, currentMethodTrace));
            Member boundMember = ((MemberBinding)((MethodCall)assignment.Source).Callee).BoundMember;
            if (boundMember.NodeType == NodeType.Method) {
              Method calledMethod = (Method)boundMember;
              if (!MethodTraces.ContainsKey(calledMethod.UniqueKey))
                MethodTraces.Add(calledMethod.UniqueKey, new MethodTrace(calledMethod));
              if (!MethodTraces[calledMethod.UniqueKey].ReturnsTo.Contains(currentMethodTrace))
                MethodTraces[calledMethod.UniqueKey].ReturnsTo.Add(currentMethodTrace);
            }
            break;
          case NodeType.Construct:
            currentMethodTrace.ObjectInstances.Add(new ObjectInstance(assignment.Target, assignment, assignment.Source.Type, currentMethodTrace));
            break;
          default:
            break;
        }
        // currentStatement stays set while the base walk visits the call inside, which is how a
        // recursive call learns its statement. The finally block clears it even when an exception
        // is thrown.
        return base.VisitAssignmentStatement(assignment);
      } finally {
        currentStatement = null;
      }
    }

    /// <summary>
    /// Every constructor anywhere in the statement becomes an instance tied to the first
    /// declaration. X a = new X(new Y()); yields two instances, of types X and Y, both with a as
    /// the object node and both with the same UniqueKey.
    /// </summary>
    public override Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations) {
      try {
        currentStatement = localDeclarations;
        if (currentMethodTrace != null) {
          currentMethodTrace.LocalDeclarations.Add(localDeclarations);
          // The query walks the statement with the trace's own visitor, separate from this walk.
          // It returns that trace's shared list, which is read in full here before any later query
          // clears it.
          List<Construct> constructors = currentMethodTrace.GetConstructorCallFromNode(localDeclarations);
          if (constructors != null) {
            foreach (Construct cons in constructors)
              currentMethodTrace.ObjectInstances.Add(new ObjectInstance(localDeclarations.Declarations[0], localDeclarations, cons.Type, currentMethodTrace));
          }
        }
        return base.VisitLocalDeclarationsStatement(localDeclarations);
      } finally {
        currentStatement = null;
      }
    }

    /// <summary>
    /// Works like the declaration case, but the statement itself is the object node, so these
    /// instances have no variable to follow.
    /// </summary>
    public override Statement VisitExpressionStatement(ExpressionStatement statement) {
      try {
        currentStatement = statement;
        if (currentMethodTrace != null) {
          currentMethodTrace.Statements.Add(statement);
          List<Construct> constructors = currentMethodTrace.GetConstructorCallFromNode(statement);
          if (constructors != null) {
            foreach (Construct cons in constructors)
              currentMethodTrace.ObjectInstances.Add(new ObjectInstance(statement, statement, cons.Type, currentMethodTrace));
          }
        }
        return base.VisitExpressionStatement(statement);
      } finally {
        currentStatement = null;
      }
    }

    /// <summary>
    /// Only bindings to properties are recorded; FindPagesThatCallProperty and
    /// FindPagesThatDoNotCallProperty read them later.
    /// </summary>
    public override Expression VisitMemberBinding(MemberBinding memberBinding) {
      if (currentMethodTrace != null && memberBinding.BoundMember is Property)
        currentMethodTrace.PropertyCalls.Add(memberBinding);
      return base.VisitMemberBinding(memberBinding);
    }

    /// <summary>
    /// Adds each call to the global list and the per-method list. Calls named Dispose or Close, by
    /// bare name on any type, also go to DisposeCalls. A call whose full name equals the current
    /// method's marks that method recursive. While a while loop is being walked, the call is also
    /// charged to the innermost one.
    /// </summary>
    public override Expression VisitMethodCall(MethodCall call) {
      MethodCalls.Add(call);
      currentMethodTrace.MethodCalls.Add(call);
      Member Member = ((MemberBinding)call.Callee).BoundMember;
      if (Member.Name.ToString() == "Dispose" || Member.Name.ToString() == "Close")
        DisposeCalls.Add(call);
      if (Member.FullName == currentMethodTrace.Method.FullName) {
        currentMethodTrace.Recursive = true;
        currentMethodTrace.RecursiveCall = currentStatement;
      }
      if (LoopStack.Count > 0) {
        LoopStack.Peek().MethodCalls.Add(call);
        LoopStack.Peek().MethodCallCount++;
      }
      return base.VisitMethodCall(call);
    }

    /// <summary>
    /// Only returns that carry a value are kept; a bare return is walked but not stored.
    /// </summary>
    public override Statement VisitReturn(Return Return) {
      if (Return.Expression != null) {
        Returns.Add(Return);
        currentMethodTrace.Returns.Add(Return);
      }
      return base.VisitReturn(Return);
    }

    /// <summary>
    /// Loads Introspector.dll by name and creates one instance of each class whose direct base is
    /// CheckItem, through Activator.CreateInstanceFrom and Unwrap. No deeper base levels are
    /// considered, and checkList is not set on these items.
    /// </summary>
    private void LoadInternalCheckLists() {
      String file = "Introspector.dll";
      AssemblyNode AssNode = AssemblyNode.GetAssembly(file, null, true, false, true);
      if (AssNode == null)
        return;
      ArrayList arl = new ArrayList();
      foreach (TypeNode tn in AssNode.Types) {
        Class c = tn as Class;
        if (c != null && null != c.BaseClass && c.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem") {
          System.Runtime.Remoting.ObjectHandle oh = System.Activator.CreateInstanceFrom(AssNode.Location, c.FullName);
          PAGChecks.CheckItem ChItem = (PAGChecks.CheckItem)oh.Unwrap();
          arl.Add(ChItem);
        }
      }
      PAGChecks.CheckList chl = new PAGChecks.CheckList(AssNode, arl, "", null);
      CheckLists.Add(chl);
    }

    private void LoadCheckLists() {
      // Only load DLLs that conform to naming conventions.
      String[] FilePaths = System.IO.Directory.GetFiles(CheckListDllPath);
      foreach (String file in FilePaths) {
        if (!(file.ToUpper().EndsWith(".DLL") || file.ToUpper().EndsWith(".EXE")))
          continue;
        // Every .dll or .exe file in the folder that loads becomes a CheckList, even one with no
        // check items. The list handed to the checklist is filled afterwards.
        AssemblyNode AssNode = AssemblyNode.GetAssembly(file, null, true, false, true);
        if (AssNode != null) {
          ArrayList arl = new ArrayList();
          PAGChecks.CheckList chl = new PAGChecks.CheckList(AssNode, arl, "", null);
          CheckLists.Add(chl);
          foreach (TypeNode tn in AssNode.Types) {
            Class c = tn as Class;
            if (c != null && null != c.BaseClass) {
              // A concrete class counts when CheckItem is its base or its base's base: A : B :
              // CheckItem is taken, but A : B : C : CheckItem is not. Each instance is created
              // through Activator and linked back to its checklist.
              bool correctType = false;
              if (!c.IsAbstract && c.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem")
                correctType = true;
              else if (!c.IsAbstract && null != c.BaseClass.BaseClass && c.BaseClass.BaseClass.FullName == "Microsoft.Introspector.PAGChecks.CheckItem")
                correctType = true;
              if (correctType) {
                System.Runtime.Remoting.ObjectHandle oh = System.Activator.CreateInstanceFrom(AssNode.Location, c.FullName);
                PAGChecks.CheckItem ChItem = (PAGChecks.CheckItem)oh.Unwrap();
                ChItem.checkList = chl;
                arl.Add(ChItem);
              }
            }
          }
        }
      }
    }

    private void LoadControlMembers() {
      foreach (Control ctrl in this.AscxFiles) {
        if (ctrl.Inherits != "") {
          // Inherits may name an assembly after a comma, and only the text before the first comma
          // is used as the type name: "Site.Header, SiteLib" gives "Site.Header". The first module
          // holding a matching UserControl type wins.
          int comma = ctrl.Inherits.IndexOf(",");
          String thisInherits;
          if (comma == (-1))
            thisInherits = ctrl.Inherits;
          else
            thisInherits = ctrl.Inherits.Substring(0, comma);
          Member Member = null;
          foreach (Module module in Modules) {
            Member = GetControlMember(module, thisInherits);
            if (Member != null) {
              ctrl.CciMember = Member;
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Same lookup as for controls, but for pages whose type derives directly from
    /// System.Web.UI.Page.
    /// </summary>
    private void LoadPageMembers() {
      foreach (AspxPage p in this.Pages) {
        if (p.Inherits != "") {
          int comma = p.Inherits.IndexOf(",");
          String thisInherits;
          if (comma == (-1))
            thisInherits = p.Inherits;
          else
            thisInherits = p.Inherits.Substring(0, comma);
          Member Member = null;
          foreach (Module module in Modules) {
            Member = GetPageMember(module, thisInherits);
            if (Member != null) {
              p.CciMember = Member;
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Rebuilds Pages from projectFiles. A page is kept only when it has both a code-behind file
    /// and an Inherits value matching a Page type in some module. The whole Inherits text is used,
    /// without splitting at a comma.
    /// </summary>
    private void LoadPages() {
      Pages = new Introspector.AspxPages();
      foreach (ProjectFile pf in this.projectFiles) {
        if (pf.FilePath.ToUpper().EndsWith(".ASPX")) {
          AspxPage p = new AspxPage(pf);
          if (p.CodeBehindFile != "" && p.Inherits != "") {
            Member Member = null;
            foreach (Module module in Modules) {
              Member = this.GetPageMember(module, p.Inherits);
              if (Member != null) {
                p.CciMember = Member;
                Pages.Add(p);
                break;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Type names compare ignoring case. Only a type whose direct base is exactly
    /// System.Web.UI.UserControl qualifies, so a control deriving from a custom base control is not
    /// found.
    /// </summary>
    public Member GetControlMember(Module module, String type) {
      for (int i = 0; i < module.Types.Count; i++) {
        if (module.Types[i].FullName.ToUpper() == type.ToUpper() && null != module.Types[i].BaseType && module.Types[i].BaseType.FullName == "System.Web.UI.UserControl")
          return module.Types[i];
      }
      return null;
    }

    /// <summary>
    /// Matches attribute types by exact full name, looking only at attributes placed on the method
    /// itself.
    /// </summary>
    public static Boolean AttributeExists(Method method, String attributeType) {
      for (int i = 0; i <= method.Attributes.Count - 1; i++)
        if (method.Attributes[i].Type.FullName == attributeType)
          return true;
      return false;
    }

    /// <summary>
    /// Only the first attribute of the given type is examined. It returns the literal text of the
    /// named argument, or "" when the argument is absent or not a literal. When no attribute of
    /// that type exists, the result is also "".
    /// </summary>
    public static String GetAttributeNamedArgumentValue(Method method, String attributeType, String namedArgument) {
      for (int i = 0; i <= method.Attributes.Count - 1; i++)
        if (method.Attributes[i].Type.FullName == attributeType) {
          foreach (Expression ex in method.Attributes[i].Expressions) {
            if (ex is NamedArgument) {
              NamedArgument na = (NamedArgument)ex;
              if (na.Name.ToString() == namedArgument) {
                if (na.Value is Literal) {
                  Literal l = (Literal)na.Value;
                  return l.ToString();
                }
              }
            }
          }
          return "";
        }
      return "";
    }

    public Member GetPageMember(Module module, String type) {
      for (int i = 0; i < module.Types.Count; i++) {
        if (module.Types[i].FullName.ToUpper() == type.ToUpper() && null != module.Types[i].BaseType && module.Types[i].BaseType.FullName == "System.Web.UI.Page")
          return module.Types[i];
      }
      return null;
    }

    public String GetPagePathFromTypeNode(TypeNode t) {
      // Builds a path from the part of the type name after its first dot, with dots turned into
      // the platform's folder separators. For Path "/site" and type "Web.Admin.Users" this gives
      // "/site/Admin/Users.aspx". A type name with no dot makes Substring throw.
      String path = Path + t.FullName.Substring(t.FullName.IndexOf(".")).Replace(".", System.IO.Path.DirectorySeparatorChar.ToString()) + ".aspx";
      return path;
    }

    public static String MakeURL(String path) {
      return "<a href=\"file://" + path + "\">" + path + "</a>";
    }

    /// <summary>
    /// Renders the whole method through CSharpPrinter. Unlike PrintNode, the output keeps its
    /// surrounding whitespace.
    /// </summary>
    public static String PrintMethod(Method method) {
      using (System.IO.StringWriter sw = new System.IO.StringWriter()) {
        CSharpPrinter printer = new CSharpPrinter(sw);
        printer.Visit(method);
        return sw.ToString();
      }
    }

    /// <summary>
    /// The result is trimmed so it can be compared or embedded directly, and GetMemberBindingHash
    /// relies on this text.
    /// </summary>
    public static String PrintNode(Node node) {
      using (System.IO.StringWriter sw = new System.IO.StringWriter()) {
        CSharpPrinter printer = new CSharpPrinter(sw);
        printer.Visit(node);
        return sw.ToString().Trim();
      }
    }

    public static String MemberBindingToString(MemberBinding memberBinding) {
      return Project.PrintNode(memberBinding);
    }

    /// <summary>
    /// The hash of the printed text stands for the binding's identity in RelatedNodeFinder, so two
    /// bindings printed alike count as the same item. String.GetHashCode is not guaranteed to be
    /// stable across processes, so these values should not be stored.
    /// </summary>
    public static Int32 GetMemberBindingHash(MemberBinding memberBinding) {
      return Project.MemberBindingToString(memberBinding).GetHashCode();
    }

    /// <summary>
    /// Builds the name followed by the parameter type list, for example
    /// F(System.Int32,System.String). With no parameters it gives F().
    /// </summary>
    public static String FullName(FunctionPointer fp) {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append(fp.FullName);
      sb.Append("(");
      for (int i = 0; i < fp.ParameterTypes.Count; i++) {
        sb.Append(fp.ParameterTypes[i].FullName);
        if (i == (fp.ParameterTypes.Count - 1))
          sb.Append(")");
        else
          sb.Append(",");
      }
      if (fp.ParameterTypes.Count == 0)
        sb.Append(")");
      return sb.ToString();
    }

    /// <summary>
    /// Walks the base types only, starting above t, so ServicedComponent itself gives false. A null
    /// type, or one without a base, also gives false.
    /// </summary>
    public static Boolean IsServicedComponent(TypeNode t) {
      if (null == t || null == t.BaseType) return false;
      for (TypeNode currentType = t.BaseType; currentType != null; currentType = currentType.BaseType)
        if (currentType.FullName == "System.EnterpriseServices.ServicedComponent")
          return true;
      return false;
    }

    /// <summary>
    /// The walk starts at the base type, so t itself never matches. Callers that want an exact
    /// match compare t.FullName separately, as PredecessorSuccessorFinder does.
    /// </summary>
    public static Boolean TypeInherits(TypeNode t, String typeName) {
      if (null == t) return false;
      for (TypeNode currentType = t.BaseType; currentType != null; currentType = currentType.BaseType)
        if (currentType.FullName == typeName)
          return true;
      return false;
    }

    public static Boolean IsWebService(TypeNode t) {
      return TypeInherits(t, "System.Web.Services.WebService");
    }

    public static Boolean IsAsyncResult(TypeNode t) {
      if (null == t) return false;
      if (t.FullName == "System.IAsyncResult")
        return true;
      return TypeImplements(t, "System.IAsyncResult");
    }

    /// <summary>
    /// Checks the interfaces listed on each base type and on t itself. Interfaces inherited by
    /// those interfaces are not followed.
    /// </summary>
    public static Boolean TypeImplements(TypeNode t, String interfaceName) {
      if (null == t) return false;
      for (TypeNode currentType = t.BaseType; currentType != null; currentType = currentType.BaseType) {
        if (currentType.Interfaces != null) {
          foreach (Interface i in currentType.Interfaces)
            if (i.FullName == interfaceName)
              return true;
        }
      }
      if (t.Interfaces != null) {
        foreach (Interface i in t.Interfaces)
          if (i.FullName == interfaceName)
            return true;
      }
      return false;
    }

    public static Boolean IsDisposable(TypeNode t) {
      if (null == t) return false;

	  foreach (String disposableExclusion in Project.DisposableExclusions)
		  if (t.FullName == disposableExclusion)
			  return false;
	
	  // Exclusions have already been checked against t's own name only. The interfaces of the base
	  // types are checked next, then those of t itself.
	  for (TypeNode currentType = t.BaseType; currentType != null; currentType = currentType.BaseType) {
        if (currentType.Interfaces != null) {
          foreach (Interface i in currentType.Interfaces)
            if (i.FullName == "System.IDisposable")
              return true;
        }
      }
      if (t.Interfaces != null) {
        foreach (Interface i in t.Interfaces)
          if (i.FullName == "System.IDisposable")
            return true;
      }
      return false;
    }

    /// <summary>
    /// An expression statement that only pops, or a nop statement, counts; every other statement
    /// gives false.
    /// </summary>
    public Boolean IsPopOrNop(Statement statement) {
      if (statement is ExpressionStatement && ((ExpressionStatement)statement).Expression.NodeType == NodeType.Pop)
        return true;
      if (statement.NodeType == NodeType.Nop)
        return true;
      return false;
    }

    public Boolean IsBranch(Statement statement) {
      return statement.NodeType == NodeType.Branch;
    }

    /// <summary>
    /// Counts httpModules tokens in the config files through projectFiles once, then caches the
    /// count.
    /// </summary>
    public Boolean DoesCodeUseHttpModules() {
      if (HttpModuleCount == -1)
        HttpModuleCount = this.projectFiles.SearchInConfigFilesWithTokenCount("httpModules", null, null);
      return HttpModuleCount > 0;
    }

    public Boolean DoesCodeUseCache() {
      if (CacheCallCount == -1) {
        System.Collections.ArrayList methodNames = new System.Collections.ArrayList();
        // The names carry parameter lists and are compared with Method.FullName exactly, so an
        // overload not listed here is not counted.
        methodNames.Add("System.Web.Caching.Cache.Add(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan,System.Web.Caching.CacheItemPriority,System.Web.Caching.CacheItemRemovedCallback)");
        methodNames.Add("System.Web.Caching.Cache.Insert(System.String,System.Object)");
        methodNames.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency)");
        methodNames.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan)");
        methodNames.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan,System.Web.Caching.CacheItemUpdateCallback)");
        methodNames.Add("System.Web.Caching.Cache.Insert(System.String,System.Object,System.Web.Caching.CacheDependency,System.DateTime,System.TimeSpan,System.Web.Caching.CacheItemPriority,System.Web.Caching.CacheItemRemovedCallback)");
        methodNames.Add("System.Web.Caching.Cache.set_Item(System.String,System.Object)");
        CacheCallCount = this.SearchMethodsWithCallCount(methodNames);
      }
      return CacheCallCount > 0;
    }

    public Boolean DoesCodeUseSessionState() {
      if (SessionCallCount == -1) {
        System.Collections.ArrayList methodNames = new System.Collections.ArrayList();
        methodNames.Add("System.Web.SessionState.HttpSessionState.Add(System.String,System.Object)");
        methodNames.Add("System.Web.SessionState.HttpSessionState.set_Item(System.String,System.Object)");
        SessionCallCount = this.SearchMethodsWithCallCount(methodNames);
      }
      return SessionCallCount > 0;
    }

    public Boolean DoesCodeUseAppState() {
      if (AppStateCallCount == -1) {
        System.Collections.ArrayList methodNames = new System.Collections.ArrayList();
        methodNames.Add("System.Web.HttpApplicationState.Add(System.String,System.Object)");
        methodNames.Add("System.Web.HttpApplicationState.Set(System.String,System.Object)");
        methodNames.Add("System.Web.HttpApplicationState.set_Item(System.String,System.Object)");
        AppStateCallCount = this.SearchMethodsWithCallCount(methodNames);
      }
      return AppStateCallCount > 0;
    }

    public Boolean DoesCodeUseCookies() {
      if (CookieCallCount == -1) {
        System.Collections.ArrayList methodNames = new System.Collections.ArrayList();
        methodNames.Add("System.Web.HttpCookieCollection.Add(System.Web.HttpCookie)");
        methodNames.Add("System.Web.HttpCookieCollection.Set(System.Web.HttpCookie)");
        CookieCallCount = this.SearchMethodsWithCallCount(methodNames);
      }
      return CookieCallCount > 0;
    }

    public Boolean DoesCodeUseViewState() {
      // The flag is computed with the count, when the cached count is -1, and kept in
      // ViewStateEnabled for later calls.
      Boolean viewStateEnabled = true;
      if (ViewStateCallCount == -1) {
        System.Collections.ArrayList methodNames = new System.Collections.ArrayList();
        methodNames.Add("System.Web.UI.StateBag.Add(System.String,System.Object)");
        methodNames.Add("System.Web.UI.StateBag.set_Item(System.String,System.Object)");
        ViewStateCallCount = this.SearchMethodsWithCallCount(methodNames);
        // Config files are read in order, and the loop stops at the first one that does not set
        // enableViewState to false. When every config file disables it, the flag stays false, and
        // with no config file it stays true. Any page or control with EnableViewState then sets it
        // back to true.
        foreach (ProjectFile pf in this.projectFiles) {
          if (pf.FilePath.ToUpper().EndsWith(".CONFIG")) {
            viewStateEnabled = !pf.Search(pf.FilePath, "pages", "enableViewState", "false");
            if (viewStateEnabled)
              break;
          }
        }
        foreach (AspxPage page in this.Pages) {
          if (page.EnableViewState) {
            viewStateEnabled = true;
            break;
          }
        }
        foreach (Control ctrl in this.AscxFiles) {
          if (ctrl.EnableViewState) {
            viewStateEnabled = true;
            break;
          }
        }
        ViewStateEnabled = viewStateEnabled;
      }
      return ViewStateCallCount > 0 | ViewStateEnabled;
    }

    public Boolean DoesCodeUseStaticProperties() {
      if (StaticPropertyCount == -1)
        StaticPropertyCount = this.GetStaticPropertyCount();
      return StaticPropertyCount > 0;
    }

    /// <summary>
    /// Recomputes on every call; DoesCodeUseStaticProperties caches its result.
    /// </summary>
    public Int64 GetStaticPropertyCount() {
      Int64 count = 0;
      foreach (Module module in this.Modules) {
        foreach (TypeNode t in module.Types) {
          foreach (Member member in t.Members) {
            if (member != null && member.IsStatic) {
              // Only static fields and properties count, not methods or events.
              if (member.NodeType == NodeType.Field || member.NodeType == NodeType.Property)
                count++;
            }
          }
        }
      }
      return count;
    }

    /// <summary>
    /// Runs a token search over the project files for the listed identifiers, and caches the total
    /// in AsyncKeywordCount.
    /// </summary>
    public Boolean DoesCodeUseAsyncProgramming() {
      if (AsyncKeywordCount == -1) {
        System.Collections.ArrayList keywords = new System.Collections.ArrayList();
        keywords.Add("IAsyncResult");
        keywords.Add("AsyncCallback");
        keywords.Add("AsyncState");
        keywords.Add("BeginInvoke");
        keywords.Add("EndInvoke");
        keywords.Add("AsyncDelegate");
        keywords.Add("IsCompleted");
        AsyncKeywordCount = this.projectFiles.SearchWithTokenCount(keywords);
      }
      return AsyncKeywordCount > 0;
    }

    /// <summary>
    /// Only these three Concat overloads are counted; the three-argument and array overloads are
    /// not in the list.
    /// </summary>
    public Boolean DoesCodeDoConcatenation() {
      if (ConcatenationCount == -1) {
        System.Collections.ArrayList methodNames = new System.Collections.ArrayList();
        methodNames.Add("System.String.Concat(System.String,System.String)");
        methodNames.Add("System.String.Concat(System.String,System.String,System.String,System.String)");
        methodNames.Add("System.String.Concat(System.Object,System.Object)");
        ConcatenationCount = this.SearchMethodsWithCallCount(methodNames);
      }
      return ConcatenationCount > 0;
    }

    public Boolean DoesCodeUseResponseWrite() {
      if (ResponseWriteCount == -1)
        ResponseWriteCount = this.projectFiles.SearchWithTokenCount("Response.Write");
      return ResponseWriteCount > 0;
    }

    /// <summary>
    /// Counts ObjectInstances of StringBuilder across all traces, which covers creations and call
    /// results of that type, not calls on it.
    /// </summary>
    public Boolean DoesCodeUseStringBuilder() {
      if (StringBuilderCount == -1)
        StringBuilderCount = this.SearchObjectTypesWithCount("System.Text.StringBuilder");
      return StringBuilderCount > 0;
    }

    /// <summary>
    /// Builds one text block for each matching call across all traces, giving module, method, the
    /// printed call and, when source information exists, file and end line. Blocks are separated by
    /// a dashed line, and ".dll" is appended to the module name.
    /// </summary>
    public String SearchMethodsWithCodeLocations(String fullName) {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        foreach (MethodCall mc in methodTrace.MethodCalls) {
          Member Member = ((MemberBinding)mc.Callee).BoundMember;
          if (Member.FullName == fullName) {
            sb.Append("Module: " + methodTrace.Module.Name + ".dll\n");
            sb.Append("Method: " + methodTrace.Method.FullName + "\n");
            sb.Append("MethodCall: " + PrintNode(mc) + "\n");
            if (mc.SourceContext.Document != null) {
              sb.Append("Source: " + mc.SourceContext.Document.Name + "\n");
              sb.Append("Line: " + mc.SourceContext.EndLine + "\n");
            }
            sb.Append("--------------------------------------------------\n");
          }
        }
      }
      return sb.ToString();
    }

    public List<String> FindPagesThatDoNotCallMethod(String fullName) {
      List<String> pages = new List<String>();
      // A page is listed once, when none of its methods calls the method.
      List<String> callers = this.FindPagesThatCallMethod(fullName);
      Boolean found = false;
      // Page methods are those whose declaring type's direct base is System.Web.UI.Page.
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        found = false;
        if ((methodTrace.Method.DeclaringType.BaseType != null) && methodTrace.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page") {
          foreach (MethodCall mc in methodTrace.MethodCalls) {
            Member Member = ((MemberBinding)mc.Callee).BoundMember;
            if (Member.FullName == fullName) {
              found = true;
              break;
            }
          }
          if (!found && !callers.Contains(methodTrace.Method.DeclaringType.FullName) && !pages.Contains(methodTrace.Method.DeclaringType.FullName)) {
            pages.Add(methodTrace.Method.DeclaringType.FullName);
          }
        }
      }
      return pages;
    }

    /// <summary>
    /// Looks only at methods named Page_Load. A page is added once for each matching property
    /// access, so it can appear more than once.
    /// </summary>
    public List<String> FindPagesThatCallProperty(String fullName) {
      List<String> pages = new List<String>();
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        if ((methodTrace.Method.DeclaringType.BaseType != null) && methodTrace.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page") {
          if (methodTrace.Method.Name.ToString() == "Page_Load") {
            foreach (MemberBinding mb in methodTrace.PropertyCalls) {
              Property p = (Property)mb.BoundMember;
              if (p.FullName == fullName)
                pages.Add(methodTrace.Method.DeclaringType.FullName);
            }
          }
        }
      }
      return pages;
    }

    /// <summary>
    /// A Page_Load that never reads the property adds its page. Pages without a Page_Load are not
    /// listed at all.
    /// </summary>
    public List<String> FindPagesThatDoNotCallProperty(String fullName) {
      List<String> pages = new List<String>();
      Boolean found = false;
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        found = false;
        if ((methodTrace.Method.DeclaringType.BaseType != null) && methodTrace.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page") {
          if (methodTrace.Method.Name.ToString() == "Page_Load") {
            foreach (MemberBinding mb in methodTrace.PropertyCalls) {
              Property p = (Property)mb.BoundMember;
              if (p.FullName == fullName) {
                found = true;
                break;
              }
            }
            if (!found)
              pages.Add(methodTrace.Method.DeclaringType.FullName);
          }
        }
      }
      return pages;
    }

    /// <summary>
    /// Adds the page type once for each matching call, so a page with two such calls appears twice.
    /// FindPagesThatDoNotCallMethod uses this list only through Contains.
    /// </summary>
    public List<String> FindPagesThatCallMethod(String fullName) {
      List<String> pages = new List<String>();
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        if ((methodTrace.Method.DeclaringType.BaseType != null) && methodTrace.Method.DeclaringType.BaseType.FullName == "System.Web.UI.Page") {
          foreach (MethodCall mc in methodTrace.MethodCalls) {
            Member Member = ((MemberBinding)mc.Callee).BoundMember;
            if (Member.FullName == fullName)
              pages.Add(methodTrace.Method.DeclaringType.FullName);
          }
        }
      }
      return pages;
    }

    /// <summary>
    /// In the normal mode, each matching call gives a violation with its location and printed
    /// statement. With returnMethodsThatDoNotCall, each traced method lacking the call gives one
    /// violation holding only module, member and comments, and matching calls give none.
    /// </summary>
    public List<Violation> SearchMethodCallsWithComments(String fullName, String key, PAGChecks.CheckItem checkItem, Boolean returnMethodsThatDoNotCall) {
      List<Violation> lvLocations = new List<Violation>();
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        Boolean isFound = false;
        foreach (MethodCall mc in methodTrace.MethodCalls) {
          Member Member = ((MemberBinding)mc.Callee).BoundMember;
          if (Member.FullName == fullName) {
            isFound = true;
            if (!returnMethodsThatDoNotCall) {
              Violation v = new Violation();
              v.Module = methodTrace.Module.Name;
              v.Member = methodTrace.Method.FullName;
              v.Type = Member.FullName;
              v.Statement = PrintNode(mc);
              if (mc.SourceContext.Document != null) {
                v.Source = mc.SourceContext.Document.Name;
                v.Line = mc.SourceContext.EndLine;
              }
              v.Comments = checkItem.GetViolationComments(key);
              lvLocations.Add(v);
            }
          }
        }

        // Add method, even though it does not contain the method that is flagged.
        if (returnMethodsThatDoNotCall && !isFound) {
          Violation v = new Violation();
          v.Module = methodTrace.Module.Name;
          v.Member = methodTrace.Method.FullName;
          v.Comments = checkItem.GetViolationComments(key);
          lvLocations.Add(v);
        }

      }
      return lvLocations;
    }

    /// <summary>
    /// Concatenates the results for each name. With returnMethodsThatDoNotCall, a method is listed
    /// once for every name it does not call.
    /// </summary>
    public List<Violation> SearchMethodCallsWithComments(System.Collections.ArrayList fullNames, String key, PAGChecks.CheckItem checkItem, Boolean returnMethodsThatDoNotCall) {
      List<Violation> lvLocations = new List<Violation>();
      foreach (String fullName in fullNames)
        lvLocations.AddRange(this.SearchMethodCallsWithComments(fullName, key, checkItem, returnMethodsThatDoNotCall));
      return lvLocations;
    }

    public String SearchObjectTypesWithCodeLocations(System.Collections.ArrayList fullNames) {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (String fullName in fullNames)
        sb.Append(this.SearchObjectTypesWithCodeLocations(fullName));
      return sb.ToString();
    }

    /// <summary>
    /// Uses the same report layout as for calls, but produces one block per ObjectInstance of the
    /// type, located at its initial statement. Here the module name is written without ".dll".
    /// </summary>
    public String SearchObjectTypesWithCodeLocations(String fullName) {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        foreach (ObjectInstance oi in methodTrace.ObjectInstances) {
          if (oi.Type.FullName == fullName) {
            sb.Append("Module: " + methodTrace.Module.Name + "\n");
            sb.Append("Method: " + methodTrace.Method.FullName + "\n");
            sb.Append("Object Type: " + oi.Type.FullName + "\n");
            if (oi.InitialStatement.SourceContext.Document != null) {
              sb.Append("Source: " + oi.InitialStatement.SourceContext.Document.Name + "\n");
              sb.Append("Line: " + oi.InitialStatement.SourceContext.EndLine + "\n");
            }
            sb.Append("--------------------------------------------------\n");
          }
        }
      }
      return sb.ToString();
    }

    public List<Violation> SearchObjectTypesWithComments(System.Collections.ArrayList fullNames, String key, PAGChecks.CheckItem checkItem) {
      List<Violation> lvLocations = new List<Violation>();
      foreach (String fullName in fullNames)
        lvLocations.AddRange(this.SearchObjectTypesWithComments(fullName, key, checkItem));
      return lvLocations;
    }

    /// <summary>
    /// Gives one violation per ObjectInstance of the type, located at the statement that created
    /// it, with comments taken from the check item under key.
    /// </summary>
    public List<Violation> SearchObjectTypesWithComments(String fullName, String key, PAGChecks.CheckItem checkItem) {
      List<Violation> lvLocations = new List<Violation>();
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        foreach (ObjectInstance oi in methodTrace.ObjectInstances) {
          if (oi.Type.FullName == fullName) {
            Violation v = new Violation();
            v.Module = methodTrace.Module.Name;
            v.Member = methodTrace.Method.FullName;
            v.Type = oi.Type.FullName;
            if (oi.InitialStatement.SourceContext.Document != null) {
              v.Source = oi.InitialStatement.SourceContext.Document.Name;
              v.Line = oi.InitialStatement.SourceContext.EndLine;
            }
            v.Comments = checkItem.GetViolationComments(key);
            lvLocations.Add(v);
          }
        }
      }
      return lvLocations;
    }

    public String SearchMethodsWithCodeLocations(System.Collections.ArrayList fullNames) {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (String fullName in fullNames)
        sb.Append(this.SearchMethodsWithCodeLocations(fullName));
      return sb.ToString();
    }

    /// <summary>
    /// Counts ObjectInstances whose type full name matches exactly, across every trace.
    /// </summary>
    public Int32 SearchObjectTypesWithCount(String fullName) {
      Int32 targetObjects = 0;
      foreach (MethodTrace methodTrace in this.MethodTraces.Values) {
        foreach (ObjectInstance oi in methodTrace.ObjectInstances) {
          if (oi.Type.FullName == fullName)
            targetObjects++;
        }
      }
      return targetObjects;
    }

    public Int32 SearchObjectTypesWithCount(System.Collections.ArrayList fullNames) {
      Int32 targetObjects = 0;
      foreach (String fullName in fullNames)
        targetObjects += this.SearchObjectTypesWithCount(fullName);
      return targetObjects;
    }

    /// <summary>
    /// Counts every instruction with the given opcode across Methods. A method appended to Methods
    /// more than once is counted each time.
    /// </summary>
    public Int64 SearchOpCodesWithCount(OpCode instruction) {
      Int64 results = 0;
      foreach (Method method in this.Methods) {
        if (method.Instructions != null) {
          foreach (Instruction i in method.Instructions) {
            if (i.OpCode == instruction)
              results++;
          }
        }
      }
      return results;
    }

    public Int64 SearchOpCodesWithCount(Method method, OpCode instruction) {
      Int64 results = 0;
      if (method.Instructions == null) return 0;
      foreach (Instruction i in method.Instructions) {
        if (i.OpCode == instruction)
          results++;
      }
      return results;
    }

    /// <summary>
    /// Counts call, calli and callvirt instructions whose operand is a Method with exactly this
    /// full name. Function pointer operands are excluded before the Method test.
    /// </summary>
    public Int64 SearchMethodsWithCallCount(String fullName) {
      Int64 results = 0;
      foreach (Method method in this.Methods) {
        if (method.Instructions != null) {
          foreach (Instruction i in method.Instructions) {
            if (i.Value != null && !(i.Value is FunctionPointer) && i.Value is Method) {
              if (i.OpCode == OpCode.Call || i.OpCode == OpCode.Calli || i.OpCode == OpCode.Callvirt) {
                if ((((Method)i.Value).FullName == fullName)) {
                  results++;
                }
              }
            }
          }
        }
      }
      return results;
    }

    public Int64 SearchMethodsWithCallCount(System.Collections.ArrayList fullNames) {
      Int64 results = 0;
      foreach (String fullName in fullNames)
        results += this.SearchMethodsWithCallCount(fullName);
      return results;
    }

    /// <summary>
    /// These source helpers return "" or 0 when the node or instruction has no source document. The
    /// line reported is the end line of the source context.
    /// </summary>
    public String GetSourceDocument(Node node) {
      if (node.SourceContext.Document != null)
        return node.SourceContext.Document.Name;
      return "";
    }

    public Int32 GetSourceLine(Node node) {
      if (node.SourceContext.Document != null)
        return node.SourceContext.EndLine;
      return 0;
    }

    public Int32 GetLine(Instruction i) {
      if (i.SourceContext.Document != null)
        return i.SourceContext.EndLine;
      return 0;
    }
    public String GetSourceDocument(Instruction i) {
      if (i.SourceContext.Document != null)
        return i.SourceContext.Document.Name;
      return "";
    }

    /// <summary>
    /// callIndex counts from 1 among instructions whose operand is a Method with the callee's full
    /// name, whatever their opcode. 2 picks the second such reference, while 0 or a number above
    /// the total gives null.
    /// </summary>
    public String GetSourceLineForMethodCall(Method caller, Method callee, Int32 callIndex) {
      Int32 counter = 0;
      foreach (Instruction i in caller.Instructions) {
        if (i.Value is Method) {
          Method m = (Method)i.Value;
          
          if (m.FullName == callee.FullName) {
            counter++;
            if (counter == callIndex) {
              String sourceDocument = this.GetSourceDocument(i);
              String separator = " : ";
              Int32 lineNumber = this.GetSourceLine(i);
              // Without a source document the caller and the instruction's offset stand in.
              String snippet = sourceDocument + separator + lineNumber;
              if (sourceDocument == "")
                snippet = caller.FullName + " : " + i.Offset;
              return snippet;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Skips null entries in the list. Returns null when the list is empty or holds only nulls.
    /// </summary>
    public Statement GetFirstStatement(StatementList statements) {
      foreach (Statement s in statements) {
        if (s != null)
          return s;
      }
      return null;
    }

    /// <summary>
    /// Picks the first statement that has a source document, skipping those without position
    /// information, and returns null if there is none.
    /// </summary>
    public Statement GetFirstStatementWithSourceContext(StatementList statements) {

      foreach (Statement s in statements) {
        if (s != null) {
          if (!String.IsNullOrEmpty(this.GetSourceDocument(s)))
            return s;
        }
      }
      return null;
    }

    /// <summary>
    /// Takes types that list IDisposable among their own interfaces, not through a base, plus
    /// classes among each type's members that do. Members are searched only in types whose
    /// Interfaces list is not null, and only one level deep.
    /// </summary>
    public MemberList GetIDisposableMembers(Module module) {

      MemberList mlDisposables = new MemberList();

      foreach (TypeNode t in module.Types) {
        if (t.Interfaces != null) {
          foreach (Interface i in t.Interfaces) {
            if (i.FullName == "System.IDisposable")
              mlDisposables.Add(t);
          }

          // Check for internal classes
          foreach (Member child in t.Members) {
            // GetType() == typeof(Class) matches the exact node class, so member types represented
            // by other node classes are not examined.
            if ((child != null) && (child.GetType() == typeof(Class))) {
              foreach (Interface i in ((TypeNode)child).Interfaces) {
                if (i.FullName == "System.IDisposable")
                  mlDisposables.Add(child);
              }
            }
          }
        }
      }
      return mlDisposables;
    }

    /// <summary>
    /// Collects the type's fields flagged NotSerialized, which is the flag the [NonSerialized]
    /// attribute sets.
    /// </summary>
    public FieldList GetNonserializableFields(TypeNode serializableType) {

      FieldList flNonserializedFields = new FieldList();

      foreach (Member m in serializableType.Members) {
        if (m != null && m.NodeType == NodeType.Field) {
          Field f = (Field)m;
          if ((f.Flags & FieldFlags.NotSerialized) == FieldFlags.NotSerialized)
            flNonserializedFields.Add(f);
        }

      }
      return flNonserializedFields;
    }

    public Boolean IsSerializable(TypeNode t) {
      if (null == t || t.Interfaces == null) return false;
      foreach (Interface i in t.Interfaces)
        if (i.FullName == "System.Runtime.Serialization.ISerializable")
          return true;
      if ((t.Flags & TypeFlags.Serializable) == TypeFlags.Serializable)
        return true;
      return false;
    }

    /// <summary>
    /// Works like GetIDisposableMembers, but each type is added at most once, because the interface
    /// loops break on the first match.
    /// </summary>
    public MemberList GetISerializableMembers(Module module) {

      MemberList mlSerializables = new MemberList();

      foreach (TypeNode t in module.Types) {
        if (t.Interfaces != null) {
          foreach (Interface i in t.Interfaces) {
            if (i.FullName == "System.Runtime.Serialization.ISerializable") {
              mlSerializables.Add(t);
              break;
            }
          }

          // Check for internal classes
          foreach (Member child in t.Members) {
            if ((child != null) && (child.GetType() == typeof(Class))) {
              foreach (Interface i in ((TypeNode)child).Interfaces) {
                if (i.FullName == "System.Runtime.Serialization.ISerializable") {
                  mlSerializables.Add(child);
                  break;
                }
              }
            }
          }
        }
      }

      return mlSerializables;
    }

    public MethodList WhereIsMemberUsed(MethodList methods, Member m) {

      MethodList ml_ReturnList = new MethodList();

      foreach (Method method in methods) {
        foreach (Instruction i in method.Instructions) {
          if (i.Value != null) {
            Object i2 = i.Value;
          }
        }
      }

      return ml_ReturnList;
    }

    /// <summary>
    /// True only for a body made of the locals entry and a return, optionally with one nop between
    /// them: exactly two or three instructions in those patterns.
    /// </summary>
    public Boolean MethodBare(Method method) {
      if ((method.Instructions.Count == 2) && (method.Instructions[0].OpCode == OpCode._Locals) && (method.Instructions[1].OpCode == OpCode.Ret))
        return true;
      else if ((method.Instructions.Count == 3) && (method.Instructions[0].OpCode == OpCode._Locals) && (method.Instructions[1].OpCode == OpCode.Nop) && (method.Instructions[2].OpCode == OpCode.Ret))
        return true;
      else
        return false;
    }

    /// <summary>
    /// Attribute types are matched by short name, so any namespace counts. A type needs
    /// GuidAttribute together with TypeLibTypeAttribute or CoClassAttribute.
    /// </summary>
    public Boolean IsComType(TypeNode t) {
      Boolean typeLibTypeAttribute = false;
      Boolean coClassAttribute = false;
      Boolean guidAttribute = false;
      for (int i = 0; i < t.Attributes.Count; i++) {
        if (t.Attributes[i].Type.Name.ToString() == "TypeLibTypeAttribute")
          typeLibTypeAttribute = true;
        if (t.Attributes[i].Type.Name.ToString() == "CoClassAttribute")
          coClassAttribute = true;
        if (t.Attributes[i].Type.Name.ToString() == "GuidAttribute")
          guidAttribute = true;
      }
      return (typeLibTypeAttribute || coClassAttribute) && guidAttribute;
    }

    /// <summary>
    /// Any one of these four attribute short names marks the type as generated, whatever its
    /// namespace.
    /// </summary>
    public static Boolean IsGeneratedType(TypeNode t) {
      for (int i = 0; i < t.Attributes.Count; i++) {
        if (t.Attributes[i].Type.Name.ToString() == "CompilerGeneratedAttribute")
          return true;
        if (t.Attributes[i].Type.Name.ToString() == "GeneratedCodeAttribute")
          return true;
        if (t.Attributes[i].Type.Name.ToString() == "DebuggerNonUserCodeAttribute")
          return true;
        if (t.Attributes[i].Type.Name.ToString() == "DesignerGeneratedAttribute")
          return true;
      }
      return false;
    }

    /// <summary>
    /// Each type that IsComType accepts becomes a ComObject, paired with the project file found by
    /// GetComDllFromWrapper, which can be null.
    /// </summary>
    public void LoadComObjects() {
      foreach (Module m in Modules) {
        foreach (TypeNode t in m.Types) {
          if (IsComType(t)) {
            ComObject comObj = new ComObject(GetComDllFromWrapper(t), t);
            this.ComObjs.Add(comObj);
          }
        }
      }
    }

    public String GetComDllFromWrapper(TypeNode t) {
      String comDll = t.DeclaringModule.Location;
      // The part after the last "INTEROP." is taken as the file name of the COM library, for
      // example "/bin/Interop.Foo.dll" gives "Foo.dll". If the marker is missing, IndexOf
      // gives -1 and the start becomes 7.
      String comDllFile = comDll.Substring(comDll.ToUpper().LastIndexOf("INTEROP.") + 8);
      foreach (ProjectFile p in this.projectFiles) {
        // File names are compared exactly, so a difference in letter case gives no match and the
        // result is null.
        if (System.IO.Path.GetFileName(p.FilePath) == comDllFile)
          return p.FilePath;
      }
      return null;
    }

    /// <summary>
    /// Any exception while reading the module is caught, printed to the console and turned into
    /// null, which ProcessFile reports as an analysis error.
    /// </summary>
    public Module GetModule(String filePath) {
      try {
        return Module.GetModule(filePath, null, false, true, true, false);
      } catch {
        Console.WriteLine("Error getting Metadata for module: " + filePath);
        return null;
      }
    }

    /// <summary>
    /// Linear search comparing UniqueKey. Only loops that were recorded during the walk can be
    /// found; any other node gives null.
    /// </summary>
    public LoopTrace GetLoopTrace(Node loop) {
      foreach (LoopTrace l in this.LoopTraces)
        if (l.Loop.UniqueKey == loop.UniqueKey)
          return l;
      return null;
    }

    /// <summary>
    /// Returns the operand of the first instruction when it is a LocalList, and null otherwise. An
    /// empty instruction list also gives null.
    /// </summary>
    public LocalList GetLocals(Method method) {
      InstructionList il = method.Instructions;
      if (il.Count == 0)
        return null;
      LocalList ll = il[0].Value as LocalList;
      if (ll == null)
        return null;
      return ll;
    }

    /// <summary>
    /// Linear search by exact attribute name; a null node gives null.
    /// </summary>
    private System.Xml.XmlAttribute GetAttributeFromNode(System.Xml.XmlNode node, String attribute) {
      if (node == null) return null;
      foreach (System.Xml.XmlAttribute att in node.Attributes)
        if (att.Name == attribute)
          return att;
      return null;
    }

    /// <summary>
    /// Loads the whole file on every call. XmlResolver is set to null, so external references in
    /// the document are not fetched. Any load or XPath error is swallowed and gives null, with its
    /// message printed only when tracing is on; the first matching node is cast to XmlElement.
    /// </summary>
    private System.Xml.XmlElement GetElementFromConfigFile(String fileToSearch, String element) {
      try {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.XmlResolver = null;
        doc.Load(fileToSearch);
        System.Xml.XmlNode node = doc.SelectSingleNode(element);
        if (node != null) return (System.Xml.XmlElement)node;
      } catch (Exception e) {
        if (this.TracingEnabled)
          Console.WriteLine(e.Message);
      }
      return null;
    }

    /// <summary>
    /// Reads autoConfig from processModel in the machine config. Only the exact lower-case "true"
    /// counts, so "True" gives false.
    /// </summary>
    public Boolean IsAutoConfigEnabled() {
      if (String.IsNullOrEmpty(this.MachineConfig)) return false;
      String autoConfig = this.GetXmlAttributeValue(this.MachineConfig, "/configuration/system.web/processModel", "autoConfig");
      if (autoConfig == "true") return true;
      return false;
    }

    /// <summary>
    /// An empty path gives false. Otherwise buffering counts as on unless the attribute is exactly
    /// "false", so a missing element or attribute gives true.
    /// </summary>
    public Boolean IsBufferingEnabledInConfig(String file) {
      if (String.IsNullOrEmpty(file)) return false;
      String buffer = this.GetXmlAttributeValue(file, "/configuration/system.web/pages", "buffer");
      if (buffer == "false") return false;
      return true;
    }

    /// <summary>
    /// An empty path gives null, and a missing mode defaults to InProc.
    /// </summary>
    public String GetSessionStateMode(String file) {
      if (String.IsNullOrEmpty(file)) return null;
      String mode = this.GetXmlAttributeValue(file, "/configuration/system.web/sessionState", "mode");
      if (String.IsNullOrEmpty(mode)) mode = "InProc";
      return mode;
    }

    /// <summary>
    /// Both checks ignore case. GetXmlAttributeValue returns "" for anything missing, so ToUpper
    /// never sees null, and missing settings mean enabled.
    /// </summary>
    public Boolean IsSessionStateEnabled(String file) {
      if (String.IsNullOrEmpty(file)) return true;
      String mode = this.GetXmlAttributeValue(file, "/configuration/system.web/sessionState", "mode");
      if (mode.ToUpper() == "OFF") return false;
      String enableSessionState = this.GetXmlAttributeValue(file, "/configuration/system.web/pages", "enableSessionState");
      if (enableSessionState.ToUpper() == "FALSE") return false;
      return true;
    }

    public Boolean IsViewStateEnabled(String file) {
      if (String.IsNullOrEmpty(file)) return true;
      String enableViewState = this.GetXmlAttributeValue(file, "/configuration/system.web/pages", "enableViewState");
      if (enableViewState.ToUpper() == "FALSE") return false;
      return true;
    }

    /// <summary>
    /// Only a compilation debug value of true, in any letter case, gives true; an empty path or a
    /// missing attribute gives false.
    /// </summary>
    public Boolean IsDebugTrue(String file) {
      if (String.IsNullOrEmpty(file)) return false;
      String debug = this.GetXmlAttributeValue(file, "/configuration/system.web/compilation", "debug");
      if (debug.ToUpper() == "TRUE") return true;
      return false;
    }

    /// <summary>
    /// Reads the add entries under httpModules into name-to-type pairs, skipping entries that lack
    /// either attribute. A repeated name makes Dictionary.Add throw. A null file or a missing
    /// section gives an empty dictionary.
    /// </summary>
    public Dictionary<String, String> GetHttpModules(String file) {
      Dictionary<String, String> modules = new Dictionary<String, String>();
      if (null != file) {
        System.Xml.XmlElement httpModules = GetElementFromConfigFile(file, "/configuration/system.web/httpModules");
        if (httpModules == null) return modules;
        System.Xml.XmlNodeList nodes = httpModules.SelectNodes("add");
        if (nodes == null) return modules;
        foreach (System.Xml.XmlNode node in nodes) {
          System.Xml.XmlAttribute name = node.Attributes["name"];
          System.Xml.XmlAttribute type = node.Attributes["type"];
          if (name != null && type != null)
            modules.Add(name.Value, type.Value);
        }
      }
      return modules;
    }

    /// <summary>
    /// Returns the maxconnection of the add entry whose address is "*", or "2" otherwise. The value
    /// is returned as text and is not parsed.
    /// </summary>
    public String GetMaxConnectionValue(String file) {
      String maxConnections = "2";
      if (null != file) {
        System.Xml.XmlElement connections = GetElementFromConfigFile(file, "/configuration/system.net/connectionManagement");
        if (connections == null) return maxConnections;
        System.Xml.XmlNodeList nodes = connections.SelectNodes("add");
        if (nodes == null) return maxConnections;
        foreach (System.Xml.XmlNode node in nodes) {
          System.Xml.XmlAttribute name = node.Attributes["address"];
          if (name != null && name.Value == "*") {
            System.Xml.XmlNode maxconn = node.Attributes["maxconnection"];
            if (maxconn != null) return maxconn.Value;
          }
        }
      }
      return maxConnections;
    }

    /// <summary>
    /// Returns executionTimeout from httpRuntime as text, or "110" when the file is null, the
    /// element is missing or the attribute is absent.
    /// </summary>
    public String GetExecutionTimeoutValue(String fileToSearch) {
      if (null != fileToSearch) {
        System.Xml.XmlElement httpRuntime = this.GetElementFromConfigFile(fileToSearch, "/configuration/system.web/httpRuntime");
        System.Xml.XmlAttribute att = this.GetAttributeFromNode(httpRuntime, "executionTimeout");
        if (att != null) return att.Value;
      }
      return "110";  // IIS Timeout
    }

    public Boolean DoesXmlElementExists(String file, String element) {
      if (null != file) {
        System.Xml.XmlElement xmlElement = this.GetElementFromConfigFile(file, element);
        if (xmlElement != null)
          return true;
        else
          return false;
      } else
        return false;
    }

    /// <summary>
    /// Returns the InnerText of the element, or "" when the file is null, the element is missing or
    /// the file fails to load.
    /// </summary>
    public String GetXmlElementValue(String file, String element) {
      if (null != file) {
        System.Xml.XmlElement xmlElement = this.GetElementFromConfigFile(file, element);
        return xmlElement != null ? xmlElement.InnerText : "";
      } else
        return "";
    }

    /// <summary>
    /// The file is reloaded on each call, so several lookups on one config file read it several
    /// times.
    /// </summary>
    public String GetXmlAttributeValue(String file, String element, String attribute) {
      if (null != file) {
        System.Xml.XmlElement xmlElement = this.GetElementFromConfigFile(file, element);
        System.Xml.XmlAttribute att = this.GetAttributeFromNode(xmlElement, attribute);
        if (att != null) return att.Value;
      }
      return "";
    }

    /// <summary>
    /// Returns the first project file whose path ends with MACHINE.CONFIG, ignoring case.
    /// </summary>
    private String GetMachineConfig() {
      foreach (ProjectFile p in this.projectFiles) {
        if (p.FilePath.ToUpper().EndsWith("MACHINE.CONFIG"))
          return p.FilePath;
      }
      return null;
    }

    /// <summary>
    /// Sums the sizes of the assembly files behind the loaded modules, read from disk at call time;
    /// FileInfo.Length throws if a file has since been moved or deleted.
    /// </summary>
    public Int64 GetTotalModuleFileSize() {
      Int64 total = 0;
      foreach (Module m in this.Modules) {
        if (m.ContainingAssembly != null) {
          System.IO.FileInfo fi = new System.IO.FileInfo(m.ContainingAssembly.Location);
          total += fi.Length;
        }
      }
      return total;
    }

    private String GetAppConfig() {
      foreach (ProjectFile p in this.projectFiles) {
        if (p.FilePath.ToUpper().EndsWith("APP.CONFIG"))
          return p.FilePath;
      }
      return null;
    }

    /// <summary>
    /// The suffix test also accepts names such as MyWeb.config, in any folder; the first match in
    /// projectFiles order wins. GetAppConfig works the same way.
    /// </summary>
    private String GetWebConfig() {
      foreach (ProjectFile p in this.projectFiles) {
        if (p.FilePath.ToUpper().EndsWith("WEB.CONFIG"))
          return p.FilePath;
      }
      return null;
    }

    /// <summary>
    /// Opcode counts over every visited method: try blocks through the _Try pseudo-opcode, then
    /// throw and rethrow instructions.
    /// </summary>
    public Int64 GetTryCounts() {
      return this.SearchOpCodesWithCount(OpCode._Try);
    }

    public Int64 GetThrowCounts() {
      return this.SearchOpCodesWithCount(OpCode.Throw);
    }

    public Int64 GetRethrowCounts() {
      return this.SearchOpCodesWithCount(OpCode.Rethrow);
    }

    /// <summary>
    /// These token counts over the project files are returned as the text that ProjectFiles builds.
    /// </summary>
    public String GetTryCountsForFiles() {
      return this.projectFiles.SearchWithFileTokenCount("try");
    }

    public String GetThrowCountForFiles() {
      return this.projectFiles.SearchWithFileTokenCount("throw");
    }

    public event AnalysisErrorEventHandler AnalysisError;
    /// <summary>
    /// Raised only when handlers are attached. ProcessFile, ProcessDirectory and Load report
    /// problems through it, with Message severity for exclusions and long paths.
    /// </summary>
    protected virtual void OnAnalysisError(AnalysisErrorEventArgs e) {
      if (AnalysisError != null)
        AnalysisError(this, e);
    }

    public event AnalysisStatusEventHandler AnalysisStatus;
    protected virtual void OnAnalysisStatus(AnalysisStatusEventArgs e) {
      if (AnalysisStatus != null)
        AnalysisStatus(this, e);
    }

    /// <summary>
    /// Raises an AnalysisError with Error severity and only Comments set.
    /// </summary>
    public void FireAnalysisError(String message) {
      AnalysisErrorEventArgs ae = new AnalysisErrorEventArgs();
      ae.Severity = MessageSeverity.Error;
      ae.Comments = message;
      OnAnalysisError(ae);
    }

    public void FireAnalysisStatus(String message) {
      AnalysisStatusEventArgs ae = new AnalysisStatusEventArgs();
      ae.StatusMessage = message;
      OnAnalysisStatus(ae);
    }
  }
}
