using System.Xml;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// One SECS-II item of a message: a list or a value item.
    /// </summary>
    public interface IFormat : ISF
    {
        string Name { get; set; }
        bool HasName { get; }
        int Length { get; set; }
        string Value { get; set; }
        string OriginValue { get; }
        SFMessage Message { get; set; }
        ISF Parent { get; set; }
        bool IsListFormat { get; }
        int Level { get; set; }

        IFormat Clone(SFMessage msg);
        IFormat GetByIndex(params int[] indexes);
        void DuplicateChildren(int count);
        IFormat ReadNode(XmlNode node);
        string LogFormat();
        string TreeString();
    }
}
