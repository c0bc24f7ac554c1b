/*
 * Shows five subscription facts from Globals in a two-column table of bold names and values. The
 * values are read once, in the constructor, so later changes to Globals do not reach a dialog that
 * is already open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BrariVia
{
    /// <summary>What desktop/check-internet-conn last answered about the subscription.</summary>
    public partial class frmFeatures : Form
    {
        private TableLayoutPanel tblFeatures;

        public frmFeatures()
        {
            InitializeComponent();
            AddRow("Subscription", Globals.subscription);
            AddRow("Subscription ends", Globals.subEndDate);
            AddRow("Trial ends", Globals.trialEndDate);
            AddRow("Message", Globals.tdresp);
            AddRow("Help", Globals.showHelpText);
        }

        private void InitializeComponent()
        {
            this.tblFeatures = this.Put(new TableLayoutPanel { ColumnCount = 2, AutoScroll = true }, 12, 12, 456, 220);
            this.tblFeatures.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            this.tblFeatures.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            this.CancelButton = this.Put(new Button { DialogResult = DialogResult.Cancel }, 368, 242, 100, 30, "Close");
            this.MakeDialog("Subscription and features", 480, 284);
        }

        private void AddRow(string name, string value)
        {
            tblFeatures.Controls.Add(new Label { Text = name, Font = new Font(this.Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(3, 6, 3, 6) });
            // A null or empty value shows as "Not known yet". With UseMnemonic off, an & in the
            // text shows as itself. MaximumSize of 300 wide and 0 high makes long text wrap to
            // that width and grow downward.
            tblFeatures.Controls.Add(new Label { Text = string.IsNullOrEmpty(value) ? "Not known yet" : value, UseMnemonic = false, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(3, 6, 3, 6) });
        }
    }
}
