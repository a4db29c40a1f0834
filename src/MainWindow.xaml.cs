/*
 * Hosts the editor for a software restriction policy. One SRPolicy is held in _policy and bound as
 * DataContext, and its Rules collection is shown in lstRules and sorted through the collection's
 * default view. Rules come from the registry or a JSON file and go back the same ways, and single
 * rules are created or edited through dialogs each rule supplies. Several actions set IsModified,
 * which Window_Closing checks to offer writing before the window closes. Whenever _policy is
 * replaced, DataContext must be set again and SortRules reapplied so the list follows the new
 * Rules collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Restrictor.Model;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.Serialization.Json;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Text;
using System.IO;
using System.Windows.Input;
using System.Security.Principal;

namespace Restrictor
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Draws a small triangle on a column header to show the current sort direction. Hit
		/// testing is off, so clicks still reach the header underneath.
		/// </summary>
		public class SortAdorner : Adorner
		{
			public ListSortDirection Direction { get; private set; }

			public SortAdorner(UIElement element, ListSortDirection dir)
				: base(element)
			{
				this.Direction = dir;
				IsHitTestVisible = false;
			}

			/// <summary>
			/// Both triangles fit in a 7x4 box: ascending points up, descending points down. They
			/// are static, so every adorner shares the parsed geometry.
			/// </summary>
			static Geometry ascGeometry = Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");
			static Geometry descGeometry = Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

			protected override void OnRender(DrawingContext drawingContext)
			{
				base.OnRender(drawingContext);

				// Headers narrower than 20 pixels get no arrow.
				if (AdornedElement.RenderSize.Width < 20)
					return;
				// Places the 7x4 triangle 13 pixels left of the header's right edge, centred
				// vertically. For a 100x25 header the offset is (87, 10).
				TranslateTransform transform = new TranslateTransform(
					AdornedElement.RenderSize.Width - 13,
					(AdornedElement.RenderSize.Height - 5) / 2);
				drawingContext.PushTransform(transform);

				drawingContext.DrawGeometry(Brushes.Black, null, Direction == ListSortDirection.Ascending ? ascGeometry : descGeometry);
				drawingContext.Pop();
			}
		}


		/// <summary>
		/// The header currently sorted on and its arrow. SortRules uses them to remove the old
		/// arrow and to tell whether a click repeats the same header, which reverses the direction.
		/// </summary>
		GridViewColumnHeader _lstRulesSortHeader = null;
		SortAdorner _lstRulesSortAdorner = null;

		SRPolicy _policy = new SRPolicy();

		public MainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Edits the selected rule in place through its own dialog. On OK the view is refreshed so
		/// changed values re-sort and redraw. Nothing happens when no Rule is selected.
		/// </summary>
		void EditSelectedRule()
		{
			Rule rule = this.lstRules.SelectedItem as Rule;
			if (rule != null)
			{
				RuleDialog dlg = rule.GetDialog();
				dlg.Owner = this;
				if (dlg.ShowDialog() == true)
				{
					CollectionViewSource.GetDefaultView(_policy.Rules).Refresh();
					this.lstRules.ScrollIntoView(rule);
				}
			}
		}

		void EditNewRule(Rule rule)
		{
			RuleDialog dlg = rule.GetDialog();
			dlg.Owner = this;
			if (dlg.ShowDialog() == true)
			{
				// Names compare case-insensitively, so a new rule whose name differs only by case
				// counts as a duplicate. In that case the existing rule is selected and the new
				// one is dropped.
				Rule existing = _policy.Rules.FirstOrDefault((r) => string.Compare(r.Name, rule.Name, true) == 0);
				if (existing != null)
				{
					MessageBox.Show(this, $"Es existiert bereits eine Regel für {rule.Name}.", App.AppName);
					lstRules.SelectedItem = existing;
				}
				else
				{
					_policy.Rules.Add(rule);
					lstRules.SelectedItem = rule;
					CollectionViewSource.GetDefaultView(_policy.Rules).Refresh();
				}
				this.lstRules.ScrollIntoView(lstRules.SelectedItem);
			}
		}

		/// <summary>
		/// Unlike EditNewRule, this shows no dialog and replaces a rule of the same name
		/// (case-insensitive) instead of keeping it. If the hash rule can't be built, a warning is
		/// shown and the policy is left unchanged.
		/// </summary>
		internal void CreateHashRule(string exeFile)
		{
			HashRule rule;
			try
			{
				rule = HashRule.ForExe(exeFile);
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Konnte keine Hash-Regel für {exeFile} anlegen: {ex.Message}", App.AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			Rule existing = _policy.Rules.FirstOrDefault((r) => string.Compare(r.Name, rule.Name, true) == 0);
			if (existing != null)
				_policy.Rules.Remove(existing);
			_policy.Rules.Add(rule);

			// Switches to the rules tab so the newly selected rule can be seen.
			tabRules.IsSelected = true;
			lstRules.SelectedItem = rule;
			CollectionViewSource.GetDefaultView(_policy.Rules).Refresh();
			this.lstRules.ScrollIntoView(lstRules.SelectedItem);
		}

		internal PolicyResult LoadPolicyFromRegistry()
		{
			PolicyResult rc = PolicyResult.RegistryError;

			try
			{
				rc = _policy.LoadFromRegistry();
				// Only Success or RegistryEmpty count as unchanged. Any other result, or an
				// exception, marks the policy modified, so closing prompts to save.
				_policy.IsModified = !((rc == PolicyResult.Success) || (rc == PolicyResult.RegistryEmpty));
			}
			catch (Exception ex)
			{
				_policy.IsModified = true;
				MessageBox.Show("Fehler beim Lesen der Registry:\r\n\r\n" + ex.Message, App.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			// DataContext and sorting are set even after a failure, so the window binds to the
			// current _policy in every case.
			this.DataContext = _policy;
			SortRules(hdrName, ListSortDirection.Ascending);

			return rc;
		}

		PolicyResult WritePolicyToRegistry()
		{
			// Stays RegistryError if WriteToRegistry throws, so IsModified ends up true and
			// callers see a failure.
			PolicyResult rc = PolicyResult.RegistryError;

			try
			{
				rc = _policy.WriteToRegistry();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Fehler beim Schreiben in die Registry:\r\n\r\n" + ex.Message, App.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			// On RulesConflict, the folders the policy reports in ConflictingFolders are listed
			// one per line in the error text.
			if (rc == PolicyResult.RulesConflict)
			{
				StringBuilder s = new StringBuilder("Die Konfiguration konnte nicht übernommen werden. In dem/den folgenden Ordner(n) muss die Code-Ausführung erlaubt sein, damit Windows funktioniert:\r\n\r\n");
				foreach (var folder in _policy.ConflictingFolders)
					s.AppendLine(folder);
				s.AppendLine("\r\nErstellen Sie eine Ausnahmeregel für diese(n) Ordner oder wählen Sie \"Nicht eingeschränkt\" als Standard-Sicherheitsstufe.\r\n");
				s.Append("Tipp: Der Menübefehl \"Datei/welnotro-Empfehlung laden\" erstellt einen gültigen und sicheren Regelsatz.");
				MessageBox.Show(s.ToString(), App.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
			}

			// Only a successful write clears IsModified.
			_policy.IsModified = !(rc == PolicyResult.Success);
			return rc;
		}

		internal bool ImportPolicy(string fileName)
		{
			SRPolicy policy;
			try
			{
				using (Stream s = File.OpenRead(fileName))
				{
					// The known types let the serializer read Rule entries as their HashRule or
					// PathRule subclasses. ExportPolicy passes the same list, so exported files
					// read back with the same types.
					DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SRPolicy), new Type[] { typeof(Rule), typeof(HashRule), typeof(PathRule) });
					policy = ser.ReadObject(s) as SRPolicy;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Fehler beim Importieren", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			// The current policy is replaced only after a read without exceptions. It is marked
			// modified because nothing from the file has been written to the registry yet.
			_policy = policy;
			this.DataContext = _policy;
			_policy.IsModified = true;
			SortRules(hdrName, ListSortDirection.Ascending);
			return true;
		}

		bool ExportPolicy(string fileName)
		{
			try
			{
				using (Stream s = File.Create(fileName))
				{
					DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SRPolicy), new Type[] { typeof(Rule), typeof(HashRule), typeof(PathRule) });
					ser.WriteObject(s, _policy);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Fehler beim Speichern", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			return true;
		}

		/// <summary>
		/// When a direction is given, sorting resets to that single key. On a header click (no
		/// direction), the same header toggles between ascending and descending, and a new header
		/// becomes the primary key with the previous primary kept as the secondary key. Trace:
		/// [Name asc] plus a click on Level gives [Level asc, Name asc]. A click on Path then gives
		/// [Path asc, Level asc]. Clicking Path again gives [Path desc, Level asc]. Each header's
		/// Tag holds the property name to sort by.
		/// </summary>
		void SortRules(GridViewColumnHeader column, ListSortDirection? direction = null)
		{
			string sortBy = column.Tag.ToString();
			var view = CollectionViewSource.GetDefaultView(_policy.Rules);

			// The previous arrow is taken off its header's layer before a new one is created.
			if (_lstRulesSortAdorner != null)
				AdornerLayer.GetAdornerLayer(_lstRulesSortHeader).Remove(_lstRulesSortAdorner);
			ListSortDirection sortDir = ListSortDirection.Ascending;
			if (direction != null)
			{
				sortDir = direction.Value;
				view.SortDescriptions.Clear();
			}
			else
			{
				if (_lstRulesSortHeader == column)
				{
					if (view.SortDescriptions.Count > 0)
						view.SortDescriptions.RemoveAt(0);
					if ((_lstRulesSortAdorner != null) && (_lstRulesSortAdorner.Direction == sortDir))
						sortDir = ListSortDirection.Descending;
				}
			}
			// Keeps at most two sort keys once the new primary key is inserted.
			if (view.SortDescriptions.Count > 1)
				view.SortDescriptions.Remove(view.SortDescriptions.Last());
			view.SortDescriptions.Insert(0, new SortDescription(sortBy, sortDir));

			_lstRulesSortHeader = column;
			AdornerLayer layer = AdornerLayer.GetAdornerLayer(_lstRulesSortHeader);
			// GetAdornerLayer returns null when no adorner layer is found above the header; then
			// no arrow is drawn.
			if (layer != null)
			{
				_lstRulesSortAdorner = new SortAdorner(_lstRulesSortHeader, sortDir);
				layer.Add(_lstRulesSortAdorner);
			}
		}


		/// <summary>
		/// Shows the text in the status field and hides it after the given milliseconds (default
		/// 2000). A DispatcherTimer does this and stops itself on its first tick.
		/// </summary>
		void FlashStatusText(string text, int milliseconds = 2000)
		{
			txtStatus.Text = text;
			txtStatus.Visibility = Visibility.Visible;

			DispatcherTimer timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
			timer.Tick += (s, a) =>
			{
				txtStatus.Visibility = Visibility.Hidden;
				timer.Stop();
				timer = null;
			};

			timer.Start();
		}


		#region Event handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void btnExtensions_Click(object sender, RoutedEventArgs e)
		{
			Window dlg = new ExtensionDialog();
			dlg.Owner = this;
			// The dialog edits a copy of the extensions sorted by extension. The policy's
			// collection is replaced only when the dialog returns true, so cancelling discards the
			// edits.
			dlg.DataContext = new System.Collections.ObjectModel.ObservableCollection<FileType>(_policy.ExeExtensions.OrderBy((ft) => ft.Extension));
			if (dlg.ShowDialog() == true)
				_policy.ExeExtensions = dlg.DataContext as System.Collections.ObjectModel.ObservableCollection<FileType>;
		}

		private void btnBrowseLog_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.AddExtension = false;
			// An existing file can be picked without an overwrite prompt.
			dlg.OverwritePrompt = false;
			dlg.Filter = "Textdateien|*.txt;*.log|Alle Dateien|*.*";
			dlg.FileName = _policy.LogFile;
			// Splits the stored path at the last backslash into starting folder and file name. For
			// example, C:\a\b.log gives folder C:\a and name b.log. When sep is not above 0 (no
			// backslash, or one only at the start), the whole value stays as the file name.
			if (!string.IsNullOrEmpty(_policy.LogFile))
			{
				int sep = _policy.LogFile.LastIndexOf('\\');
				if (sep > 0)
				{
					dlg.InitialDirectory = _policy.LogFile.Substring(0, sep);
					dlg.FileName = _policy.LogFile.Substring(sep + 1);
				}
			}
			if (dlg.ShowDialog(this) == true)
				_policy.LogFile = dlg.FileName;
		}

		private void btnAddRule_Click(object sender, RoutedEventArgs e)
		{
			this.btnAddRule.ContextMenu.IsOpen = true;
		}

		private void mnuNewPathRule_Click(object sender, RoutedEventArgs e)
		{
			Rule rule = new PathRule();
			// New rules start at Unrestricted before their dialog opens.
			rule.Level = PolicyLevel.Unrestricted;
			EditNewRule(rule);
		}

		private void mnuNewHashRule_Click(object sender, RoutedEventArgs e)
		{
			Rule rule = new HashRule();
			rule.Level = PolicyLevel.Unrestricted;
			EditNewRule(rule);
		}

		private void btnEditRule_Click(object sender, RoutedEventArgs e)
		{
			EditSelectedRule();
		}

		private void btnDelRule_Click(object sender, RoutedEventArgs e)
		{
			Rule rule = this.lstRules.SelectedItem as Rule;
			if (rule != null)
			{
				string name = "(Unbekannt)";
				if (rule.Name != null)
				{
					// Rule names can span several lines, and only the first non-empty line appears
					// in the confirmation. The placeholder is kept when the name is null or has no
					// non-empty line.
					string[] lines = rule.Name.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
					if (lines.Length > 0)
						name = lines[0];
				}
				if (MessageBox.Show($"Regel für {name} wirklich löschen?", App.AppName,
					MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
				{
					_policy.Rules.Remove(rule);
				}
			}
		}

		private void lstRules_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				EditSelectedRule();
		}

		private void lstRules_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				EditSelectedRule();
			else if (e.Key == Key.Delete)
				btnDelRule_Click(sender, e);
		}

		private void lstRulesColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			// SortRules reads column.Tag, so every clickable header needs its Tag set.
			GridViewColumnHeader column = sender as GridViewColumnHeader;
			SortRules(column);
		}

		private void btnReset_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show("Alle Änderungen verwerfen?", App.AppName, 
				MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
			{
				// A fresh SRPolicy is created before loading, so nothing from the discarded state
				// carries over.
				_policy = new SRPolicy();
				LoadPolicyFromRegistry();
			}
		}

		private void btnApply_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show("Alle Änderungen in die Registry schreiben?", App.AppName, 
				MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
			{
				PolicyResult rc = WritePolicyToRegistry();
				if (rc == PolicyResult.Success)
					FlashStatusText("Erledigt.");
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (_policy.IsModified)
			{
				var res = MessageBox.Show("Einstellungen wurden geändert, aber noch nicht in die Registry gespeichert.\r\n\r\n" + 
					"Wollen Sie sie jetzt übernehmen?", App.AppName, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
				PolicyResult wrc = PolicyResult.Success;
				if (res == MessageBoxResult.Yes)
					wrc = WritePolicyToRegistry();
				// Closing goes ahead on No, or on Yes when the write succeeds. Cancel or a failed
				// write keeps the window open.
				e.Cancel = (res == MessageBoxResult.Cancel) || (wrc != PolicyResult.Success);
			}
		}

		private void mnuLoadDefaults_Click(object sender, RoutedEventArgs e)
		{
			var res = MessageBoxResult.Yes;
			// Confirmation is asked only when there are unsaved changes; otherwise res stays Yes.
			if (_policy.IsModified)
				res = MessageBox.Show("Alle Änderungen verwerfen und Standard-Einstellungen laden?", App.AppName,
					MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
			if (res == MessageBoxResult.Yes)
			{
				_policy.ResetToDefaults();
				SortRules(hdrName, ListSortDirection.Ascending);
				FlashStatusText("Erledigt.");
				// Set after the reset, so the loaded defaults count as unsaved until they are
				// applied.
				_policy.IsModified = true;
			}
		}

		private void mnuLoadRecommendation_Click(object sender, RoutedEventArgs e)
		{
			var res = MessageBoxResult.Yes;
			if (_policy.IsModified)
				res = MessageBox.Show("Alle Änderungen verwerfen und die von welnotro empfohlenen Einstellungen laden?", App.AppName,
					MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
			if (res == MessageBoxResult.Yes)
			{
				// Same flow as loading defaults, but fills the policy with the recommended rule
				// set.
				_policy.ResetToRecommendations();
				SortRules(hdrName, ListSortDirection.Ascending);
				FlashStatusText("Erledigt.");
				_policy.IsModified = true;
			}
		}

		private void mnuAddSelfRule_Click(object sender, RoutedEventArgs e)
		{
			// Adds a hash rule for the running program. If a rule with the same name already
			// exists, that rule is selected instead.
			HashRule rule = HashRule.ForThisProcess();
			Rule existing = _policy.Rules.FirstOrDefault((r) => string.Compare(r.Name, rule.Name, true) == 0);
			if (existing != null)
				lstRules.SelectedItem = existing;
			else
			{
				_policy.Rules.Add(rule);
				lstRules.SelectedItem = rule;
				CollectionViewSource.GetDefaultView(_policy.Rules).Refresh();
			}
			this.lstRules.ScrollIntoView(lstRules.SelectedItem);
		}

		private void mnuCheckRules_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new CheckRulesDialog();
			// The dialog gets the live Rules collection. On OK the view is refreshed so changes it
			// made show in the list.
			dlg.SetRules(_policy.Rules);
			dlg.Owner = this;
			if (dlg.ShowDialog() == true)
			{
				CollectionViewSource.GetDefaultView(_policy.Rules).Refresh();
			}
		}

		private void mnuImport_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = "SRP-Dateien|*.srp|Alle Dateien|*.*";
			dlg.Multiselect = false;
			if (dlg.ShowDialog(this) == true)
				ImportPolicy(dlg.FileName);
		}

		private void mnuExport_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new SaveFileDialog();
			dlg.Filter = "SRP-Dateien|*.srp|Alle Dateien|*.*";
			dlg.DefaultExt = ".srp";
			dlg.AddExtension = true;
			// The status flashes only when the dialog is confirmed and the export succeeds. The &&
			// skips the export entirely on cancel.
			if ((dlg.ShowDialog(this) == true) && ExportPolicy(dlg.FileName))
				FlashStatusText("Erledigt.");
		}

		private void mnuDeleteAll_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show("Alle Einstellungen zu Software-Einschränkungen werden aus der Registry gelöscht. Fortfahren?", 
				App.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
			{
				// The registry is cleared first, then the in-memory policy is emptied. IsModified
				// is cleared because there is nothing left to write.
				SRPolicy.DeleteAllFromRegistry();
				_policy.ResetToNone();
				_policy.IsModified = false;
			}
		}

		private void mnuFileExit_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void mnuHelpAbout_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new AboutBox() { Owner = this };
			dlg.ShowDialog();
		}
		#endregion
	}
}
