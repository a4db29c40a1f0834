/*
 * Edits a path rule in a dialog: assigning Rule copies a Model.PathRule into the controls or
 * clears them, the Loaded event fills the level list and focuses the path box, and OK writes path,
 * level and description back. A folder can be picked through a Windows Forms folder browser owned
 * by this WPF window. OK stays enabled only while the path box holds non-whitespace text, kept
 * current by the TextChanged handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Interop;

namespace Restrictor
{
    /// <summary>
    /// Dialog für die Eigenschaften einer Pfad-Regel
    /// </summary>
    public partial class PathRuleDialog : RuleDialog
    {

        //--- Konstruktor ---------------------------------------------------------------------------------------

        public PathRuleDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Liefert oder setzt die Regel dieses Dialogs
        /// </summary>
        public override Model.Rule Rule
        {
            get
            {
                return base.Rule;
            }
            set
            {
                base.Rule = value;
                var rule = value as Model.PathRule;
                if (rule != null)
                {
                    edtPath.Text = rule.Path;
                    cmbLevel.SelectedItem = rule.Level;
                    edtDescription.Text = rule.Description;
                    lblLastModified.Text = rule.LastModified.ToString("F");
                    // A default DateTime marks a rule that was never saved, so it gets the
                    // new-rule title and no modification time.
                    if (rule.LastModified == new DateTime())
                    {
                        pnlLastModified.Visibility = Visibility.Collapsed;
                        this.Title = "Neue Pfad-Regel";
                    }
                    else
                    {
                        pnlLastModified.Visibility = Visibility.Visible;
                        this.Title = String.Format("Eigenschaften von {0}", rule.Name);
                    }
                    // Matches the rule applied on every edit of the path box, so the button state
                    // is right before any typing.
                    btnOK.IsEnabled = !String.IsNullOrWhiteSpace(rule.Path);
                }
                else
                {
                    edtPath.Text = "";
                    cmbLevel.SelectedItem = null;
                    edtDescription.Text = "";
                    lblLastModified.Text = "";
                    pnlLastModified.Visibility = Visibility.Collapsed;
                    btnOK.IsEnabled = false;
                }
            }
        }

        //--- Events --------------------------------------------------------------------------------------------

        // Event: Das Dialog-Fenster wird geöffnet
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cmbLevel.Items.Clear();
            foreach (var value in Enum.GetValues(typeof(Model.PolicyLevel)))
            {
                // Der Wert "Unknown" wird hier nicht angezeigt
                if ((Model.PolicyLevel)value != Model.PolicyLevel.Unknown)
                {
                    cmbLevel.Items.Add(value);
                }
            }
            // Clearing the list drops a selection made earlier in the Rule setter, so the rule's
            // level is selected again here.
            cmbLevel.SelectedItem = Rule?.Level;
            edtPath.Focus();
            // Selecting the whole path lets the user type over it at once.
            edtPath.SelectAll();
        }
        
        // Event: Ordner für die Pfad-Regel wählen
        private void btnBrowseOwnPath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = "Bitte wählen Sie den Ordner für die Pfad-Regel aus:";
            dlg.ShowNewFolderButton = false;
            // The rule's Name is used as the folder shown first in the browser.
            dlg.SelectedPath = Rule.Name;
            var owner = new System.Windows.Forms.NativeWindow();
            // Wrapping this window's handle makes the WPF window the owner of the Windows Forms
            // dialog, so the dialog stays in front of it.
            owner.AssignHandle((new WindowInteropHelper(this)).Handle);
            if (dlg.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
            {
                edtPath.Text = dlg.SelectedPath;
            }
            // Detaches the wrapper from the handle without destroying the WPF window.
            owner.ReleaseHandle();
            dlg.Dispose();
        }

        // Event: Auf OK klicken
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            var rule = this.Rule as Model.PathRule;
            rule.LastModified = DateTime.Now;
            rule.Description = edtDescription.Text;
            rule.Level = (Model.PolicyLevel)cmbLevel.SelectedItem;
            // The path is stored exactly as typed; the browser only fills the text box.
            rule.Path = edtPath.Text;
            DialogResult = true;
        }

        // Event: Pfad geändert
        private void edtPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any whitespace-only path disables OK, including an empty box.
            btnOK.IsEnabled = !String.IsNullOrWhiteSpace(edtPath.Text);
        }
    }
}
