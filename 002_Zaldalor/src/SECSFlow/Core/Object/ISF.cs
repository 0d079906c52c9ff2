using System.Collections.Generic;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// A node that holds SECS-II items: a message or a list.
    /// </summary>
    public interface ISF
    {
        IList<IFormat> Children { get; set; }

        IFormat Add(IFormat format);
    }
}
