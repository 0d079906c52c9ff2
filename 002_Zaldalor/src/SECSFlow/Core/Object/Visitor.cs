using System.Collections.Generic;
using System.Text;
using Zaldalor.SECSFlow.Core.Utils;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// Walks the items of a message or list: encodes and decodes the SECS-II body, compares
    /// with a definition, copies names, and sets levels and log text.
    /// </summary>
    public class Visitor
    {
        public byte[] EncodeBody(IList<IFormat> children)
        {
            MemoryBuffer mb = new MemoryBuffer(256);
            foreach (IFormat f in children)
                ((Format)f).Encode(mb);
            return mb.ToBytes;
        }

        /// <summary>
        /// Parses the body into msg's items. Items come in order; each one goes into the list
        /// last opened, which hands it up to its parent once full. An empty body gives no items.
        /// </summary>
        public void Decoding(byte[] body, SFMessage msg)
        {
            ISF current = msg;
            int pos = 0;
            while (pos < body.Length)
            {
                Format f = (Format)FormatFactory.NewInstance(body[pos]);
                f.Message = msg;
                pos = f.CalcRecvLength(body, pos);
                pos = f.Decoding(body, pos);
                IFormat added = current.Add(f);
                if (added.IsListFormat)
                    current = added;
            }
        }

        /// <summary>The children of the definition and of the received node must match one by one.</summary>
        public bool IsWellKnown(ISF tmpl, ISF recd)
        {
            if (tmpl.Children.Count != recd.Children.Count)
                return false;
            for (int i = 0; i < tmpl.Children.Count; i++)
            {
                if (!((Format)tmpl.Children[i]).IsWellKnown(recd.Children[i]))
                    return false;
            }
            return true;
        }

        public void CopyNames(IList<IFormat> src, IList<IFormat> dst)
        {
            for (int i = 0; i < src.Count && i < dst.Count; i++)
                ((Format)src[i]).CopyName(dst[i]);
        }

        public void SetLevel(int level, IList<IFormat> children)
        {
            foreach (IFormat f in children)
                f.Level = level + 1;
        }

        public void LogFormat(StringBuilder sb, IList<IFormat> children)
        {
            foreach (IFormat f in children)
                sb.Append(f.LogFormat());
        }
    }
}
