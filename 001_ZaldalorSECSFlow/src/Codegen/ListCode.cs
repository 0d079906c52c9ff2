/*
 * Code-generation form of a list item: ReadNode builds its child items from XML through
 * CodeFactory, and LogFormat and TreeString walk those children recursively to produce accessor
 * lines and expansion calls for lists that are not fixed.
 */
using System;

namespace Zaldalor.SECSFlow.Codegen
{
    public class ListCode : Zaldalor.SECSFlow.Core.Object.ListFormat
    {
        public override Zaldalor.SECSFlow.Core.Object.IFormat ReadNode(System.Xml.XmlNode node)
        {
            // The name, length and fixed attributes are required; a missing one throws, and a
            // length that is not an integer or a fixed value that is not a boolean makes int.Parse
            // or bool.Parse throw.
            Name = node.Attributes["name"].Value;
            Value = node.InnerText == null ? "" : node.InnerText;
            Length = int.Parse(node.Attributes["length"].Value);
            IsFixedLength = bool.Parse(node.Attributes["fixed"].Value);

            foreach(System.Xml.XmlNode child in node.ChildNodes)
            {
                Zaldalor.SECSFlow.Core.Object.IFormat value = CodeFactory.NewInstance(child.Name);
                // Children get the same message this list holds, not the list itself, so every
                // item in the tree points at one message.
                value.Message = Message;
                value.ReadNode(child);
                Add(value);
            }

            return this;
        }

        public override string LogFormat()
        {
            string log = string.Empty;

            // A named list puts its own accessor on a line of its own, e.g. msg["LIST"], and each
            // child then adds its text and a line break.
            log = base.Name.Length > 0 ? string.Format("msg[\"{0}\"]{1}", base.Name, Environment.NewLine) : string.Empty;

            // For a list that is not fixed, DuplicateChildren runs with the declared Length before
            // the loop, so the loop covers whatever children that call leaves.
            if (!IsFixedLength)
                DuplicateChildren(base.Length);

            for (int idx = 0; idx < this.Children.Count; idx++)
            {
                log += Children[idx].LogFormat() + Environment.NewLine;
            }
            return log;
        }

        public override string TreeString()
        {
            // Only a list that is not fixed emits a line, msg["NAME"].DuplicateChildren(x), with x
            // written literally; a fixed list adds nothing itself and only passes on its
            // children's text.
            string line = IsFixedLength ? "" : string.Format("msg[\"{0}\"].DuplicateChildren(x)", base.Name) + Environment.NewLine;
            
            if (!IsFixedLength)
                DuplicateChildren(base.Length);

            foreach (var child in this.Children)
            {
                line += child.TreeString();
            }
            return line;
        }


    }
}
