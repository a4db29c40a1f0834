/*
 * Edits a hash rule in a dialog: assigning Rule fills the controls from a Model.HashRule or clears
 * them, the Loaded event fills the level list, browsing picks a file and builds its description
 * and size, and OK writes the values back into the rule. The chosen path is held in _newFileName
 * until OK, and CalcHashes runs only when a file was picked in this session. Rule has to be set
 * before browsing or pressing OK, because both read it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Restrictor
{
    /// <summary>
    /// Dialog für die Eigenschaften einer Hash-Regel
    /// </summary>
    public partial class HashRuleDialog : RuleDialog
    {
        /// <summary>
        /// Null until a file is picked; it is also reset in the Rule setter.
        /// </summary>
        private String _newFileName;    // Es wurde eine neue Datei ausgewählt und diese ist der neue Dateiname
        /// <summary>
        /// Starts as the rule's stored size and is replaced by the picked file's length.
        /// </summary>
        private UInt64 _itemSize;       // Größe der Datei als uint64

        //--- Konstruktor ---------------------------------------------------------------------------------------

        public HashRuleDialog()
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
                var rule = value as Model.HashRule;
                if (rule != null)
                {
                    edtName.Text = rule.FriendlyName;
                    cmbLevel.SelectedItem = rule.Level;
                    edtDescription.Text = rule.Description;
                    lblLastModified.Text = rule.LastModified.ToString("F");
                    // A default DateTime means the rule has never been saved, so it is treated as
                    // new and no modification time is shown.
                    if (rule.LastModified == new DateTime())
                    {
                        pnlLastModified.Visibility = Visibility.Collapsed;
                        this.Title = "Neue Hash-Regel";
                    }
                    else
                    {
                        pnlLastModified.Visibility = Visibility.Visible;
                        this.Title = String.Format("Eigenschaften von {0}", rule.Name);
                    }
                    _itemSize = rule.ItemSize;
                    // An existing rule with a non-empty FriendlyName can be confirmed as is; a new
                    // one stays disabled until a file is picked.
                    btnOK.IsEnabled = !String.IsNullOrEmpty(rule.FriendlyName);
                }
                else
                {
                    edtName.Text = "";
                    cmbLevel.SelectedItem = null;
                    edtDescription.Text = "";
                    lblLastModified.Text = "";
                    pnlLastModified.Visibility = Visibility.Collapsed;
                    _itemSize = 0;
                    btnOK.IsEnabled = false;
                }
                // Cleared so that a file picked while editing an earlier rule is not hashed into
                // this one on OK.
                _newFileName = null;
            }
        }

        //--- Events --------------------------------------------------------------------------------------------

        // Event: Das Dialog-Fenster wird geöffnet
        private void RuleDialog_Loaded(object sender, RoutedEventArgs e)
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
            // Clear drops any selection made in the Rule setter, so the rule's level is applied
            // again once the items exist; with no rule nothing is selected.
            cmbLevel.SelectedItem = Rule?.Level;
        }

        // Event: Datei für die Hash-Regel wählen
        private void btnBrowseFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Programme|*.exe;*.pif;*.com;*.bat;*.cmd|Alle Dateien|*.*";
            dlg.AddExtension = false;
            if (!String.IsNullOrEmpty(Rule.Name))
            {
                // The first non-empty line of the name preselects the file in the dialog.
                var lines = Rule.Name.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    dlg.FileName = lines[0];
                }
            }
            if (dlg.ShowDialog(this) == true)
            {
                _newFileName = dlg.FileName;
                System.IO.FileInfo info = new System.IO.FileInfo(_newFileName);
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(_newFileName);
                String name, size;
                name = info.Name;
                // Only a non-blank FileVersion adds a version line, so the text has three or four
                // lines.
                if (versionInfo != null && !String.IsNullOrWhiteSpace(versionInfo.FileVersion))
                {
                    name += String.Format("\r\nVersion {0}", versionInfo.FileVersion);
                }
                if (info.Length < 1024)
                {
                    size = String.Format("{0} Bytes", info.Length);
                }
                else
                {
                    // Rounds up by adding one whole KB, so 1500 bytes gives 2 KB and exactly 2048
                    // bytes gives 3 KB.
                    size = String.Format("{0} KB", info.Length / 1024 + 1);
                }
                // The result reads, for example, the file name, an optional version line, "2 KB"
                // and the last write time such as "05.03.2021  14:07:09", joined by CRLF.
                edtName.Text = String.Format("{0}\r\n{1}\r\n{2:dd.MM.yyyy  HH:mm:ss}", name, size, info.LastWriteTime);
                _itemSize = (UInt64)info.Length;
                btnOK.IsEnabled = true;
            }
        }

        // Event: Auf OK klicken
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            var rule = this.Rule as Model.HashRule;
            // Setting the time also makes the Rule setter treat this rule as existing the next
            // time it is opened.
            rule.LastModified = DateTime.Now;
            rule.Description = edtDescription.Text;
            rule.Level = (Model.PolicyLevel)cmbLevel.SelectedItem;
            rule.FriendlyName = edtName.Text;
            if (!String.IsNullOrEmpty(_newFileName))
            {
                rule.CalcHashes(_newFileName);
            }
            // Written after hashing, so the size is either the picked file's length or the value
            // read from the rule.
            rule.ItemSize = _itemSize;
            DialogResult = true;
        }
    }
}
