/*
 * XsltContext for workflow condition XPath expressions that offers two custom functions bound to
 * the current WFProcess. ResolveFunction passes Process as it is at resolve time, so Process must
 * be set before expressions are compiled against this context.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;

using Zaldalor.WF.Core;
namespace Zaldalor.WF.Condition
{
    public class WFConditionContext : XsltContext
    {
        #region Protected Members

        // Variables supplied to the xpath script
        XsltArgumentList argList;

        // The current executing process
        WFProcess process;

        #endregion

        #region Public Properties

        public WFProcess Process
        {
            get { return process; }
            set { process = value; }
        }

        public XsltArgumentList ArgList
        {
            get { return argList; }
        }

        #endregion

        #region Overridden Members

        /// <summary>
        /// Matching uses the local name only and ignores the prefix. Names other than setVariable
        /// and getVariable return null.
        /// </summary>
        public override IXsltContextFunction ResolveFunction(String prefix, String name, XPathResultType[] argTypes)
        {
            switch (name)
            {
                case "setVariable":
                    return new WFXPathFunctions(2, 2, XPathResultType.Any, argTypes, "setVariable"
                        , Process);
                case "getVariable":
                    return new WFXPathFunctions(1, 2, XPathResultType.Any, argTypes, "getVariable"
                        , Process);
            }
            return null;
        }

        public override IXsltContextVariable ResolveVariable(String prefix, String name)
        {
            // No XPath variables are resolved, so every $name reference gets null.
            return null;
        }

        public override bool PreserveWhitespace(XPathNavigator node)
        {
            return false;
        }

        public override int CompareDocument(String baseUri, String nextbaseUri)
        {
            return 0;
        }

        public override bool Whitespace
        {
            get { return true; }
        }
        #endregion
    }
}
