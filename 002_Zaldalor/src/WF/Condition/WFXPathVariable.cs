/*
 * XPath variable resolved at evaluation time. Evaluate casts the context to WFConditionContext and
 * looks up the name and prefix in its XSLT argument list, allowing any result type.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Zaldalor.WF.Condition {
  public class WFXPathVariable : IXsltContextVariable {
    private String prefix;
    private String varName;
    public WFXPathVariable(String prefix, String varName) {
      this.prefix = prefix;
      this.varName = varName;
    }
    public object Evaluate(XsltContext xsltContext) {
      // A context of any other type throws InvalidCastException.
      XsltArgumentList list = ((WFConditionContext)xsltContext).ArgList;
      return list.GetParam(this.varName, this.prefix);
    }
    public bool IsLocal {
      get {
        return false;
      }
    }
    public bool IsParam {
      get {
        return false;
      }
    }
    public XPathResultType VariableType {
      get {
        return XPathResultType.Any;
      }
    }
  }
}
