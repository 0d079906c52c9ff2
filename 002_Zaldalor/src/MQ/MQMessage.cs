using System;
using System.Collections.Generic;
using System.Text;
using Zaldalor.MQ.IP;
using Zaldalor.Utils;

namespace Zaldalor.MQ
{
    /// <summary>
    /// One MQ message as MQServer reads it: a 392-byte head (big-endian Code, the kind at byte 4,
    /// the body form at byte 5, then FromName, ToName and ReqName in 128 space-padded UTF-8 bytes
    /// each) and a body. The kind and the body form live in Head itself; Code and the names are
    /// written into it by HeaderEncoding and read from it by HeaderDecoding.
    /// </summary>
    public class MQMessage : ICloneable
    {
        public const int HEAD_SIZE = 392;
        const int NAME_SIZE = 128;
        /// <summary>Byte 5 holds this when the body carries Fields.</summary>
        const byte BODY_FIELDS = 1;

        public byte[] Head { get; set; }
        public byte[] Body { get; set; }
        public int Code { get; set; }
        public string FromName { get; set; }
        public string ToName { get; set; }
        public string ReqName { get; set; }
        /// <summary>Set on the message that Request returns when no reply came in time.</summary>
        public bool IsTimeout { get; set; }
        /// <summary>Serializable values sent in the body in place of Body.</summary>
        public List<object> Fields { get; private set; }

        public MQMessage()
        {
            Head = new byte[HEAD_SIZE];
            Body = new byte[0];
            FromName = ToName = ReqName = string.Empty;
            Fields = new List<object>();
        }

        public int Length { get { return Head.Length + Body.Length; } }

        public bool EqKind(byte kind)
        {
            return Head[4] == kind;
        }

        public void ChgKind(byte kind)
        {
            Head[4] = kind;
        }

        /// <summary>Kinds that the server routes without ToName.</summary>
        public bool IgnoreToName()
        {
            return EqKind(MessageKind.LearnMe) || EqKind(MessageKind.HbReq)
                || EqKind(MessageKind.ReplyAsR) || EqKind(MessageKind.ReplyAForSvr);
        }

        public void HeaderEncoding()
        {
            var mb = new MemoryBuffer(HEAD_SIZE);
            mb.AppendBeInt(Code);
            mb.Append(Head, 4, 4);
            mb.AppendAscii(NAME_SIZE, FromName, Encoding.UTF8);
            mb.AppendAscii(NAME_SIZE, ToName, Encoding.UTF8);
            mb.AppendAscii(NAME_SIZE, ReqName, Encoding.UTF8);
            Head = mb.ToBytes;
        }

        public void HeaderDecoding()
        {
            var m = new Message();
            m.DecodeNames(Head);
            Code = m.Code;
            FromName = m.FromName;
            ToName = m.ToName;
            ReqName = m.ReqName;
        }

        public bool CanAccessField { get { return Head[5] == BODY_FIELDS; } }

        public void ChgFieldToValue()
        {
            Body = SznUtils.Serialize(Fields);
            Head[5] = BODY_FIELDS;
        }

        public void ChgValueToField()
        {
            Fields = (List<object>)SznUtils.Deserialize(Body);
        }

        public void Serialize(object sz)
        {
            Body = SznUtils.Serialize(sz);
        }

        public object Deserialize()
        {
            return SznUtils.Deserialize(Body);
        }

        /// <summary>The body as UTF-8 text.</summary>
        public void SetValue(string v)
        {
            Body = Encoding.UTF8.GetBytes(v);
        }

        public object Clone()
        {
            var c = (MQMessage)MemberwiseClone();
            c.Head = MQUtils.ArrayCopy(Head);
            c.Body = MQUtils.ArrayCopy(Body);
            c.Fields = new List<object>(Fields);
            return c;
        }

        public override string ToString()
        {
            return string.Format("[{0}->{1}] ({2}) {3:d2} {4}", FromName, ToName, Length, Head[4], ReqName);
        }
    }
}
