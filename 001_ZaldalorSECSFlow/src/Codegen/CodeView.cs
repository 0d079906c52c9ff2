/*
 * Dialog that shows generated accessor text for a message: on load it clones Msg, turns the clone
 * into XML, rebuilds that XML as a MessageCode tree and fills the text box from it.
 */
using System;
using System.Windows.Forms;

namespace Zaldalor.SECSFlow.Codegen
{
    public partial class CodeView : Form
    {
        /// <summary>
        /// Must be set before the form is shown, because OnLoad uses it without a null check.
        /// </summary>
        public Zaldalor.SECSFlow.Core.Object.SFMessage Msg { get; set; }

        public CodeView()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            MessageCode code = new MessageCode();

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            Zaldalor.SECSFlow.Core.Object.SFMessage clone = Msg.Clone() as Zaldalor.SECSFlow.Core.Object.SFMessage;

            Console.WriteLine(Zaldalor.Utils.XmlUtils.ToIndentedString(xmlDoc));
            
            code.ReadNode(clone.MakeXml(xmlDoc));

            // The tree listing, framed by dashed rules, comes first and the log accessor lines
            // follow it.
            txtCode.Text = code.ToString() + code.LogFormat();
        }

        /// <summary>
        /// This button is also the form's accept and cancel button, so Enter and Escape close the
        /// dialog too.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void CodeView_Load(object sender, EventArgs e)
        {

        }

    }
}
