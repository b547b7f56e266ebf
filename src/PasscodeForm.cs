/*
 * Builds a fixed-size modal dialog with a prompt, a text box, and Link and Cancel buttons whose
 * DialogResult closes it; LinkBike reads Passcode after the dialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelteRa
{
    /// <summary>
    /// Asks for the one-time passcode that links the part to a bike.
    /// </summary>
    sealed class PasscodeForm : Form
    {
        readonly TextBox codeBox;

        public PasscodeForm()
        {
            // Holds back layout while the controls are built. It is resumed once at the end of the
            // constructor.
            SuspendLayout();

            Text = "Link Bike";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            // Sizes are given for 96 DPI and scaled to the screen's DPI, so the 280-pixel box and
            // 12-pixel padding grow on high-DPI displays.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            // A single column stacks the controls in the order they are added: prompt, box, then
            // buttons.
            TableLayoutPanel content = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(12, 12)
            };

            Label prompt = new Label
            {
                Text = "Enter the bike's one-time passcode.",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            codeBox = new TextBox { Width = 280, Margin = new Padding(0, 0, 0, 10) };

            // Setting DialogResult on each button is what closes the modal form with that result,
            // without any click handler.
            Button linkButton = new Button { Text = "Link", DialogResult = DialogResult.OK, AutoSize = true };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

            // Right-to-left flow puts Link at the far right.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0),
                WrapContents = false
            };
            buttons.Controls.Add(linkButton);
            buttons.Controls.Add(cancelButton);

            content.Controls.Add(prompt);
            content.Controls.Add(codeBox);
            content.Controls.Add(buttons);
            Controls.Add(content);

            // Enter acts as Link and Esc acts as Cancel.
            AcceptButton = linkButton;
            CancelButton = cancelButton;

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>The code as typed.</summary>
        public string Passcode => codeBox.Text;
    }
}
