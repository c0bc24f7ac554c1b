/*
 * Lets the user pick a .db file and has Globals.db.ExportDatabase write the copy there. The save
 * dialog starts in the Documents folder with a name that carries the current local date in
 * yyyy-MM-dd form. The result then shows under the button, green on success and red on failure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrariVia
{
    /// <summary>Writes a copy of the local database to a file the user picks.</summary>
    public partial class frmBackup : Form
    {
        private Button btnBackup;
        private Label lblResult;

        public frmBackup()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Put(new Label(), 12, 12, 436, 48, "Save a copy of this computer's BrariVia data (companies, financial years, users and their permissions) to a file you choose.");
            this.btnBackup = this.Put(new Button(), 12, 66, 180, 30, "Choose file and back up...");
            this.btnBackup.Click += btnBackup_Click;
            this.lblResult = this.Put(new Label(), 12, 106, 436, 48);
            this.CancelButton = this.Put(new Button { DialogResult = DialogResult.Cancel }, 348, 160, 100, 30, "Close");
            this.MakeDialog("Back up data", 460, 202);
        }

        private void btnBackup_Click(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "Database file (*.db)|*.db", DefaultExt = "db", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), FileName = "BrariVia-backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".db", Title = "Back up the BrariVia data" })
            {
                // A cancelled save dialog returns here and leaves lblResult as it was, so an
                // earlier result stays on screen.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    Globals.db.ExportDatabase(dialog.FileName);
                    lblResult.ForeColor = Color.Green;
                    lblResult.Text = "Done: the backup was written to " + dialog.FileName;
                }
                catch (Exception ex)
                {
                    // The log gets the full exception with its stack trace, while the label shows
                    // only its Message.
                    Globals.writeLog("frmBackup", ex.ToString());
                    lblResult.ForeColor = Color.Red;
                    lblResult.Text = "The backup failed: " + ex.Message;
                }
            }
        }
    }
}
