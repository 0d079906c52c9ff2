using System;
using System.Collections.Generic;
using System.Xml;
using Zaldalor.Utils;

namespace Zaldalor.WF.Core
{
  public class InvokeWF : Activity
  {
     public InvokeWF()
     {
       ArgVariableNames = new List<string>();
     }

     public String RetVariableName { get; set; }

     public String WFName { get; set; }

     public List<String> ArgVariableNames {get;set;}

     /// <summary>
     /// Every child element must carry the variable attribute. Input children add arguments in
     /// document order; for output, the last one wins.
     /// </summary>
     internal override void ReadXmlNode()
     {
       Name = XmlNode.Attributes[TAG_NAME].Value;
       WFName = XmlNode.Attributes[TAG_PARTNER_LINK].Value;

       foreach (XmlNode subNode in XmlNode.ChildNodes)
       {
         if (subNode.NodeType != XmlNodeType.Element) continue;
         String nodeName = subNode.Name;
         String value = subNode.Attributes[TAG_VARIABLE].Value;
         if (nodeName.Equals(TAG_INPUT))
         {
           ArgVariableNames.Add(value);
         }
         else if (nodeName.Equals(TAG_OUTPUT))
         {
           RetVariableName = value;
         }
       }
     }

    internal override void Execute()
    {
      try
      {
        // Create New Sub Process
        WFManager mgr = Process.Manager;
        WFProcess subProcess = mgr.NewProcess(WFName);
        // The sub-process cannot become originator. It shares the parent's condition context and
        // GUID, and reports to this activity.
        subProcess.IsOriginator = false; // Major 설정 못하도록  
        subProcess.ConditionContext = Process.ConditionContext;
        subProcess.ActivityListner = this;
        subProcess.GUID = Process.GUID;

        List<Object> args = new List<Object>();
        foreach(String argName in ArgVariableNames)
        {
          // Every named argument must exist in the parent's variables. Values are passed by
          // position, in list order.
          Assert.IsTrue(Process.Variables.ContainsKey(argName), "{0} variable not found", argName);      
          args.Add(Process.Variables[argName].Value);          
        }

        // 하위 프로세서..에서 사용되는 변수 => ForEach 
        subProcess.Execute(Process.ApplicationContext, args.ToArray());
        // The shared condition context points back at this process; the result comes back from
        // the sub-process's variable of the output's name.
        Process.ConditionContext.Process = Process;
        if (!String.IsNullOrEmpty(RetVariableName))
        {
          Assert.IsTrue(Process.Variables.ContainsKey(RetVariableName), "{0} output variable not found", RetVariableName);
          Assert.IsTrue(subProcess.Variables.ContainsKey(RetVariableName), "{0} result variable not found in {1}", RetVariableName, WFName);
          Process.Variables[RetVariableName].Value = subProcess.Variables[RetVariableName].Value;
        }
        // Termination of the sub-process carries over to the parent.
        Process.IsTerminated = subProcess.IsTerminated;
      }
      catch (Exception e)
      {
        // Errors are logged and passed to OnError, not rethrown; the shared condition context
        // points back at this process here too.
        Process.ConditionContext.Process = Process;
        logger.E("{0} {1}", this, e);
        OnError(this, e);
      }
    }

    public override string ToString()
    {
      return String.Format("{0,-10} {1} {2} args:{3}", "invokeWF", base.ToString(), WFName, ArgVariableNames.Count);
    }
  }
}
