using Zaldalor.SQL;

namespace Zaldalor.PLC.XLS
{
    /// <summary>
    /// Plain data with properties only; SubNo and MccNo each pair a number with its text in SubText
    /// and MccText.
    /// </summary>
    public class XlsBlock : Foco
    {
        /// <summary>
        /// 地址 整数
        /// </summary>
        public int Addr { get; set; }

        /// <summary>
        /// 名字 样本[JP1993-T4280]
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// 子索引
        /// </summary>
        public int SubNo { get; set; }

        /// <summary>
        /// 子的文本表述
        /// </summary>
        public string SubText { get; set; }

        /// <summary>
        /// 回调排序号
        /// </summary>
        public int CallbackOrder { get; set; }

        /// <summary>
        /// 机组编号
        /// </summary>
        public int MccNo { get; set; }

        /// <summary>
        /// 机组的文本表述 样本[megasiemens]
        /// </summary>
        public string MccText { get; set; }
    }
}
