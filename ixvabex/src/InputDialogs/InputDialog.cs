/*
 * Shows a modal text prompt, themed before display, whose OK button is enabled only while the box
 * holds text. ShowInputDialog creates, shows, reads and disposes one dialog per call.
 */
using System.Drawing;
using System.Windows.Forms;
using ixvabex.Common;
namespace InputDialogs
{
    /// <summary>
    /// Modal prompt for one text value. The value can be masked as a password.
    /// </summary>
    internal class InputDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private TextBox valueTextBox;
        private Label textLabel;
        private Button okButton;
        private Button cancelButton;
        private InputDialog()
        {
            InitializeComponent();
            Icon = Icon.ExtractAssociatedIcon(typeof(ProgramHost).Assembly.Location);
            // Subscribed after InitializeComponent, because the text box exists only from then on.
            valueTextBox.TextChanged += OnTextChanged;
        }

        /// <summary>
        /// value is filled even on Cancel, so callers must check the result. The theme is applied
        /// before the dialog is shown.
        /// </summary>
        internal static DialogResult ShowInputDialog(string title, string text, out string value, bool password = false)
        {
            var dlg = new InputDialog();
            dlg.textLabel.Text = text;
            dlg.valueTextBox.UseSystemPasswordChar = password;
            dlg.Text = title;
            Theme.Current.Apply(dlg);
            // Blocks until the dialog closes. Enter and Escape act as OK and Cancel through
            // AcceptButton and CancelButton.
            var result = dlg.ShowDialog();
            // The text is read before Dispose releases the form and its controls.
            value = dlg.valueTextBox.Text;
            dlg.Dispose();
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so the null check covers the usual
            // designer disposal.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            valueTextBox = new TextBox();
            textLabel = new Label();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            valueTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            valueTextBox.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point, 204);
            valueTextBox.Location = new Point(18, 63);
            valueTextBox.Margin = new Padding(3, 4, 3, 4);
            valueTextBox.Name = "valueTextBox";
            valueTextBox.Size = new Size(393, 37);
            valueTextBox.TabIndex = 1;
            textLabel.AutoSize = true;
            textLabel.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, 204);
            textLabel.Location = new Point(13, 22);
            textLabel.Name = "textLabel";
            textLabel.Size = new Size(112, 28);
            textLabel.TabIndex = 0;
            textLabel.Text = "ServerName";
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            okButton.Enabled = false;
            okButton.Location = new Point(138, 124);
            okButton.Margin = new Padding(3, 4, 3, 4);
            okButton.Name = "okButton";
            okButton.Size = new Size(129, 43);
            okButton.TabIndex = 2;
            okButton.Text = "&OK";
            okButton.UseVisualStyleBackColor = true;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(296, 124);
            cancelButton.Margin = new Padding(3, 4, 3, 4);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(110, 43);
            cancelButton.TabIndex = 3;
            cancelButton.Text = "&Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(10F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(420, 180);
            Controls.Add(cancelButton);
            Controls.Add(okButton);
            Controls.Add(textLabel);
            Controls.Add(valueTextBox);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            Margin = new Padding(3, 4, 3, 4);
            MaximizeBox = false;
            MaximumSize = new Size(1109, 236);
            MinimizeBox = false;
            MinimumSize = new Size(442, 236);
            Name = "TextInputDialog";
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        private void OnTextChanged(object sender, System.EventArgs e)
        {
            // OK stays disabled while the box is empty, so neither the button nor Enter can accept
            // an empty value.
            okButton.Enabled = !valueTextBox.Text.IsNullOrEmpty();
        }
    }
}
