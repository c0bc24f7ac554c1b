// Replaces the kp.Toaster library (Toast, ToastType, ToastDuration, ToastTheme), which NuGet
// does not serve here. A small stand-in written from this program's one caller
// (frmMain.chkAutoSync_CheckedChanged): a borderless top-most note near the owner's
// bottom-right corner that closes itself after the duration.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace kp.Toaster
{
    public enum ToastType
    {
        Default
    }

    public enum ToastDuration
    {
        Normal
    }

    public enum ToastTheme
    {
        Black_and_White
    }

    public static class Toast
    {
        private const int Margin = 12;

        public static void show(Form owner, string title, string text, ToastType type, ToastDuration duration, ToastTheme theme, bool closeOnClick)
        {
            var form = new ToastForm(title, text, theme, DurationMs(duration), closeOnClick);
            form.Location = PlaceNear(owner, form.Size);
            form.Show();
        }

        private static int DurationMs(ToastDuration duration)
        {
            switch (duration)
            {
                case ToastDuration.Normal:
                default:
                    return 4000;
            }
        }

        // Bottom-right of the owner when it is on screen, else of the working area.
        private static Point PlaceNear(Form owner, Size size)
        {
            Rectangle area;
            if (owner != null && owner.Visible && owner.WindowState != FormWindowState.Minimized)
                area = owner.Bounds;
            else
                area = Screen.PrimaryScreen.WorkingArea;
            return new Point(area.Right - size.Width - Margin, area.Bottom - size.Height - Margin);
        }

        private class ToastForm : Form
        {
            private readonly Timer closeTimer;

            public ToastForm(string title, string text, ToastTheme theme, int durationMs, bool closeOnClick)
            {
                Color back, fore;
                switch (theme)
                {
                    case ToastTheme.Black_and_White:
                    default:
                        back = Color.Black;
                        fore = Color.White;
                        break;
                }

                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                BackColor = back;
                ForeColor = fore;
                Size = new Size(300, 80);
                Padding = new Padding(10);

                var lblText = new Label
                {
                    Text = text ?? "",
                    Dock = DockStyle.Fill,
                    ForeColor = fore,
                    BackColor = back,
                    Font = new Font("Microsoft Sans Serif", 9F)
                };
                var lblTitle = new Label
                {
                    Text = title ?? "",
                    Dock = DockStyle.Top,
                    Height = 22,
                    ForeColor = fore,
                    BackColor = back,
                    Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold)
                };
                Controls.Add(lblText);
                Controls.Add(lblTitle);

                if (closeOnClick)
                {
                    Click += (s, e) => Close();
                    lblTitle.Click += (s, e) => Close();
                    lblText.Click += (s, e) => Close();
                }

                closeTimer = new Timer { Interval = durationMs };
                closeTimer.Tick += (s, e) =>
                {
                    closeTimer.Stop();
                    Close();
                };
                Shown += (s, e) => closeTimer.Start();
            }

            // The note should not take the focus from the window the user is typing in.
            protected override bool ShowWithoutActivation => true;

            protected override void Dispose(bool disposing)
            {
                if (disposing) closeTimer.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
