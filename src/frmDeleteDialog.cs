using System.Windows.Forms;

namespace BrariVia
{
    /// <summary>
    /// A message with a confirming and a cancelling button. resp holds the confirming button's
    /// answer once the user clicks it, and stays "" otherwise.
    /// </summary>
    public class frmConfirm : Form
    {
        public string resp = "";

        protected frmConfirm(string title, string message, string confirmText, string confirmResp)
        {
            this.Put(new Label(), 16, 16, 388, 84, message);
            Button btnConfirm = this.Put(new Button(), 198, 110, 100, 30, confirmText);
            btnConfirm.Click += (s, e) =>
            {
                resp = confirmResp;
                DialogResult = DialogResult.OK;
            };
            this.CancelButton = this.Put(new Button { DialogResult = DialogResult.Cancel }, 304, 110, 100, 30, "Cancel");
            this.MakeDialog(title, 420, 154);
            this.ShowInTaskbar = false;
        }
    }

    public class frmDeleteDialog : frmConfirm
    {
        public frmDeleteDialog() : base("Clear all data",
            "This deletes all data of this computer from the cloud and from this computer: the synced Tally data, "
            + "the companies, the users and their permissions. It cannot be undone.\n\nDo you want to delete everything?",
            "Delete all", "OK")
        {
        }
    }
}
