/*
 * Shows the pairing QR code large. It finds the PictureBox named picQrCode anywhere inside an open
 * frmMain and reuses that control's Image object. Whether an image was found decides which hint
 * text appears below it.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrariVia
{
    /// <summary>
    /// The pairing QR code at full size: the image frmMain.GenerateQrCode made from
    /// Globals.qrCodeStr for the main window.
    /// </summary>
    public partial class frmQRDialog : Form
    {
        private PictureBox picQrCode;
        private Label lblHint;

        public frmQRDialog()
        {
            InitializeComponent();
            // The search takes the first open frmMain that has such a control. The image is null
            // when no frmMain is open or when its code has not been drawn yet.
            picQrCode.Image = Application.OpenForms.OfType<frmMain>()
                .Select(f => f.Controls.Find("picQrCode", true).FirstOrDefault() as PictureBox)
                .FirstOrDefault(p => p != null)?.Image;
            lblHint.Text = picQrCode.Image == null
                ? "There is no QR code yet: this computer is not ready for pairing. Please check the internet connection."
                : "Scan this code with the BrariVia mobile app to pair the phone with this computer.";
        }

        private void InitializeComponent()
        {
            this.picQrCode = this.Put(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White }, 10, 10, 460, 460);
            this.lblHint = this.Put(new Label { TextAlign = ContentAlignment.MiddleCenter }, 10, 476, 460, 34);
            this.CancelButton = this.Put(new Button { DialogResult = DialogResult.Cancel }, 370, 516, 100, 30, "Close");
            this.MakeDialog("Pairing QR code", 480, 556);
            this.ShowInTaskbar = false;
        }
    }
}
