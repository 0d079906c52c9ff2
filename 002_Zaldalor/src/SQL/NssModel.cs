/*
 * Class attribute carrying Table and Key strings; its Time and Pick properties are marked
 * obsolete.
 */
using System;

namespace Zaldalor.SQL
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Class)]
    public class NssModel : Attribute
    {
        // 저장될 테이블 이름 
        public string Table { get; set; }
        // 테이블에 PK가 되는 속성 
        public string Key { get; set; }

        [Obsolete("deprecated")]
        public string Time { get; set; }
        [Obsolete("deprecated")]
        public string Pick { get; set; }
    }
}
