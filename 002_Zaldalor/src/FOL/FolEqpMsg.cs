/*
 * A message object with a SxFy label and a LogSx2 text that renders a one-line summary followed by
 * each format value as "name:value ", and ToString adds LogSx2 on an indented second line.
 */
using System;
using System.Text;
using Zaldalor.Utils;

namespace Zaldalor.FOL
{
    [Serializable]
    public class FolEqpMsg : FolObject
    {
        public string SxFy { get; set; }

        public string LogSx2 { get; set; }

        public FolEqpMsg()
            : base()
        {
            // Default label until a caller sets the real one.
            SxFy = "0S0F";
        }

        public string ToLightString()
        {
            string ret = AssemblyUtils.ToString(this, "LogSx2");

            StringBuilder sb = new StringBuilder(1024);
            sb.Append(ret);
            // Pairs come in dictionary key order, each followed by one space, so the line ends
            // with a trailing space.
            foreach (string fname in FormatNames)
            {
                sb.AppendFormat("{0}:{1} ", fname, FormatValues[fname]);
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);       
            sb.Append(ToLightString());
            sb.AppendLine();
            // Twenty spaces indent LogSx2 under the summary line.
            sb.AppendFormat("{0}{1}", "                    ", LogSx2);
            return sb.ToString();
        }
    }
}
