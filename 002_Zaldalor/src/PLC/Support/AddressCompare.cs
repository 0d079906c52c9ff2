/*
 * Sort rules for blocks. AddressCompare orders by address, and for bit blocks by bit index inside
 * one address. CbOrderCompare puts higher CallbackOrder first and falls back to address order on
 * ties.
 */
using System;
using System.Collections.Generic;
using System.Collections;


using Zaldalor.Utils;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Support
{
    public class AddressCompare : IComparer<Block>
    {
        public virtual int Compare (Block x, Block y)
		{
            // Both blocks must have the same runtime type.
            Assert.IsTrue(x.GetType().Equals(y.GetType()), "Different object {0}:{1}",
                x.GetType(), y.GetType());
            
            if(!x.IsBit) {
                return x.Address.CompareTo(y.Address);
            }

            if(x.Address != y.Address) {
                return x.Address.CompareTo(y.Address);
            }

            return x.BitIndex.CompareTo(y.BitIndex);
		}
	}

    public class CbOrderCompare : AddressCompare
    {
        public override int Compare(Block x, Block y)
        {
            if (x.CallbackOrder == y.CallbackOrder) return base.Compare(x, y);

            // Reversed compare: CallbackOrder 3 sorts before 1.
            return y.CallbackOrder.CompareTo(x.CallbackOrder); //callback order is maximum x first
        }
    }

}
