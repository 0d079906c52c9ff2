/*
 * Holds one integer operating mode value and nothing else.
 */
using Zaldalor.PLC.Omron.Model;
using Zaldalor.Utils;
using Zaldalor.Concurrent;
using log4net.Appender;
using Zaldalor.PLC.Support;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Omron.Model
{
    class OpModeChg
    {
        public int Mode { get; set; }
    }
}
