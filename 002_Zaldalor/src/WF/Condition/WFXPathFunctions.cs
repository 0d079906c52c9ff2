/*
 * Serves the custom XPath functions of workflow conditions, reading and writing variables of the
 * WFProcess given at construction. Each instance is one function, told apart by functionName. The
 * name "setVariable" stores args[1] and returns true; any other name reads a value. The argument
 * count and types come from the constructor and are exposed for the XSLT context.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;
using Zaldalor.Utils;
using Zaldalor.WF.Core;

namespace Zaldalor.WF.Condition
{
    /// <summary>
    /// The XPath functions of a workflow condition: getVariable(name[, default]) gives a process
    /// variable's value, setVariable(name, value) sets it and gives true.
    /// </summary>
    public class WFXPathFunctions : IXsltContextFunction
    {
        private readonly string functionName;
        private readonly WFProcess process;

        public WFXPathFunctions(int minArgs, int maxArgs, XPathResultType returnType, XPathResultType[] argTypes, string functionName, WFProcess process)
        {
            Minargs = minArgs;
            Maxargs = maxArgs;
            ReturnType = returnType;
            ArgTypes = argTypes;
            this.functionName = functionName;
            this.process = process;
        }

        public int Minargs { get; private set; }
        public int Maxargs { get; private set; }
        public XPathResultType ReturnType { get; private set; }
        public XPathResultType[] ArgTypes { get; private set; }

        public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            string name = Convert.ToString(args[0]);
            // An unknown name fails this assertion for both reading and setting, so a variable
            // must exist before a condition uses it.
            Assert.IsTrue(process.Variables.ContainsKey(name), "{0} variable not found", name);
            Variable variable = process.Variables[name];
            if (functionName == "setVariable")
            {
                variable.Value = args[1];
                return true;
            }
            // A null value falls back to the second argument when one is given, as in
            // getVariable('n', 0).
            object v = variable.Value ?? (args.Length > 1 ? args[1] : null);
            // XPath knows strings, numbers (double) and booleans.
            if (v is bool || v is string) return v;
            TypeCode code = v == null ? TypeCode.Empty : Type.GetTypeCode(v.GetType());
            // TypeCode places all numeric types from SByte to Decimal together, and Char falls
            // outside that range. So any integer, float or decimal becomes a double; for example,
            // int 3 returns 3.0.
            if (code >= TypeCode.SByte && code <= TypeCode.Decimal) return Convert.ToDouble(v);
            // Any other value, such as a DateTime, goes back as its ToString text, and null goes
            // back as an empty string.
            return v == null ? string.Empty : v.ToString();
        }
    }
}
