/*
 * Runs an XML-defined workflow. Execute walks the document's top-level nodes in order: declared
 * variables become Variable entries filled from the received arguments by position, and each
 * Sequence node is built and run through a new Visitor. Sequence and Otherwise expand their XML
 * children into activities and execute them. Start and end events from a sequence go to its
 * parent, and the process forwards events to ActivityListner when one is set. Document must be set
 * before Execute is called.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Zaldalor.WF.Action;
using Zaldalor.WF.Condition;
using Zaldalor.Utils;
using System.Threading;

namespace Zaldalor.WF.Core
{
  public class WFProcess : Activity
  {
    private WFConditionContext conditionContext;

    public bool IsOriginator { get; set; }
    /// <summary>
    /// Each instance gets a fresh GUID and an empty Variables map, and starts as an originator.
    /// </summary>
    public WFProcess() { GUID = Guid.NewGuid().ToString(); Variables = new Collections.HashMap<string, Variable>(); IsOriginator = true; }

    public bool IsTerminated { get; set; }
    public string GUID { get; set; }

    internal WFManager Manager { get; set; }
    public IActivityListener ActivityListner { get; set; }

    /**
    * Returns the WFConditionContext, or null if there is no condition context.
    */
    public WFConditionContext ConditionContext
    {
      // Links the context back to this process; assigning null throws a NullReferenceException.
      set { conditionContext = value; value.Process = this; }
      get { return conditionContext; }
    }
    public global::Spring.Context.IApplicationContext ApplicationContext { get; set; }
    public XmlDocument Document { get; set; }
    public IDictionary<string, Variable> Variables { get; set; }
    public Object[] ReceiveVariables { get; set; }
    
    public void Execute(global::Spring.Context.IApplicationContext appctx, params Object[] receiveVariables)
    {
      // Names the thread only for an originator and only while it has no name, so an already named
      // thread keeps its name.
      if (this.IsOriginator && Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = GUID;

      ActivityListner?.OnStart(this);

      ApplicationContext = appctx;
      ReceiveVariables = receiveVariables;
      // A sub-process shares its parent's context; the originator makes its own.
      if (ConditionContext == null) ConditionContext = new WFConditionContext();

      // Nodes are handled in document order, so variables declared after a sequence do not exist
      // yet while it runs.
      foreach (XmlNode node in Document.DocumentElement.ChildNodes)
      {
        if (node.Name.Equals(TAG_VARIABLES))
        {
          foreach (XmlNode varNode in node.ChildNodes)
            if (varNode.Name.Equals(TAG_VARIABLE))
            {
              string varName    = varNode.Attributes[TAG_NAME].Value;
              Variable var      = new Variable();
              var.Name          = varName;
              // The received arguments fill the variables by position, in declaration order.
              if (Variables.Count < receiveVariables.Length) var.Value = receiveVariables[Variables.Count];
              Variables.Add(varName, var);
            }

          continue;
        }

        if (node.Name.Equals(TAG_SEQUENCE))
        {
          // Each sequence node gets a new Sequence tied to this process and run by a new Visitor;
          // it is not kept after it runs.
          Sequence seq          = new Sequence();
          seq.Parent            = this;
          seq.XmlNode           = node;
          seq.Process           = this;
          seq.ReadXmlNode();
          seq.Accept(new Visitor());
        }
      }

      ActivityListner?.OnEnd(this);
    }

    /// <summary>
    /// Each event hook forwards to the listener and does nothing when none is set.
    /// </summary>
    public override void OnStart(Activity activity)           { ActivityListner?.OnStart(activity); }

    public override void OnEnd(Activity activity)             { ActivityListner?.OnEnd(activity); }

    public override void OnError(Activity activity, Exception e) { ActivityListner?.OnError(activity, e); }

    /// <summary>
    /// A process is built by Execute, not from a single XmlNode, so this always throws.
    /// </summary>
    internal override void ReadXmlNode()                      { throw new NotSupportedException(); }

    public override string ToString()                         { return string.Format("{0,-10} {1,-20} {2,-20}", "process", Name, GUID); }
  }

  public class Sequence : Activity
  {
    internal override void ReadXmlNode()                      { Name = XmlNode.Attributes[TAG_NAME].Value; }

    /// <summary>
    /// Children are built before the start event. Events go to Parent rather than to this sequence,
    /// and the end event is skipped if a child throws.
    /// </summary>
    public override void Accept(IVisitor visitor)
    {
      visitor.MakeChildActivitiesFromXmlNode(this);

      Parent.OnStart(this);
      visitor.ExecuteChildren(this);
      Parent.OnEnd(this);
    }

    public override string ToString()                         { return string.Format("{0,-10} {1} children:{2}", "sequence", base.ToString(), Children.Count); }
  }

  public class Otherwise : Activity
  {
    internal override void ReadXmlNode()                      { Name = XmlNode.Attributes[TAG_NAME].Value; }

    /// <summary>
    /// Unlike Sequence, raises its start event through its own OnStart, and does so before building
    /// its children.
    /// </summary>
    public override void Accept(IVisitor visitor)
    {
      OnStart(this);
      visitor.MakeChildActivitiesFromXmlNode(this);
      visitor.ExecuteChildren(this);
      OnEnd(this);
    }

    public override string ToString()                         { return string.Format("{0,-10} {1}", TAG_OTHERWISE, base.ToString()); }
  }
}
