/*
 * Orders blocks of one exact runtime type for sorting: bit blocks by address and then bit index,
 * word blocks by where they end.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Support
{
    public class AddressPointCompare : IComparer<Block>
    {
        public int Compare( Block x, Block y )
        {
            Assert.IsTrue( x.GetType().Equals( y.GetType() ), "Different object {0}:{1}", x.GetType(), y.GetType() );
            if (x.IsBit) {
                if (x.Address != y.Address) {
                    return x.Address.CompareTo( y.Address );
                }
                else {
                    return x.BitIndex.CompareTo( y.BitIndex );
                }
            }
            else {
                // The start address is not compared: Address 100 with Point 4 (end 104) sorts
                // before Address 98 with Point 10 (end 108).
                int xEnd = x.Address + x.Point;
                int yEnd = y.Address + y.Point;
                return xEnd.CompareTo( yEnd );
            }
        }
    }
}
