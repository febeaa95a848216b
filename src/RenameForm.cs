using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Core.Monads;
using SqlConformance.Library.Names;
using static Core.Monads.MonadFunctions;

namespace TSqlCop.Ssms
{
    /// <summary>
    /// Asks for the new name of the object at the caret. OK renames only when the new name is a
    /// regular T-SQL identifier.
    /// </summary>
    public class RenameForm : Form
    {
        private static readonly Regex regularIdentifier = new Regex(@"^[\p{L}_@#][\p{L}\p{Nd}@$#_]{0,127}$");

        private ObjectName objectName;
        private readonly Label currentNameLabel;
        private readonly TextBox newNameTextBox;
        private readonly Label statusLabel;
        private readonly Button okButton;
        private readonly Button cancelButton;

        public RenameForm()
        {
            Text = "Rename";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 120);

            currentNameLabel = new Label { Location = new Point(10, 10), Size = new Size(300, 20) };
            newNameTextBox = new TextBox { Name = "newNameTextBox", Location = new Point(10, 35), Size = new Size(300, 20) };
            statusLabel = new Label { Location = new Point(10, 60), Size = new Size(300, 20) };
            okButton = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(150, 85) };
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(235, 85) };

            newNameTextBox.TextChanged += (sender, args) => showStatus();
            Controls.AddRange(new Control[] { currentNameLabel, newNameTextBox, statusLabel, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// NoData for an empty name, Invalid for a name that is not a regular identifier, Valid
        /// otherwise.
        /// </summary>
        public static RenameStatus Status(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return RenameStatus.NoData;
            return regularIdentifier.IsMatch(name) ? RenameStatus.Valid : RenameStatus.Invalid;
        }

        public void SetObjectName(ObjectName objectName)
        {
            this.objectName = objectName;
            currentNameLabel.Text = $"Rename '{objectName.Name}' to:";
            newNameTextBox.Text = objectName.Name;
        }

        /// <summary>
        /// Shows the dialog. Matched with the renamed object when OK is chosen with a valid name;
        /// not matched on Cancel.
        /// </summary>
        public IMatched<RenamedObjectName> Rename()
        {
            if (ShowDialog() != DialogResult.OK || Status(newNameTextBox.Text) != RenameStatus.Valid)
                return notMatched<RenamedObjectName>();

            return new RenamedObjectName(objectName, newNameTextBox.Text).Matched();
        }

        private void showStatus()
        {
            var status = Status(newNameTextBox.Text);
            okButton.Enabled = status == RenameStatus.Valid;
            statusLabel.Text = status == RenameStatus.Valid ? "" : status == RenameStatus.NoData ? "Enter a new name" : "Not a valid name";
        }
    }
}
