/*
 * A workflow activity that calls a method on a Spring object. ReadXmlNode fills in the object id,
 * the method name, the ordered argument variable names and the return variable from its XML node.
 * Execute then gets the object from the process's application context and reads the arguments from
 * process variables in that order. It invokes the method through AssemblyUtils.Invoke and stores
 * the result in the output variable when one is named.
 */
using System.Collections.Generic;

using System.Xml;
using Zaldalor.Utils;
using Spring.Objects.Factory;


namespace Zaldalor.WF.Core
{
    public class Invoke : Activity
    {
        public string RetVariableName { get; set; }

        public string MethodName { get; set; }

        public string ObjectID { get; set; }

        public List<string> ArgVariableNames { get; set; }

        public Invoke()
        {
            ArgVariableNames = new List<string>();
        }

        internal override void ReadXmlNode()
        {
            // A missing attribute makes the indexer return null, and reading .Value on it then
            // throws NullReferenceException.
            Name = XmlNode.Attributes[TAG_NAME].Value;
            ObjectID = XmlNode.Attributes[TAG_PARTNER_LINK].Value;
            MethodName = XmlNode.Attributes[TAG_OPERATION].Value;

            // Input children set the argument order, and with several outputs the last one wins.
            // Every child element needs the variable attribute, because it is read before the name
            // check.
            foreach (XmlNode c in XmlNode.ChildNodes)
            {
                // Text, comment and whitespace nodes are skipped, so only element children need
                // the variable attribute.
                if (c.NodeType != XmlNodeType.Element) continue;
                var name = c.Name;
                var vname = c.Attributes[TAG_VARIABLE].Value;

                if (name.Equals(TAG_INPUT))
                {
                    ArgVariableNames.Add(vname);
                }
                else if (name.Equals(TAG_OUTPUT))
                {
                    RetVariableName = vname;
                }
            }
        }

        internal override void Execute()
        {
            var obj = Process.ApplicationContext.GetObject(ObjectID);
            var objs = new List<object>();

            foreach (var n in ArgVariableNames)
            {
                // Every argument variable must already exist; a missing one fails the assertion
                // before the method is called.
                Assert.IsTrue(Process.Variables.ContainsKey(n), "{0} input variable not found", n);
                objs.Add(Process.Variables[n].Value);
            }

            var ret = AssemblyUtils.Invoke(obj, MethodName, objs.ToArray());

            // With no output variable, the method still runs and its return value is discarded.
            if (string.IsNullOrEmpty(RetVariableName))
            {
                return;
            }

            // The output variable is not created here, so it must already be declared in the
            // process.
            Assert.IsTrue(Process.Variables.ContainsKey(RetVariableName), "{0} output variable not found", RetVariableName);
            Process.Variables[RetVariableName].Value = ret;
        }

        override public string ToString()
        {
            // An activity with two input children prints args:2.
            return string.Format("{0,-10} {1} {2} args:{3}", "invoke", base.ToString(), MethodName, ArgVariableNames.Count);
        }
    }
}
