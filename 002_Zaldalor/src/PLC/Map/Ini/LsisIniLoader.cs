/*
 * Reuses OmronIniLoader's file parsing for LSIS maps, swapping in LsGroup, LsBitBlock and
 * LsWordBlock through the factory overrides and its own device table.
 */
using Zaldalor.PLC.LSIS.Enums;
using Zaldalor.PLC.LSIS.Model;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Map.Ini
{
    public class LsisIniLoader : OmronIniLoader
    {
        public override Device WhatDevice( string deviceName )
        {
            // The name is only trimmed, not upper-cased as in the base class, so lower-case names
            // such as "d" fall to Assert.Fail. Only single letters match, so names like "CIO" are
            // rejected too.
            switch (deviceName.Trim ()) {
                case "C": return LsDevice.C; //카운트
                case "D": return LsDevice.D; //DM
                case "F": return LsDevice.F; //플래그
                case "K": return LsDevice.K;
                case "L": return LsDevice.L;
                case "M": return LsDevice.M; //Kep계측기에서 사용한다.
                case "N": return LsDevice.N;
                case "P": return LsDevice.P; //PC LINK
                case "R": return LsDevice.R;
                case "T": return LsDevice.T; //타이머
                case "Z": return LsDevice.Z; //인덱스
                default: Assert.Fail( "Unknown Device {0}", deviceName ); return null;
            }
        }

        protected override BitBlock NewBitBlock()
        {
            return new LsBitBlock ();
        }

        protected override WordBlock NewWordBlock()
        {
            return new LsWordBlock ();
        }

        internal override Group NewGroup()
        {
            return new LsGroup ();
        }
    }
}
