using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Zaldalor.PLC.Model;

namespace Zaldalor.OmronTester
{
    /// <summary>
    /// The window of the simulated Omron PLC: the map's blocks with their values from MapUtils,
    /// a box to set the selected word (or toggle the selected bit), and the FINS/TCP server.
    /// </summary>
    public class MainForm : Form
    {
        public string map;

        /// <summary>The FINS/TCP port the server listens on.</summary>
        public int Port = 9600;

        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        private readonly TextBox valueBox = new TextBox { Dock = DockStyle.Fill };
        private readonly Button setButton = new Button { Text = "Set / Toggle", Dock = DockStyle.Right, Width = 110 };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 20 };
        private readonly Timer timer = new Timer { Interval = 500 };
        private FinsServer server;

        public MainForm()
        {
            Text = "Zaldalor Omron Tester";
            Size = new Size(720, 480);
            foreach (var c in new[] { "Group", "Name", "Device", "Address", "Value" }) list.Columns.Add(c, c == "Name" ? 180 : 100);
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            bar.Controls.Add(valueBox);
            bar.Controls.Add(setButton);
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(status);
            setButton.Click += (s, e) => SetSelected();
            list.DoubleClick += (s, e) => SetSelected();
            timer.Tick += (s, e) => RefreshValues();
        }

        /// <summary>The blocks listed, one row each.</summary>
        public List<Block> Blocks { get; private set; } = new List<Block>();

        public ListView List { get { return list; } }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            server = new FinsServer(Port);
            server.Start();
            if (!string.IsNullOrEmpty(map))
            {
                try
                {
                    foreach (var g in new FinsLoader().ReadFile(map))
                    {
                        foreach (var b in g.BlockList)
                        {
                            Blocks.Add(b);
                            var addr = b.IsBit ? string.Format("{0}.{1:X}", b.Address, b.BitIndex) : string.Format("{0}/{1}/{2}", b.Address, b.Point, b.Format);
                            list.Items.Add(new ListViewItem(new[] { g.Name, b.Name, b.Device.ToString(), addr, string.Empty }) { Tag = b });
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, map);
                }
            }
            RefreshValues();
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            server.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>Reads each listed block's value from MapUtils.</summary>
        public void RefreshValues()
        {
            foreach (ListViewItem item in list.Items)
            {
                var v = ValueOf((Block)item.Tag);
                if (item.SubItems[4].Text != v) item.SubItems[4].Text = v;
            }
            status.Text = string.Format("FINS/TCP port {0}, clients {1}", server.Port, server.ClientCount);
        }

        /// <summary>
        /// A bit is ON or OFF from its word (bits 0-7 in the second byte); a word is decoded by
        /// its block.
        /// </summary>
        public static string ValueOf(Block b)
        {
            var bs = MapUtils.ReadMemory(b.Device.Code, b.Address, b.IsBit ? 1 : b.Point);
            if (b.IsBit) return ((bs[0] << 8 | bs[1]) >> b.BitIndex & 1) == 1 ? "ON" : "OFF";
            b.Decode(bs);
            return b.Value;
        }

        /// <summary>
        /// A bit is toggled; a word takes the value box's text, encoded by its block.
        /// </summary>
        public static void SetValue(Block b, string text)
        {
            if (b.IsBit)
            {
                MapUtils.WriteBitMemory(b.Device.Code, b.Address, b.BitIndex, ValueOf(b) == "OFF");
                return;
            }
            b.Value = text;
            MapUtils.WriteWordMemory(b.Device.Code, b.Address, b.Encode);
        }

        private void SetSelected()
        {
            if (list.SelectedItems.Count == 0) return;
            try
            {
                SetValue((Block)list.SelectedItems[0].Tag, valueBox.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
            RefreshValues();
        }
    }
}
