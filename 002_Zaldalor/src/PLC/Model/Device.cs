/*
 * Abstract base for PLC device areas. Subclasses fill the code and maxPoint fields, which Code and
 * MaxPoint expose read-only.
 */
using System;

namespace Zaldalor.PLC.Model
{
    [Serializable]
    public abstract class Device
    {
        #region Members

        protected Byte code;
        protected Int32 maxPoint;

        #endregion

        #region Properties

        public virtual bool IsBit { get; set; }
        public virtual bool HexAddrType { get; set; }
        public Int32 MaxPoint
        {
            get { return maxPoint; }
        }
        /// <summary>
        /// 二进制操作
        /// </summary>
        public virtual Byte Code
        {
            get { return code; }
        }
        /// <summary>
        /// 位操作
        /// </summary>
        internal virtual Byte BitCode
        {
            // The base throws NotImplementedException; only subclasses that override BitCode, like
            // OmDevice, supply a value.
            get { throw new NotImplementedException(); }
        }
        #endregion
    }
}
