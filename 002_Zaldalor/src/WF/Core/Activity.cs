/*
 * Defines the base of every workflow step, plus the listener contract for step events. An activity
 * holds its XML element, its parent, its owning process and its child list. The visitor sets these
 * fields, then calls ReadXmlNode to read attributes, and later Accept runs the step. OnStart,
 * OnEnd and OnError hand each notice to the parent, so notices climb until they reach an activity
 * with no parent, where they stop unless a subclass overrides the handler. The TAG constants are
 * the element and attribute names used by the readers and the visitor.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Zaldalor.Logging;

namespace Zaldalor.WF.Core
{
    public interface IActivityListener
    {
        void OnStart(Activity activity);
        void OnEnd(Activity activity);
        void OnError(Activity activity, Exception e);
    }

    /// <summary>
    /// A step of a workflow, read from one element of a .WF file (BPEL's tag names). Start, end
    /// and error notices go up through the parents to the process and its listener.
    /// </summary>
    public abstract class Activity : IActivityListener
    {
        protected static Logger logger = Logger.GetLogger();

        public const string TAG_VARIABLES = "variables";
        public const string TAG_VARIABLE = "variable";
        public const string TAG_NAME = "name";
        public const string TAG_PARTNER_LINK = "partnerLink";
        public const string TAG_OPERATION = "operation";
        public const string TAG_INPUT = "input";
        public const string TAG_OUTPUT = "output";
        public const string TAG_SEQUENCE = "sequence";
        public const string TAG_INVOKE = "invoke";
        public const string TAG_INVOKE_WF = "invokeWF";
        public const string TAG_SWITCH = "switch";
        public const string TAG_CASE = "case";
        public const string TAG_CONDITION = "condition";
        public const string TAG_OTHERWISE = "otherwise";

        public string Name { get; set; }
        public Activity Parent { get; set; }
        public XmlNode XmlNode { get; set; }
        public WFProcess Process { get; set; }
        public List<Activity> Children { get; private set; }

        protected Activity()
        {
            Children = new List<Activity>();
        }

        /// <summary>
        /// Called by the visitor only after XmlNode, Parent and Process are set, so implementations
        /// can read attributes from XmlNode.
        /// </summary>
        internal abstract void ReadXmlNode();

        /// <summary>
        /// Empty by default. Case overrides Accept instead, to evaluate its condition and run its
        /// children.
        /// </summary>
        internal virtual void Execute() { }

        /// <summary>A plain step: reports its start, runs, reports its end.</summary>
        public virtual void Accept(IVisitor visitor)
        {
            // Parent must be set, because it is dereferenced here. Notices go to the parent, not
            // to this activity's own handlers.
            Parent.OnStart(this);
            Execute();
            Parent.OnEnd(this);
        }

        /// <summary>
        /// The step that started is passed along unchanged, not this activity, so every level up
        /// the chain sees the original step.
        /// </summary>
        public virtual void OnStart(Activity activity) { if (Parent != null) Parent.OnStart(activity); }

        public virtual void OnEnd(Activity activity) { if (Parent != null) Parent.OnEnd(activity); }

        public virtual void OnError(Activity activity, Exception e) { if (Parent != null) Parent.OnError(activity, e); }

        public override string ToString()
        {
            return string.Format("[{0}]", Name);
        }
    }
}
