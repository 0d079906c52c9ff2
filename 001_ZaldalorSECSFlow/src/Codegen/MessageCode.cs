/*
 * Root of the code-generation tree: ReadNode takes the message XML element, records its name and
 * long-index flag, and builds the top-level items through CodeFactory. ToString then frames the
 * items' tree text between dashed rules, and LogFormat joins their accessor text.
 */
using System;

namespace Zaldalor.SECSFlow.Codegen
{
    public class MessageCode : Zaldalor.SECSFlow.Core.Object.SFMessage
    {
        const string USE_LONG_IDX = "longidx";

        public string LogFormat()
        {
            string log = string.Empty;

            foreach (var child in this.Children)
            {
                // Texts are joined with no separator; line breaks come only from lists, so two
                // top-level scalar items end up on one line.
                log += child.LogFormat();
            }

            return log;
        }

        public void ReadNode(System.Xml.XmlNode node)
        {
            Name = node.Name;
            
            // A missing longidx attribute counts as false; a value that is present must parse as a
            // boolean, or bool.Parse throws.
            UseLongIdx = bool.Parse(node.Attributes[USE_LONG_IDX] == null ? false.ToString() : node.Attributes[USE_LONG_IDX].Value);

            foreach(System.Xml.XmlNode child in node.ChildNodes)
            {
                Zaldalor.SECSFlow.Core.Object.IFormat value = CodeFactory.NewInstance(child.Name);
                // Top-level items point at this message, and lists pass the same message on to
                // their own children.
                value.Message = this;
                value.ReadNode(child);
                Add(value);
            }

        }

        public override string ToString()
        {
            string message = string.Empty;

            // Each rule is 100 dashes; the closing rule is followed by two blank lines.
            message += "".PadRight(100, '-') + System.Environment.NewLine;
            
            foreach (var child in Children)
            {
                message += child.TreeString();
            }
            message += "".PadRight(100, '-') + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;
            return message;
        }
    }
}
