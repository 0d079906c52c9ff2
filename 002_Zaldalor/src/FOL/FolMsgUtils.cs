/*
 * Converts between SECS messages (SFMessage) and the FOL host and equipment message objects.
 * MakeEqpMsg copies an incoming message's header fields and every named format value. MakeHsmsMsg
 * fetches the template by name from HsmsManager, expands the duplicated child formats, and then
 * assigns each value.
 */
using System.Collections.Generic;

using Zaldalor.HSMS;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;

namespace Zaldalor.FOL
{
    public static class FolMsgUtils
    {
        public static FolHostMsg MakeHostMsg(string eqpName, string msgName)
        {
            return new FolHostMsg()
            {
                EqpName = eqpName,
                MsgName = msgName,
            };
        }

        public static FolEqpMsg MakeEqpMsg(SFMessage arg)
        {
            IDictionary<string, IFormat> names = arg.Names;
            var msg = new FolEqpMsg();
            msg.SxFy = arg.SxFx;
            msg.Systembyte = arg.Systembyte;
            msg.EqpName = arg.Id;
            msg.MsgName = arg.Name;
            msg.LogSx2 = arg.LogFormat();
            foreach (string name in names.Keys)
            {
                msg.AddValue(name, arg[name].Value);
            } // foreach 
            return msg;
        }

        public static SFMessage MakeHsmsMsg(HsmsManager mgr, FolHostMsg hm)
        {
            SFMessage msg = mgr[hm.MsgName];

            int count;
            // Children are duplicated before values are set, so the value loop sees the expanded
            // structure.
            foreach (string name in hm.DupChildFormatNames)
            {
                count = hm.GetDupChildCount(name);
                msg[name].DuplicateChildren(count);
            } // foreach 

            string value;
            foreach (string name in hm.FormatNames)
            {
                value = hm[name];
                // Any format name with a null value throws here, and no message is returned.
                Assert.NotNull(value, "Not found format name:{0}", name);
                msg[name].Value = value;
            } // foreach 
            return msg;
        }
    }
}
