using System.Drawing;
using System.Windows.Forms;

namespace BrariVia
{
    /// <summary>Layout helpers shared by the forms' InitializeComponent methods.</summary>
    internal static class Ui
    {
        /// <summary>Places a control on its parent at the given bounds (with a text, if given) and returns it.</summary>
        internal static T Put<T>(this Control parent, T control, int x, int y, int width, int height, string text = null) where T : Control
        {
            control.SetBounds(x, y, width, height);
            if (text != null)
            {
                control.Text = text;
            }
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>Makes the form a fixed-size dialog with the given client size and title, centred on the screen.</summary>
        internal static void MakeDialog(this Form form, string title, int width, int height)
        {
            form.ClientSize = new Size(width, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Text = title;
        }
    }
}
