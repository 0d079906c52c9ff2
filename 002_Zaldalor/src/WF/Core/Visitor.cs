/*
 * Builds the activity tree as it runs. An activity's Accept asks the visitor to make its children
 * from its XML node and then run them, and each child's Accept can do the same for its own
 * children.
 */
using System.Xml;
using Zaldalor.Utils;
using Zaldalor.WF.Action;

namespace Zaldalor.WF.Core
{
    public interface IVisitor
    {
        void MakeChildActivitiesFromXmlNode(Activity activity);
        void ExecuteChildren(Activity activity);
    }

    /// <summary>
    /// Builds an activity's children from the elements under its XML node, and runs them in
    /// document order until the process is terminated.
    /// </summary>
    public class Visitor : IVisitor
    {
        public void MakeChildActivitiesFromXmlNode(Activity activity)
        {
            foreach (XmlNode node in activity.XmlNode.ChildNodes)
            {
                // Whitespace, text and comment nodes are skipped; only elements become activities.
                if (node.NodeType != XmlNodeType.Element) continue;
                Activity child = NewActivity(node.Name);
                child.Parent = activity;
                // Parent, Process and XmlNode must all be set before ReadXmlNode, which reads
                // them.
                child.Process = activity.Process;
                child.XmlNode = node;
                child.ReadXmlNode();
                activity.Children.Add(child);
            }
        }

        public void ExecuteChildren(Activity activity)
        {
            foreach (Activity child in activity.Children)
            {
                // Termination is checked only between children: a running child finishes, but its
                // later siblings do not start.
                if (activity.Process.IsTerminated) break;
                child.Accept(this);
            }
        }

        private static Activity NewActivity(string tag)
        {
            // Tags are matched case-sensitively, and an unknown element stops the build with an
            // AssertException that names it.
            switch (tag)
            {
                case Activity.TAG_SEQUENCE: return new Sequence();
                case Activity.TAG_INVOKE: return new Invoke();
                case Activity.TAG_INVOKE_WF: return new InvokeWF();
                case Activity.TAG_SWITCH: return new Switch();
                case Activity.TAG_CASE: return new Case();
                case Activity.TAG_OTHERWISE: return new Otherwise();
            }
            throw new AssertException(string.Format("Unknown activity <{0}>", tag));
        }
    }
}
