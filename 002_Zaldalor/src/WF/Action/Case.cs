using System;
using System.Xml.XPath;
using Zaldalor.WF.Core;

namespace Zaldalor.WF.Action
{
    /// <summary>
    /// A branch of a switch: runs its children when its XPath condition, evaluated with the
    /// process's condition context (getVariable/setVariable), is true.
    /// </summary>
    public class Case : Activity
    {
        public string Condition { get; set; }

        internal override void ReadXmlNode()
        {
            Name = XmlNode.Attributes[TAG_NAME].Value;
            Condition = XmlNode.Attributes[TAG_CONDITION].Value;
        }

        public override void Accept(IVisitor visitor)
        {
            XPathExpression expr = XPathExpression.Compile(Condition);
            expr.SetContext(Process.ConditionContext);
            if (!Convert.ToBoolean(Process.Document.CreateNavigator().Evaluate(expr))) return;

            Parent.OnStart(this);
            visitor.MakeChildActivitiesFromXmlNode(this);
            visitor.ExecuteChildren(this);
            Parent.OnEnd(this);
        }

        public override string ToString()
        {
            return string.Format("{0,-10} {1} {2}", TAG_CASE, base.ToString(), Condition);
        }
    }
}
