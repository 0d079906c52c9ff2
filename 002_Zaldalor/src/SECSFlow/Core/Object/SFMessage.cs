/*
 * Represents one SECS message as a 10-byte header, a raw body and a tree of IFormat children.
 * Header properties read and write the header bytes directly: device id in bytes 0–1, stream and
 * W-bit in byte 2, function in byte 3, control type in byte 5 and system bytes in 6–9. Add fills
 * both the ordered Children list and the Names map, so items added any other way are not found by
 * name. Encoding builds Body from Children and Decoding does the reverse, both through Visitor.
 * ReadNode and MakeXml load and save the message definition as XML, and the log methods render
 * header and items as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Zaldalor.Utils;
using System.Collections;
using Zaldalor.SECSFlow.Core.Utils;

namespace Zaldalor.SECSFlow.Core.Object {

    [Serializable]
    public class SFMessage : ICloneable, ISF {
        /// <summary>
        /// Prefixes put in front of log lines according to IsRecd.
        /// </summary>
        private const string SEND = "SEND ";
        private const string RECD = "RECD ";

        private string name;
        /// <summary>
        /// XML attribute names shared by MakeXml and ReadNode.
        /// </summary>
        private const string STREAM = "stream";
        private const string FUNCTION = "function";
        private const string MSG_KIND = "msgkind";
        private const string USE_LONG_IDX = "longidx";
        private const string WBIT = "wbit";
        private const string AUTOREPLY = "autoreply";
        private const string LINK = "link";
        private const string VALUES = "values";
        private const string ALIAS_NAMES = "aliasnames";
        private const string LOG_LEVEL = "loglevel";
        /// <summary>
        /// Mask that reads a header byte as 0..255; the SType setter also writes this value into
        /// bytes 0 and 1.
        /// </summary>
        public const int TYPE = 0xff;
        /// <summary>HSMS control types (SType) of the select and linktest requests.</summary>
        public const int SELECT_REQ = 1;
        public const int LINK_TEST_REQ = 5;
        private const string UNDER = "_";
        /// <summary>
        /// Upper limit on the estimated log size; above it MessageLogFormat starts with a
        /// 2048-character buffer instead.
        /// </summary>
        private const int MAX_LOG_LENGTH = 1024 * 1024;

        internal int Sx1SentBlockNo { get; set; }

        public int MsgKind { get; set; }

        public int UnkCode { get; set; }

        public int ReqTimeout { get; set; }

        public int LogLevel { get; set; }

        public bool UseLongIdx { get; set; }

        /// <summary>
        /// True while bytes 6–9 are all zero, as in a fresh message, so a system byte still has to
        /// be assigned.
        /// </summary>
        internal bool NeedSetSysbyte {
            get {
                return Systembyte < 1;
            }
        }

        /// <summary>
        /// Starts with an all-zero 10-byte header and an empty body, so Stream, Function, SType and
        /// Systembyte read 0 until set.
        /// </summary>
        public SFMessage() {
            IsHsms = true;
            LinkFormatName = string.Empty;
            Header = new byte[10];
            Body = new byte[0];
            Children = new List<IFormat>();
            Names = new Dictionary<string, IFormat>(256);
            AliasNames = new SortedDictionary<string, string>();
            TempList = new List<object>(8);
        }

        /// <summary>
        /// Calls the default constructor first so Header exists before Stream and Function write
        /// into it.
        /// </summary>
        public SFMessage(int stream, int function)
            : this() {
            Stream = stream;
            Function = function;
        }

        public byte[] Body { get; set; }

        public byte[] Header { get; set; }

        public object Correlation { get; set; }

        public List<object> TempList { get; set; }

        public string Id { get; set; }

        public bool IsAutoReply { get; set; }

        public IDictionary<string, string> AliasNames { get; private set; }

        public IDictionary<string, IFormat> Names { get; set; }

        public IList<IFormat> Children { get; set; }

        public string LinkFormatName { get; set; }

        public virtual XmlNode MakeXml(XmlDocument doc) {
            return MakeXml(doc, true);
        }

        /// <summary>
        /// Builds a name by appending each index to defName, with an underscore before each index
        /// when UseLongIdx is set. For "Val" with 1, 2 this gives "Val12", or "Val_1_2" with long
        /// indexes, which keeps 1,12 and 11,2 apart. The lookup goes through GetByName, which
        /// asserts that the name exists.
        /// </summary>
        private IFormat GetByIndexedName(string defName, params int[] idxes) {
            string nm = defName;
            foreach (int i in idxes) {
                if (UseLongIdx)
                    nm += UNDER;
                nm += i;
            }
            return GetByName(nm);
        }

        /// <summary>
        /// Positional lookup; the assert rejects an empty index list.
        /// </summary>
        public IFormat this[params int[] indexes] {
            get {
                Assert.IsTrue(indexes.Length > 0, "GetByIndex indexer argument length more 0");
                return GetByIndex(indexes);
            }
        }

        public IFormat this[string formatName, params int[] idxes] {
            get {
                return GetByIndexedName(formatName, idxes);
            }
        }

        public IFormat this[string formatName] {
            get {
                return GetByName(formatName);
            }
        }

        /// <summary>
        /// Asserts the name is registered. The result goes through "as Format", so an entry that is
        /// not a Format comes back as null.
        /// </summary>
        public IFormat GetByName(string formatName) {
            bool hasIt = Names.ContainsKey(formatName);
            Assert.IsTrue(hasIt, "Can't find {0}'s {1}", Name, formatName);
            return Names[formatName] as Format;
        }

        /// <summary>
        /// The first index picks a top-level child and the rest are passed down to it, so 0, 2
        /// returns Children[0].GetByIndex(2). Out-of-range indexes throw from the list.
        /// </summary>
        public IFormat GetByIndex(params int[] idxes) {
            if (1 == idxes.Length)
                return Children[idxes[0]];

            int[] rest = new int[idxes.Length - 1];
            Array.Copy(idxes, 1, rest, 0, rest.Length);
            return Children[idxes[0]].GetByIndex(rest);
        }

        /// <summary>
        /// Writes stream, function, flags, link name, msgkind, longidx and loglevel as attributes,
        /// then appends each child element in order. With includeAlias false, the values and
        /// aliasnames attributes are still created but are left without a value.
        /// </summary>
        public virtual XmlNode MakeXml(XmlDocument doc, bool includeAlias) {
            XmlNode node = doc.CreateNode(XmlNodeType.Element, this.Name, string.Empty);
            XmlAttribute att = doc.CreateAttribute(STREAM);
            att.Value = this.Stream.ToString();
            node.Attributes.Append(att);
            att = doc.CreateAttribute(FUNCTION);
            att.Value = this.Function.ToString();
            node.Attributes.Append(att);
            att = doc.CreateAttribute(WBIT);
            att.Value = this.IsWbit.ToString();
            node.Attributes.Append(att);
            att = doc.CreateAttribute(AUTOREPLY);
            att.Value = this.IsAutoReply.ToString();
            node.Attributes.Append(att);
            att = doc.CreateAttribute(LINK);
            att.Value = this.LinkFormatName;
            node.Attributes.Append(att);
            att = doc.CreateAttribute(VALUES);
            if (includeAlias)
                att.Value = ToCommaList(AliasNames.Keys);
            node.Attributes.Append(att);
            att = doc.CreateAttribute(ALIAS_NAMES);
            if (includeAlias)
                att.Value = ToCommaList(AliasNames.Values);
            node.Attributes.Append(att);
            att = doc.CreateAttribute(MSG_KIND);
            att.Value = this.MsgKind.ToString();
            node.Attributes.Append(att);
            att = doc.CreateAttribute(USE_LONG_IDX);
            att.Value = this.UseLongIdx.ToString();
            node.Attributes.Append(att);
            att = doc.CreateAttribute(LOG_LEVEL);
            att.Value = this.LogLevel.ToString();
            node.Attributes.Append(att);
            foreach (IFormat iformat in Children) {
                Format format = iformat as Format;
                node.AppendChild(format.MakeXml(doc, includeAlias));
            }
            return node;
        }

        /// <summary>
        /// Puts a trailing comma after every item, so the result looks like "100,200,"; an empty
        /// collection gives an empty string.
        /// </summary>
        private string ToCommaList(ICollection<string> col) {
            string str = string.Empty;
            foreach (string s in col) {
                str += s + ",";
            }
            return str;
        }

        public IEnumerable NameIt {
            get {
                return Names.Values;
            }
        }

        public IEnumerable ChildIt {
            get {
                return Children;
            }
        }

        /// <summary>
        /// Only named formats are registered. A later format with the same name replaces the
        /// earlier entry in Names, while both stay in Children.
        /// </summary>
        internal void AddName(IFormat format) {
            if (format.HasName) {
                if (Names.ContainsKey(format.Name))
                    Names.Remove(format.Name);
                Names.Add(format.Name, format);
            }
        }

        public bool IsHsms { get; set; }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so Body and Correlation still refer to the same
        /// objects. Header, the lists and the alias map are rebuilt, so edits to them do not reach
        /// the source. Each child is cloned with the new message as owner and re-added through Add,
        /// which rebuilds Names.
        /// </summary>
        public object Clone() {
            SFMessage newMsg = (SFMessage)MemberwiseClone();
            newMsg.Header = CopyHeader();
            newMsg.TempList = new List<object>(8);
            newMsg.Children = new List<IFormat>();
            newMsg.Names = new Dictionary<string, IFormat>();
            Dictionary<string, string> newNames = new Dictionary<string, string>();
            foreach (string key in this.AliasNames.Keys) {
                newNames.Add(key, AliasNames[key]);
            }
            newMsg.AliasNames = newNames;
            foreach (IFormat frmt in this.Children)
                newMsg.Add(frmt.Clone(newMsg));

            return newMsg;
        }

        /// <summary>
        /// The child-count check is a cheap early exit before Visitor compares the two trees.
        /// </summary>
        public bool IsWellKnown(SFMessage require) {
            if (Children.Count != require.Children.Count)
                return false;

            return new Visitor().IsWellKnown(this, require);
        }

        public int Length {
            get {
                return Header.Length + Body.Length;
            }
        }

        /// <summary>
        /// Visitor assigns nesting levels, starting from -1, before the items are written.
        /// </summary>
        private void VisitorLogFormat(StringBuilder sb) {
            new Visitor().SetLevel(-1, Children);
            new Visitor().LogFormat(sb, Children);
        }

        public byte[] CopyHeader() {
            byte[] newHeader = new byte[10];
            Array.Copy(Header, 0, newHeader, 0, 10);
            return newHeader;
        }

        internal int? SessID { get; set; }

        /// <summary>
        /// Reads bytes 0–1 with the high bit of byte 0 cleared, so that bit never shows in the id.
        /// The setter records the value in SessID and writes both bytes unmasked.
        /// </summary>
        public int DeviceId {
            get {
                byte[] b = new byte[2];
                Array.Copy(Header, 0, b, 0, 2);
                b[0] = (byte)(b[0] & 0x7f);
                return NumUtils.IntV(Util.Byte2UShort(b).ToString());
            }
            set {
                SessID = value;
                byte[] b = Util.UShort2Byte((ushort)value);
                Array.Copy(b, 0, Header, 0, 2);
            }
        }

        public bool IsAbortMessage {
            get {
                return 0 == Function;
            }
        }


        /// <summary>
        /// Byte 2 holds the stream in its low seven bits and the W-bit in the top bit. With W set,
        /// stream 6 is stored as 134 and read back as 134 - 128 = 6. The setter keeps the current
        /// W-bit by adding 128 when it is already set.
        /// </summary>
        public int Stream {
            get {
                int s = Header[2] & TYPE;
                if (false == IsWbit)
                    return s;
                return s - 128;
            }
            set {
                if (IsWbit)
                    value += 128;
                Header[2] = (byte)value;
            }
        }

        public int Function {
            get {
                return Header[3] & TYPE;
            }
            set {
                Header[3] = (byte)value;
            }
        }

        /// <summary>
        /// Name of the reply for an automatic response: a primary S1F1 gives "S1F2", while a
        /// secondary returns its own SxFx.
        /// </summary>
        internal string SxFyAutoRsp
        {
               get
            {
                if(false == IsSecondary)
                    return string.Format("S{0}F{1}", Stream, Function + 1);
                return SxFx;
            }
        }

        /// <summary>
        /// Bytes 6–9 read as an unsigned 32-bit value; the setter asserts the value is not negative
        /// before narrowing it to uint.
        /// </summary>
        public long Systembyte {
            get {
                byte[] bb = new byte[4];
                Array.Copy(Header, 6, bb, 0, 4);
                return Util.Byte2UInt(bb);
            }
            set {
                Assert.IsTrue(value >= 0, "Systembyte must >=0");
                uint s = (uint)value;
                byte[] bb = Util.UInt2Byte(s);
                Array.Copy(bb, 0, Header, 6, 4);
            }
        }

        internal bool IsSelectReq {
            get {
                return this.SType.Equals(SELECT_REQ);
            }
        }

        internal bool IsSelectRsp {
            get {
                return this.SType.Equals(2);
            }
        }

        internal bool IsLinkReq {
            get {
                return this.SType.Equals(LINK_TEST_REQ);
            }
        }

        internal bool IsLinkRsp {
            get {
                return this.SType.Equals(6);
            }
        }

        internal bool IsSeparateReq {
            get {
                return this.SType.Equals(9);
            }
        }

        /// <summary>
        /// Setting SType also fills bytes 0 and 1 with 0xFF, so a control message carries that
        /// value in the device field instead of a device id.
        /// </summary>
        internal int SType {
            get {
                return Header[5] & TYPE;
            }
            set {
                Header[0] = TYPE;
                Header[1] = TYPE;
                Header[5] = (byte)value;
            }
        }

        /// <summary>
        /// A message with an even function number, including 0, counts as secondary.
        /// </summary>
        public bool IsSecondary {
            get {
                return false == NumUtils.IsOddNumber(Function);
            }
        }

        public bool IsPrimary {
            get {
                return false == IsSecondary;
            }
        }

        /// <summary>
        /// Any nonzero byte 5 marks a control message rather than a data message.
        /// </summary>
        public bool IsControlMessage {
            get {
                if (this.Header[5] != 0)
                    return true;
                return false;
            }
        }

        public bool IsLinkMessage {
            get {
                if (false == IsControlMessage)
                    return false;
                if (false == (IsLinkReq || IsLinkRsp))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// The setter changes only the top bit of byte 2, so the stream number in the low bits is
        /// kept.
        /// </summary>
        public bool IsWbit {
            get {
                if ((Header[2] & TYPE) < 128)
                    return false;
                return true;
            }
            set {
                if (value) {
                    Header[2] = (byte)(((Header[2] & 0x7f)) + 128);
                } else {
                    Header[2] = (byte)(Header[2] & 0x7f);
                }
            }
        }

        internal string WbitString {
            get {
                if (false == IsWbit)
                    return string.Empty;
                return " W";
            }
        }

        /// <summary>
        /// Unboxes Correlation as int, so a null or non-int correlation throws.
        /// </summary>
        public int CorrelationIntValue {
            get {
                return (int)Correlation;
            }
        }

        /// <summary>
        /// A correlation that is not a string throws on the cast; a null one yields null.
        /// </summary>
        public string CorrelationStringValue {
            get {
                return (string)Correlation;
            }
        }

        public bool HasCorrelation {
            get {
                return !(null == Correlation);
            }
        }

        /// <summary>
        /// Returns an empty string instead of null when no correlation is set.
        /// </summary>
        public string Correlation2 {
            get {
                if (HasCorrelation)
                    return (string)Correlation;
                return string.Empty;
            }
            set {
                Correlation = value;
            }
        }

        private string ControlMessageType() {
            switch (this.Header[5]) {
                case 1: return "(Select.req)";
                case 2: return "(Select.rsp)";
                case 5: return "(Linktest.req)";
                case 6: return "(Linktest.rsp)";
                case 7: return "(Reject.req)";
                case 9: return "(Separate.req)";
                default: return "(Unknown control message)";
            }
        }

        /// <summary>
        /// Control messages are shown as a single header line; data messages go through
        /// MessageLogFormat.
        /// </summary>
        public string LogFormat() {
            if (false == IsControlMessage)
                return MessageLogFormat();
            return CtrlMsgLogFormat();
        }

        public string LogFormatSx1() {
            // Capacity is a rough estimate of five characters per byte.
            StringBuilder sb = new StringBuilder(Length * 5);
            sb.Append(this.LogHeader);
            sb.AppendLine();
            LogByteArray(sb);
            return sb.ToString();
        }

        public string LogFormatAll() {
            string str = this.LogFormat();
            StringBuilder sb = new StringBuilder(Length * 10);
            sb.Append(str);
            sb.AppendLine();
            LogByteArray(sb);
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Indents 20 spaces and writes the header bytes in hex, then the body length as four
        /// digits, such as "[0012]". The body follows in hex, with a line break before it only when
        /// the body is not empty.
        /// </summary>
        private void LogByteArray(StringBuilder sb) {
            sb.Append("                    ");
            foreach (byte bb in Header) {
                sb.Append(HexaUtils.Hex2StringSpace(bb));
            }
            sb.AppendFormat("[{0:d4}]", this.Body.Length);
            if (0 < Body.Length)
                sb.AppendLine();
            sb.Append(HexaUtils.ToString(Body, 50));
        }

        /// <summary>
        /// Writes one line holding the direction prefix, the header bytes in hex and a label for
        /// byte 5 from ControlMessageType.
        /// </summary>
        private string CtrlMsgLogFormat() {
            StringBuilder sb = new StringBuilder(Length * 3);
            sb.Append(SendOrRecd);
            foreach (byte bb in Header) {
                sb.Append(HexaUtils.Hex2StringSpace(bb));
            }
            sb.Append(ControlMessageType());
            return sb.ToString();
        }

        internal bool? IsRecd { get; set; }

        /// <summary>
        /// Empty when the direction was never set; otherwise SEND for sent messages and RECD for
        /// received ones.
        /// </summary>
        private string SendOrRecd {
            get {
                if (false == IsRecd.HasValue)
                    return string.Empty;

                if (false == IsRecd.Value)
                    return SEND;
                return RECD;
            }
        }

        public string SxFx {
            get {
                return string.Format("S{0}F{1}", Stream, Function);
            }
        }

        /// <summary>
        /// Falls back to SxFx when no name is set; the setter asserts the value is non-null and
        /// trims it.
        /// </summary>
        public string Name {
            get {
                if (string.IsNullOrEmpty(name))
                    return SxFx;
                return name;
            }
            set {
                Assert.NotNull(value, "{0}'s SFMessage Name Is Null", SxFx);
                name = value.Trim();
            }
        }

        /// <summary>
        /// Creates a format from FormatFactory using type + 1 and fills in its length, name and
        /// value. It is then attached through Add, so it is registered by name.
        /// </summary>
        public virtual IFormat Add(int type, int length, string name, string valueA) {
            IFormat f = FormatFactory.NewInstance(type + 1);
            f.Length = length;
            f.Name = name;
            f.Value = valueA;
            return Add(f);
        }

        /// <summary>
        /// Copies this message's name, child names and alias map onto require, and returns require.
        /// The alias dictionary is assigned rather than copied, so both messages share it. The
        /// linked-name step may then replace the name again.
        /// </summary>
        public SFMessage CopyNames(SFMessage require) {
            require.name = this.Name;
            new Visitor().CopyNames(this.Children, require.Children);
            require.AliasNames = this.AliasNames;
            CopyLinkedFormatName(require);
            return require;
        }

        /// <summary>
        /// Renames msg from the value of its linked format. With LinkFormatName "CEID" and
        /// AliasNames {"100": "S6F11_Start"}, a msg whose CEID value is "100" is renamed
        /// "S6F11_Start". If any piece is missing (own name, link name, linked format or alias),
        /// the name stays as copied.
        /// </summary>
        private void CopyLinkedFormatName(SFMessage msg) {
            if (string.IsNullOrEmpty(name))
                return;

            if (string.IsNullOrEmpty(LinkFormatName))
                return;

            if (false == msg.ContainsName(LinkFormatName))
                return;

            string orgName = msg[LinkFormatName].Value;
            if (false == AliasNames.ContainsKey(orgName))
                return;
            msg.Name = AliasNames[orgName];
        }

        /// <summary>
        /// Sets owner and parent, registers the item by name, then appends it in order.
        /// </summary>
        public IFormat Add(IFormat format) {
            format.Message = this;
            format.Parent = this;
            AddName(format);
            Children.Add(format);
            return format;
        }

        /// <summary>
        /// Capacity is ten characters per byte, but stream 7 and estimates above MAX_LOG_LENGTH
        /// start at 2048. Items are written only when LogLevel is 0; otherwise only the header line
        /// is produced.
        /// </summary>
        internal string MessageLogFormat() {
            int many = Length * 10;
            if (Stream.Equals(7) || many > MAX_LOG_LENGTH)
                many = 2048;

            StringBuilder sb = new StringBuilder(many);
            sb.Append(LogHeader);
            sb.Append(Environment.NewLine);
            if (0 == LogLevel) {
                VisitorLogFormat(sb);
            }
            return sb.ToString();
        }

        [Obsolete("Use LogHeader")]
        public string LogFormatHeader {
            get {
                return LogHeader;
            }
        }

        /// <summary>
        /// Data messages show direction, D and device id, name, SxFy, W flag and system bytes. An
        /// unnamed received S1F1 with device 1, W set and system bytes 5 gives "RECD D1 S1F1:S1F1 W
        /// [5]".
        /// </summary>
        public string LogHeader {
            get {
                if (IsHsms && IsControlMessage) {
                    return CtrlMsgLogFormat();
                } else {
                    return string.Format("{0}D{1} {2}:S{3}F{4}{5} [{6}]", SendOrRecd, DeviceId, Name, Stream,
                                         Function, WbitString, Systembyte);
                }
            }
        }

        /// <summary>
        /// The stream, function, wbit and autoreply attributes must be present, since their Value
        /// is read directly. Msgkind and loglevel default to 0, and longidx defaults to false. Each
        /// child element is created by FormatFactory from its element name, read, and then added so
        /// it is registered by name.
        /// </summary>
        public void ReadNode(XmlNode node) {
            Name = node.Name;
            Stream = NumUtils.IntV(node.Attributes[STREAM].Value);
            Function = NumUtils.IntV(node.Attributes[FUNCTION].Value);
            MsgKind = NumUtils.IntV(node.Attributes[MSG_KIND] == null ? "0" : node.Attributes[MSG_KIND].Value);
            UseLongIdx = bool.Parse(node.Attributes[USE_LONG_IDX] == null ? bool.FalseString : node.Attributes[USE_LONG_IDX].Value);
            LogLevel = NumUtils.IntV(node.Attributes[LOG_LEVEL] == null ? "0" : node.Attributes[LOG_LEVEL].Value);
            IsWbit = bool.Parse(node.Attributes[WBIT].Value);
            IsAutoReply = bool.Parse(node.Attributes[AUTOREPLY].Value);
            SetAliasNames(node);
            IFormat child;
            foreach (XmlNode childNode in node.ChildNodes) {
                child = FormatFactory.NewInstance(childNode.Name);
                child.Message = this;
                child.ReadNode(childNode);
                this.Add(child);
            }
        }

        /// <summary>
        /// Runs only when the values attribute exists, and then also needs link and aliasnames.
        /// Both lists are split on commas and paired by position: "100,200," with "A,B," gives
        /// 100→A and 200→B, and the empty entry after the trailing comma is skipped. A repeated key
        /// makes Add throw.
        /// </summary>
        private void SetAliasNames(XmlNode node) {
            if (null == node.Attributes[VALUES])
                return;
            string link = node.Attributes[LINK].Value;
            this.LinkFormatName = link;
            string avs = node.Attributes[VALUES].Value;
            string anames = node.Attributes[ALIAS_NAMES].Value;
            string[] vs = avs.Split(new char[] { ',' });
            string[] names = anames.Split(new char[] { ',' });
            for (int i = 0; i < vs.Length; i++) {
                if (vs[i].Trim().Length < 1)
                    continue;
                this.AliasNames.Add(vs[i], names[i]);
            }
        }

        /// <summary>
        /// Fills this message's items from Body through Visitor.
        /// </summary>
        public void Decoding() {
            new Visitor().Decoding(this.Body, this);
        }

        /// <summary>
        /// Replaces Body with the bytes Visitor encodes from Children, so Body reflects item
        /// changes only after this call.
        /// </summary>
        public void Encoding() {
            Body = new Visitor().EncodeBody(this.Children);
        }

        internal bool ContainsName(string linkedFormatName) {
            return Names.ContainsKey(linkedFormatName);
        }

        /// <summary>
        /// Builds a new abort reply named "AbortMessage" with the same stream, function 0 and the
        /// same system bytes; its W-bit is clear.
        /// </summary>
        public SFMessage SxF0 {
            get {
                return new SFMessage(Stream, 0) { Name = "AbortMessage", Systembyte = this.Systembyte };
            }
        }

        /// <summary>
        /// Delegates to MessageSupport with UnkCode and this message.
        /// </summary>
        public SFMessage S9Fy {
            get { return MessageSupport.MakeS9FX(UnkCode, this); }
        }

        public override string ToString() {
            return LogFormat();
        }
    }
}
