/*
 * Group of PLC points on a Mitsubishi device, either bit or word, whose limits and address parsing
 * depend on the device it is given. Setting Device or calling ReadDefinedMessages copies the
 * device's IsBit flag, which then picks the split gap, the maximum point size and whether the bit
 * map is read. Bit entries come from section "B" of an ini map, one MizBitBlock per key, each
 * added to both BlockList and CallbackOrderList. Addresses are parsed as hex or decimal according
 * to the device's HexAddrType, so Device must be a MizDevice before any address is read.
 */
namespace Zaldalor.PLC.Mitsubishi.Model
{
    using System;
    using Zaldalor.PLC.Mitsubishi.Enums;
    using ModelDevice = Zaldalor.PLC.Model.Device;
    using ModelBitBlock = Zaldalor.PLC.Model.BitBlock;
    using ModelWordBlock = Zaldalor.PLC.Model.WordBlock;
    using ModelGroup = Zaldalor.PLC.Model.Group;
    using Zaldalor.Utils;
    using Zaldalor.Utils.Win32;
    using Zaldalor.PLC.Model;

    [Serializable]
    public class MizGroup : ModelGroup
    {
        /// <summary>
        /// Bit limit; MaxPointSize halves it for QnA, giving 3584.
        /// </summary>
        const int MAX_BIT_POINT = 7168;
        /// <summary>
        /// Word limit; MaxPointSize halves it for QnA, giving 480.
        /// </summary>
        internal const int MAX_WORD_POINT = 960;

        public MizGroup()
            :
            base()
        {
            this.NetNo = 0;
            // NetNo starts at 0 and StNo at 0xFF until set otherwise.
            this.StNo = 0xFF;
        }

        public int? ChNo
        {
            get;
            set;
        }

        public int NetNo
        {
            get;
            set;
        }

        public int StNo
        {
            get;
            set;
        }

        public bool IsQnA
        {
            get;
            set;
        }

        /// <summary>
        /// Only the setter is overridden; IsBit is copied from the device before the base stores
        /// it, so a non-MizDevice fails the assert and is never stored.
        /// </summary>
        public override ModelDevice Device
        {
            set
            {
                MizDevice mz = value as MizDevice;
                Assert.NotNull(mz, "Use MizDevice");
                IsBit = mz.IsBit;
                base.Device = value;
            }
        }

        /// <summary>
        /// Bit groups use a fixed gap of 2048 points; word groups keep the base value.
        /// </summary>
        public override int SplitGapPointSize
        {
            get
            {
                if (IsBit)
                {
                    return 2048;
                }
                else
                {
                    return base.SplitGapPointSize;
                }
            }
        }

        /// <summary>
        /// Worked values: bit 7168, bit QnA 3584, word 960, word QnA 480.
        /// </summary>
        internal override int MaxPointSize
        {
            get
            {
                int max = 0;
                if (IsBit)
                {
                    max = MAX_BIT_POINT;
                    if (IsQnA) { max = max / 2; }
                }
                else
                {
                    max = MAX_WORD_POINT;
                    if (IsQnA) { max = max / 2; }
                }
                Assert.IsTrue(max > 0, "MaxPointSize is 0");
                return max;
            }
        }

        protected override ModelWordBlock NewWordInstance
        {
            get { return new MizWordBlock(); }
        }

        protected override ModelBitBlock NewBitInstance
        {
            get { return new MizBitBlock(); }
        }

        /// <summary>
        /// Sets IsAutoOff from the fifth comma-separated field, true only when it is exactly "R";
        /// fewer than five fields throws IndexOutOfRangeException. Always returns an empty string.
        /// </summary>
        protected override string ReadAutoOffOption(ModelBitBlock bit, string value)
        {
            string[] options = value.Split(',');
            /// Auto Off=R, W
            bit.IsAutoOff = options[4].Equals("R");
            return string.Empty;
        }

        protected override void ReadBitIniMapFile(Win32IniUtils iniUtils)
        {
            // Word groups have no bit map, so nothing is read.
            if (IsWord)
            {
                return;
            }
            string[] keys = iniUtils.GetKeyNames("B");
            Assert.IsTrue(keys.Length > 0, "{0} Map Size 0", this);

            foreach (string key in keys)
            {
                if (key.Length < 1) { continue; }
                // Each read of NewBitInstance builds a new MizBitBlock, so every key gets its own
                // block.
                MizBitBlock item = NewBitInstance as MizBitBlock;
                string value = iniUtils.GetString("B", key, string.Empty).Trim();
                // Calls ModelGroup's version directly rather than the override in this class, and
                // keeps the text it returns.
                value = base.ReadAutoOffOption(item, value);
                // Only the part before the first '.' is kept as the address, so "12.0" becomes
                // "12".
                string address = value.Split('.')[0];
                item.Address = ReadAddress(address);
                item.Name = key;
                item.Device = this.Device;
                // Each map entry is a single point starting at bit 0.
                item.Point = 1;
                item.BitIndex = 0;
                this.BlockList.Add(item);
                CallbackOrderList.Add(item);
            }
        }

        /// <summary>
        /// With HexAddrType, "1F" parses to 31; otherwise the text goes to NumUtils.IntV.
        /// </summary>
        protected override int ReadAddress(string address)
        {
            MizDevice dev = this.Device as MizDevice;
            Assert.NotNull(dev, "Invalid Device Type, Use MizDevice");

            if (dev.HexAddrType)
            {
                return int.Parse(address, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                return NumUtils.IntV(address);
            }
        }

        /// <summary>
        /// Sets Name, Device, Path and IsBit in one call and returns this group, so a caller can
        /// build and load it in one expression.
        /// </summary>
        public ModelGroup ReadDefinedMessages(string name, ModelDevice device, string path)
        {
            MizDevice dev = device as MizDevice;
            Assert.NotNull(dev, "Invalid Device Type, Use MizDevice");

            this.Name = name;
            // base.Device skips the override above, which is why IsBit is set explicitly on the
            // next line.
            base.Device = device;
            this.Path = path;
            this.IsBit = dev.IsBit;

            // Calls the base loader directly, since the device checks of the override below are
            // already done here.
            base.ReadDefinedMessages();

            return this;
        }

        public override void ReadDefinedMessages()
        {
            Assert.NotNull(this.Device, "{0} Device Not Set", this);

            MizDevice dev = this.Device as MizDevice;
            Assert.NotNull(dev, "Invalid Device Type, Use MizDevice");

            this.IsBit = dev.IsBit;

            base.ReadDefinedMessages();
        }

        /// <summary>
        /// Requires Device to be a MizDevice, since md is used without a check. FromAddress 255
        /// prints as "00FF" with hex addressing and "0255" without.
        /// </summary>
        public override string ToString()
        {
            MizDevice md = this.Device as MizDevice;
            return string.Format("[{0}] [{1}][{2}:{3}] {4}", this.Name.PadRight(8),
                this.IsBit ? "B" : "W",
                this.Device,
                md.HexAddrType ? this.FromAddress.ToString("X4") : this.FromAddress.ToString("D4"),
                this.IsQnA ? "QnA" : "Q"
                );
        }
    }
}
