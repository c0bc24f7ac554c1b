/*
 * This confirm dialog's Retry button sets resp to "RETRY" and closes with OK. Cancel leaves resp
 * as "".
 */
namespace BrariVia
{
    public class frmUploadRetryDialog : frmConfirm
    {
        public frmUploadRetryDialog() : base("Upload failed",
            "The Tally data could not be uploaded to the cloud.\n\nPlease check that the internet is connected, then retry.",
            "Retry", "RETRY")
        {
        }
    }
}
