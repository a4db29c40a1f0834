/*
 * Provides the WPF windows and binding helpers of a rule editor. The about box shows the app icon
 * and opens links. CheckRulesDialog receives the caller's rule collection through SetRules before
 * it is shown. Its scan then runs on a BackgroundWorker over the folders under each existing
 * unrestricted path rule and proposes a restricted rule for every folder the current user can
 * write to without admin rights. Proposals are marshalled to the UI thread into a bound list, and
 * OK appends the ticked ones to that same collection. The value converters drive XAML bindings,
 * SafeConvert turns arbitrary objects into numbers without throwing, and ExtensionDialog edits a
 * file-type list kept in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace Restrictor {
  //////////////////////////////////////////////////////////////////////////////

  /// <summary>
  /// Interaction logic for AboutBox.xaml
  /// </summary>
  public partial class AboutBox : Window {

    public AboutBox() {
      InitializeComponent();
    }

    private void OK_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
    }

    private void Link_Click(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
      e.Handled = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      // use frame sized 256x256 as app icon
      System.Windows.Media.Imaging.BitmapFrame icon = System.Windows.Media.Imaging.BitmapDecoder.Create(
        new Uri("pack://application:,,,/res/restrictor.ico"), System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.Default
      ).Frames.First(f => f.Width == 256);
      this.appIcon.Source = icon;
      // focus OK button
      this.OK.Focus();
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  /// <summary>
  /// Interaction logic for CheckRulesDialog.xaml
  /// </summary>
  public partial class CheckRulesDialog : Window {

    public CheckRulesDialog() {
      InitializeComponent();
    }

    internal void SetRules(System.Collections.ObjectModel.Collection<Model.Rule> rules) {
      _rules = rules;
    }

    /// <summary>
    /// Built once on first use and cached in a static field for the life of the process, so every
    /// dialog instance reuses the same set. It holds the current user's SID plus all of the user's
    /// group SIDs except the two admin ones. A folder writable through any of these is writable
    /// without elevation.
    /// </summary>
    private static HashSet<System.Security.Principal.SecurityIdentifier> NonAdminSids {
      get {
        if(_nonAdminSids == null) {
          _nonAdminSids = new HashSet<System.Security.Principal.SecurityIdentifier>();
          // Who Am I
          _nonAdminSids.Add(System.Security.Principal.WindowsIdentity.GetCurrent().User);
          // My Groups, exclude local admin account (S-1-5-114) and Administrators (S-1-5-32-544)
          foreach(System.Security.Principal.IdentityReference i in System.Security.Principal.WindowsIdentity.GetCurrent().Groups) {
            if(i.Value != "S-1-5-114" && i.Value != "S-1-5-32-544") {
              _nonAdminSids.Add((System.Security.Principal.SecurityIdentifier)i.Translate(typeof(System.Security.Principal.SecurityIdentifier)));
            }
          }
        }
        return _nonAdminSids;
      }
    }

    /// <summary>
    /// Reads explicit and inherited access rules as SIDs and returns true as soon as any rule for a
    /// non-admin SID carries the WriteData bit. If the ACL itself cannot be read, the folder is
    /// reported as not writable.
    /// </summary>
    private static bool IsFolderNonAdminWriteable(DirectoryInfo dir) {
      System.Security.AccessControl.DirectorySecurity ds = null;
      try {
        ds = dir.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
      }
      catch(UnauthorizedAccessException) {
        return false;
      }
      foreach(System.Security.AccessControl.FileSystemAccessRule ace in ds.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).OfType<System.Security.AccessControl.FileSystemAccessRule>()
        .Where(a => NonAdminSids.Contains<System.Security.Principal.IdentityReference>(a.IdentityReference))
      ) {
        if((ace.FileSystemRights & System.Security.AccessControl.FileSystemRights.WriteData) != 0) {
          // has write access
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Lazy depth-first pre-order walk. A folder is yielded before its children. For example, a
    /// root R with children A and B, where A holds A1, is visited in the order R, A, A1, B. Only
    /// the top call reports progress, so the status text shows A and B but not A1. Cancellation is
    /// checked before each child at every depth and is recorded in _workerArgs, because an iterator
    /// cannot reach the DoWork arguments otherwise.
    /// </summary>
    private IEnumerable<DirectoryInfo> WriteableSubDirs(DirectoryInfo dir, bool reportProgress) {
      if(IsFolderNonAdminWriteable(dir)) {
        yield return dir;
      }
      DirectoryInfo[] subs;
      try {
        subs = dir.GetDirectories();
      }
      catch(UnauthorizedAccessException) {
        yield break;
      }
      foreach(var subdir in subs) {
        if(_worker.CancellationPending) {
          _workerArgs.Cancel = true;
          yield break;
        }
        if(reportProgress) {
          _worker.ReportProgress(0, subdir.FullName);
        }
        foreach(var subsubdir in WriteableSubDirs(subdir, false)) {
          yield return subsubdir;
        }
      }
    }

    private void btnScan_Click(object sender, RoutedEventArgs e) {
      // The same button starts a scan and cancels a running one. The cancel takes effect at the
      // next CancellationPending check in DoWork or WriteableSubDirs.
      if(_working) {
        _worker.CancelAsync();
        return;
      }
      // The worker and its three handlers are created once and reused for later scans, so the
      // handlers are never attached twice.
      if(_worker == null) {
        _worker = new BackgroundWorker();
        _worker.WorkerReportsProgress = true;
        _worker.WorkerSupportsCancellation = true;
        _worker.DoWork += (snd, args) => {
          _workerArgs = args;
          foreach(Model.Rule rule in _rules) {
            if(_worker.CancellationPending) {
              _workerArgs.Cancel = true;
              break;
            }
            // Only unrestricted path rules are expanded. Folders found under them are proposed at
            // the Restricted level.
            if(rule is Model.PathRule pathRule && pathRule.Level == Model.PolicyLevel.Unrestricted) {
              // for each directory inside that is writeable to non-admins, generate restricted rule (if no other rule for that directory exist)
              // only for unrestricted path rules
              string dirName = pathRule.GetAbsolutePath();
              // a rule for a file, a wildcard or a missing folder has no folders to scan
              if(!Directory.Exists(dirName)) {
                continue;
              }
              foreach(var dir in WriteableSubDirs(new DirectoryInfo(dirName), true)) {
                Model.PathRule newRule = new Model.PathRule();
                newRule.Key = Guid.NewGuid();
                newRule.Path = dir.FullName;
                newRule.PathIsExpand = false;
                newRule.Level = Model.PolicyLevel.Restricted;
                newRule.Description = "Automatisch hinzugefügt";
                newRule.LastModified = DateTime.Now;
                // A proposal is dropped if an existing rule or an earlier proposal in this scan
                // has the same Name and Level. This also keeps overlapping unrestricted rules from
                // producing duplicates.
                if(_rules.FirstOrDefault(rl => rl.Name == newRule.Name && rl.Level == newRule.Level) == null
                  && _newRules.FirstOrDefault(nr => nr.Rule.Name == newRule.Name && nr.Rule.Level == newRule.Level) == null
                ) {
                  AddNewRule(newRule);
                }
              }
            }
          }
        };
        _worker.ProgressChanged += (snd, args) => {
          txtProgress.Text = string.Format("Scanne {0} ...", args.UserState.ToString());
        };
        // Runs on the UI thread once DoWork finishes, whether it ends normally, through
        // cancellation or by an exception. It flips the status back and reports the exception, if
        // any.
        _worker.RunWorkerCompleted += (snd, args) => {
          txtProgress.Text = "";
          ToggleStatus();
          if(args.Error != null) {
            MessageBox.Show(this, "Die Suche wurde wegen eines Fehlers abgebrochen:\r\n\r\n" + args.Error.Message, App.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
          }
        };
      }
      // The status is flipped to working before the list is cleared and the run starts, so OK and
      // Cancel are already disabled while proposals arrive.
      ToggleStatus();
      _newRules.Clear();
      _worker.RunWorkerAsync();
    }

    /// <summary>
    /// A proposed rule paired with its checkbox state. Change notifications let the bound list
    /// update when either value is reassigned.
    /// </summary>
    private class Entry : INotifyPropertyChanged {
      private Model.PathRule _rule;
      private bool _checked;
      public Model.PathRule Rule {
        get => _rule;
        set {
          if(value != _rule) {
            _rule = value;
            NotifyPropertyChanged("Rule");
          }
        }
      }
      public bool Checked {
        get => _checked;
        set {
          if(value != _checked) {
            _checked = value;
            NotifyPropertyChanged("Checked");
          }
        }
      }
      public event PropertyChangedEventHandler PropertyChanged;
      protected virtual void NotifyPropertyChanged(string propertyName) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// With no argument the working state is inverted, otherwise it is set. The buttons, the scan
    /// caption and the wait cursor all follow that state.
    /// </summary>
    private void ToggleStatus(bool? status = null) {
      if(status != null) {
        _working = status.Value;
      } else {
        _working = !_working;
      }
      btnOK.IsEnabled = !_working;
      btnCancel.IsEnabled = !_working;
      if(_working) {
        btnScan.Content = "_Suche abbrechen";
      } else {
        btnScan.Content = "Ordner _suchen";
      }
      this.Cursor = _working ? Cursors.Wait : null;
    }

    /// <summary>
    /// _newRules is bound to the list box, so it is changed only through the dispatcher. Invoke
    /// blocks the worker until the entry is added.
    /// </summary>
    private void AddNewRule(Model.PathRule rule) {
      this.Dispatcher.Invoke(new Action(() => {
        _newRules.Add(new Entry() { Rule = rule, Checked = true });
      }));
    }

    /// <summary>
    /// Closing is refused while a scan runs and a cancel is requested instead. The user has to
    /// close again after the worker completes.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e) {
      if(_working) {
        _worker.CancelAsync();
        e.Cancel = true;
      }
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
      if(e.Key == System.Windows.Input.Key.Escape && _working) {
        _worker.CancelAsync();
        e.Handled = true;
      }
    }

    /// <summary>
    /// Checked entries are added to the collection handed in through SetRules, so the caller sees
    /// them in its own collection.
    /// </summary>
    private void btnOK_Click(object sender, RoutedEventArgs e) {
      if(_working) {
        e.Handled = true;
        return;
      }
      // move checked rules to parent window rules
      foreach(Entry item in _newRules) {
        if(item.Checked) {
          _rules.Add(item.Rule);
        }
      }
      DialogResult = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      lstRules.ItemsSource = _newRules;
    }

    /// <summary>
    /// The caller's rule collection. It is read by the worker thread and appended to on OK.
    /// </summary>
    private System.Collections.ObjectModel.Collection<Model.Rule> _rules;
    private System.Collections.ObjectModel.ObservableCollection<Entry> _newRules = new System.Collections.ObjectModel.ObservableCollection<Entry>();
    private static HashSet<System.Security.Principal.SecurityIdentifier> _nonAdminSids;
    private BackgroundWorker _worker;
    /// <summary>
    /// Stored by DoWork so the recursive iterator can set Cancel when it stops early.
    /// </summary>
    private DoWorkEventArgs _workerArgs;
    private bool _working;
  }

  //////////////////////////////////////////////////////////////////////////////

  public class EnumBooleanConverter : IValueConverter {

    /// <summary>
    /// Meant for radio buttons bound to one enum property, each with its own value as the
    /// parameter. The button is checked when the bound value equals its parameter.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      return value.Equals(parameter);
    }

    /// <summary>
    /// Only a button turning checked writes its parameter back. An unchecking button returns
    /// DoNothing, so it cannot overwrite the value just set by the other button.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      if(!(bool)value) {
        return Binding.DoNothing;
      }
      return parameter;
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  public class IndexToBoolConverter : IValueConverter {

    /// <summary>
    /// A selected index of -1, meaning nothing is selected, maps to false. Any index of 0 or more
    /// maps to true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo language) {
      return (int)value >= 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language) {
      throw new NotSupportedException();
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  public class IntToBoolConverter : IValueConverter {

    /// <summary>
    /// Zero maps to false and any other value maps to true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo language) {
      return (int)value != 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language) {
      throw new NotSupportedException();
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  public class PolicyLevelToStringConverter : IValueConverter {

    /// <summary>
    /// Maps each policy level to its display text. Any other value shows the placeholder text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo language) {
      switch((Model.PolicyLevel)value) {
        case Model.PolicyLevel.Unrestricted:
          return "Nicht eingeschränkt";
        case Model.PolicyLevel.User:
          return "Standardbenutzer";
        case Model.PolicyLevel.Restricted:
          return "Nicht erlaubt";
        default:
          return "(Unbekannt)";
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language) {
      throw new NotSupportedException();
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  public class PolicyLevelToBackgroundConverter : IValueConverter {

    /// <summary>
    /// Colours for the three levels: pale green for Unrestricted, pale yellow for User and pale red
    /// for Restricted.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo language) {
      switch((Model.PolicyLevel)value) {
        case Model.PolicyLevel.Unrestricted:
          return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 255, 192));
        case Model.PolicyLevel.User:
          return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 192));
        case Model.PolicyLevel.Restricted:
          return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 192, 192));
        default:
          return "(Unbekannt)";
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language) {
      throw new NotSupportedException();
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  public class RemoveLinefeedConverter : IValueConverter {

    /// <summary>
    /// Only CR LF pairs are replaced, so "a\r\nb" becomes "a b" while a lone "\n" is kept. A null
    /// value stays null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo language) {
      if(value == null) {
        return null;
      }
      return value.ToString().Replace("\r\n", " ");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language) {
      throw new NotSupportedException();
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  public static class SafeConvert {

    /// <summary>
    /// Any exception from System.Convert, whether format, overflow or invalid cast, is caught. In
    /// that case val is set to errorVal and the method returns false. For example, "12" gives 12
    /// with true, "x" gives errorVal with false, and 2.5 rounds to even, giving 2.
    /// </summary>
    public static bool GetInt(object o, out int val, int errorVal = 0) {
      try {
        val = System.Convert.ToInt32(o);
      }
      catch {
        val = errorVal;
        return false;
      }
      return true;
    }

    /// <summary>
    /// A negative input such as -1 overflows the unsigned range and gives errorVal with false.
    /// </summary>
    public static bool GetUInt(object o, out uint val, uint errorVal = 0) {
      try {
        val = System.Convert.ToUInt32(o);
      }
      catch {
        val = errorVal;
        return false;
      }
      return true;
    }

    public static bool GetLong(object o, out long val, long errorVal = 0) {
      try {
        val = System.Convert.ToInt64(o);
      }
      catch {
        val = errorVal;
        return false;
      }
      return true;
    }

    public static bool GetULong(object o, out ulong val, ulong errorVal = 0) {
      try {
        val = System.Convert.ToUInt64(o);
      }
      catch {
        val = errorVal;
        return false;
      }
      return true;
    }

  }

  //////////////////////////////////////////////////////////////////////////////

  /// <summary>
  /// Interaction logic for ExtensionDialog.xaml
  /// </summary>
  public partial class ExtensionDialog : Window {

    public ExtensionDialog() {
      InitializeComponent();
    }

    private void btnOK_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
    }

    /// <summary>
    /// Removes the selected item from the collection given as DataContext. The list shows that same
    /// collection, so the row disappears with it.
    /// </summary>
    private void btnDelExt_Click(object sender, RoutedEventArgs e) {
      (this.DataContext as System.Collections.ObjectModel.Collection<Model.FileType>).RemoveAt(lstTypes.SelectedIndex);
    }

    /// <summary>
    /// The list is kept sorted by extension, ignoring case, and the new extension goes in at its
    /// sorted position. For example, with ".bat" and ".exe" listed, ".cmd" stops the scan at pos 1
    /// and is inserted there, while ".EXE" also stops at pos 1 but compares equal and is only
    /// selected.
    /// </summary>
    private void btnNewExt_Click(object sender, RoutedEventArgs e) {
      var types = this.DataContext as System.Collections.ObjectModel.Collection<Model.FileType>;
      // find position in the sorted list
      int pos = 0;
      while(pos < types.Count && string.Compare(types[pos].Extension, edtNewExt.Text, true) < 0) {
        pos++;
      }
      // The loop stops at the first entry that is not smaller, so an equal entry can only be at
      // pos.
      if(pos < types.Count && string.Compare(types[pos].Extension, edtNewExt.Text, true) == 0) {
        // already listed, show existing entry
        MessageBox.Show(this, edtNewExt.Text + " ist bereits ein aufgelisteter Dateityp.", App.AppName);
        lstTypes.SelectedIndex = pos;
        lstTypes.ScrollIntoView(lstTypes.SelectedItem);
      } else {
        var newType = new Model.FileType(edtNewExt.Text);
        types.Insert(pos, newType);
        lstTypes.SelectedItem = newType;
        lstTypes.ScrollIntoView(newType);
      }
      // The input box is cleared after both an insert and a duplicate.
      edtNewExt.Text = "";
    }

  }

}
