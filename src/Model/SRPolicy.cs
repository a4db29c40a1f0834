using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Specialized;
using System.Runtime.Serialization;

namespace Restrictor.Model
{
  /// <summary>
  /// Possible results when reading or writing the policy registry.
  /// </summary>
  public enum PolicyResult
  {
    Unknown,
    /// <summary>
    /// Policy registry was read successfully.
    /// </summary>
    Success,
    /// <summary>
    /// There isn't any policy recorded in the registry
    /// </summary>
    RegistryEmpty,
    /// <summary>
    /// Registry entry are missing or incomplete.
    /// </summary>
    RegistryIncomplete,
    /// <summary>
    /// Some error occured accessing the registry, and the policy failed to write.
    /// </summary>
    RegistryError,
    /// <summary>
    /// At least one default Windows folder is not explicitly set to unrestricted.
    /// </summary>
    RulesConflict
  }

  /// <summary>
  /// Possible values of policy level.
  /// </summary>
  public enum PolicyLevel
  {
    /// <summary>
    /// Applications are restricted and cannot use sensitive operations.
    /// To enable applications, define rules that specifically "unrestrict" them.
    /// </summary>
    Restricted,
    /// <summary>
    /// After starting concurrently with restricted rights, applications are
    /// allowed to use some sensitive operations, for instance to initiate
    /// UAC elevation or System API Impersonation.
    /// </summary>
    User,
    /// <summary>
    /// Applications operate with their requested rights.
    /// </summary>
    Unrestricted,
    /// <summary>
    /// Indicates that the registry holds an undefined value for policy level.
    /// Unless you want to revert the whole policy to none, you should not
    /// assign this value.
    /// </summary>
    Unknown
  }

  /// <summary>
  /// A software restriction policy, representing all information stored in registry,
  /// i.e. default level, list of rules and executable types.
  /// </summary>
  [Serializable]
  public class SRPolicy : INotifyPropertyChanged, IDeserializationCallback
  {
    /// <summary>
    /// Not serialized; OnDeserialization starts every restored policy as unmodified.
    /// </summary>
    [NonSerialized]
    private bool _isModified = false;

    public bool IsModified
    {
      get
      {
        return _isModified;
      }
      set
      {
        // Events fire only on a real change, and NotifyPropertyChanged then also sets IsModified.
        if (value != _isModified)
        {
          _isModified = value;
          NotifyPropertyChanged("IsModified");
        }
      }
    }

    private PolicyLevel _defaultLevel = PolicyLevel.Unrestricted;
    public PolicyLevel DefaultLevel 
    {
      get
      {
        return _defaultLevel;
      }
      set
      {
        if (value != _defaultLevel)
        {
          _defaultLevel = value;
          NotifyPropertyChanged("DefaultLevel");
        }
      }
    }

    private bool _enforceLibs = false;
    public bool EnforceLibs
    {
      get
      {
        return _enforceLibs;
      }
      set
      {
        if (value != _enforceLibs)
        {
          _enforceLibs = value;
          NotifyPropertyChanged("EnforceLibs");
        }
      }
    }

    private bool _includeAdmins = true;
    /// <summary>
    /// Indicates whether administrators are also restricted by the policy.
    /// </summary>
    public bool IncludeAdmins
    {
      get
      {
        return _includeAdmins;
      }
      set
      {
        if (value != _includeAdmins)
        {
          _includeAdmins = value;
          NotifyPropertyChanged("IncludeAdmins");
        }
      }
    }
    
    private ObservableCollection<FileType> _exeextensions = new ObservableCollection<FileType>();
    public ObservableCollection<FileType> ExeExtensions
    {
      get
      {
        return _exeextensions;
      }
      set
      {
        if (value != _exeextensions)
        {
          _exeextensions = value;
          NotifyPropertyChanged("ExeExtensions");
        }
      }
    }

    private ObservableCollection<Rule> _rules = null;
    public ObservableCollection<Rule> Rules
    {
      get
      {
        // Created through the setter, so the new collection gets its change handlers attached.
        if (_rules == null)
          Rules = new ObservableCollection<Rule>();
        return _rules;
      }
      set
      {
        if (value != _rules)
        {
          // Rule handlers are detached first, because the Reset event raised by Clear carries no
          // OldItems. Clear empties the old collection itself, and its still-attached handler sets
          // IsModified.
          if (_rules != null)
          {
            foreach (Rule rule in _rules)
              rule.PropertyChanged -= Rule_PropertyChanged;
            _rules.Clear();
            _rules.CollectionChanged -= Rules_CollectionChanged;
          }
          _rules = value;
          NotifyPropertyChanged("Rules");
          if (_rules != null)
            HookRules();
        }
      }
    }

    /// <summary>
    /// Requires _rules to be non-null; calling it twice on the same collection would subscribe
    /// every handler twice.
    /// </summary>
    private void HookRules()
    {
      _rules.CollectionChanged += Rules_CollectionChanged;
      foreach (Rule rule in _rules)
        rule.PropertyChanged += Rule_PropertyChanged;
    }

    /// <summary>
    /// Any add, remove, replace or clear counts as a modification.
    /// </summary>
    private void Rules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      IsModified = true;
      if (e.OldItems != null)
      {
        foreach (var oldRule in e.OldItems)
        {
          Rule rule = oldRule as Rule;
          if (rule != null)
            rule.PropertyChanged -= Rule_PropertyChanged;
        }
      }

      if (e.NewItems != null)
      {
        foreach (var newRule in e.NewItems)
        {
          Rule rule = newRule as Rule;
          if (rule != null)
            rule.PropertyChanged += Rule_PropertyChanged;
        }
      }
    }

    private void Rule_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      IsModified = true;
    }

    private string _logFile;
    public string LogFile
    {
      get
      {
        return _logFile;
      }
      set
      {
        if (value != _logFile)
        {
          _logFile = value;
          NotifyPropertyChanged("LogFile");
        }
      }
    }
    
    // This property is saved in registry, but not shown in UI.
    private UInt32 _authenticodeEnabled = 0;

    /// <summary>
    /// Sets all policy information to its uninitialized state.
    /// </summary>
    public void ResetToNone()
    {
      DefaultLevel = PolicyLevel.Unknown;
      EnforceLibs = false;
      IncludeAdmins = true;
      ExeExtensions = new ObservableCollection<FileType>();
      Rules = new ObservableCollection<Rule>();
      LogFile = null;
      _authenticodeEnabled = 0;
    }

    /// <summary>
    /// Sets a default policy with all default rules. 
    /// In this policy, all applications run unrestricted.
    /// </summary>
    public void ResetToDefaults()
    {
      // LogFile is not touched here, unlike ResetToNone.
      DefaultLevel = PolicyLevel.Unrestricted;
      EnforceLibs = false;
      IncludeAdmins = true;
      ExeExtensions = new ObservableCollection<FileType>(FileType.Defaults);
      Rules = new ObservableCollection<Rule>(Rule.Defaults);
      _authenticodeEnabled = 0;
    }

    /// <summary>
    /// Sets a recommended policy with all recommended rules.
    /// In this policy, most applications run restricted, except those
    /// from default Windows folders like Progra~1 and Windows.
    /// </summary>
    public void ResetToRecommendations()
    {
      DefaultLevel = PolicyLevel.Restricted;
      EnforceLibs = false;
      IncludeAdmins = false;
      ExeExtensions = new ObservableCollection<FileType>(FileType.Recommended);
      Rules = new ObservableCollection<Rule>(Rule.Recommended);
      _authenticodeEnabled = 0;
    }

    /// <summary>
    ///  Discards the current policy and reads it from the policy registry.
    /// </summary>
    public PolicyResult LoadFromRegistry()
    {
      // A missing required value lowers the result to RegistryIncomplete, but loading continues
      // and keeps the rest. AuthenticodeEnabled and LogFileName are optional.
      PolicyResult result = PolicyResult.Success;
      using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
        @"SOFTWARE\Policies\Microsoft\Windows\safer\codeidentifiers"))
      {
        if (key == null)
          // No registry key
          return PolicyResult.RegistryEmpty;
        int ival;
        object value = key.GetValue("DefaultLevel");
        if (value != null)
        {
          if (SafeConvert.GetInt(value, out ival, 0))
          {
            // Level codes are 0, 0x20000 (131072) and 0x40000 (262144), the same numbers used as
            // the rule subkey names below.
            switch (ival)
            {
              case 0x00000:
                DefaultLevel = PolicyLevel.Restricted;
                break;
              case 0x20000:
                DefaultLevel = PolicyLevel.User;
                break;
              case 0x40000:
                DefaultLevel = PolicyLevel.Unrestricted;
                break;
              default:
                DefaultLevel = PolicyLevel.Unknown;
                break;
            }
          }
          else
            DefaultLevel = PolicyLevel.Unknown;
        }
        else
            result = PolicyResult.RegistryIncomplete;
        value = key.GetValue("TransparentEnabled");
        if (value != null)
        {
          // Allowed values are 2 for all files and 1 (default) for EXE files only
          if (SafeConvert.GetInt(value, out ival, 0))
            EnforceLibs = (ival == 2);
          else
            EnforceLibs = false;
        }
        else
          result = PolicyResult.RegistryIncomplete;
        value = key.GetValue("PolicyScope");
        if (value != null)
        {
          // Allowed values are 0 (default) for all accounts and 1 for Non-Admins
          if (SafeConvert.GetInt(value, out ival, 1))
            IncludeAdmins = (ival == 0);
          else
            IncludeAdmins = false;
        }
        else
          result = PolicyResult.RegistryIncomplete;
        value = key.GetValue("AuthenticodeEnabled");
        if (value != null)
          SafeConvert.GetUInt(value, out _authenticodeEnabled, 0);
        value = key.GetValue("ExecutableTypes");
        string[] exes = value as string[];
        // Empty entries are skipped, which also keeps FileType from indexing an empty string.
        ExeExtensions = new ObservableCollection<FileType>();
        if (exes != null)
        {
          foreach (string extension in exes)
            if (!string.IsNullOrEmpty(extension))
              ExeExtensions.Add(new FileType(extension));
        }
        else
          result = PolicyResult.RegistryIncomplete;
        value = key.GetValue("LogFileName");
        // An absent value becomes "", which WriteToRegistry treats as "delete LogFileName".
        if (value != null)
          LogFile = value.ToString();
        else
          LogFile = "";
        // Rules are gathered level by level, with hash rules before path rules inside each level.
        Rules = new ObservableCollection<Rule>();
        using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("0"))
        {
          if (subKey != null)
          {
            LoadHashRulesFromRegistry(subKey, PolicyLevel.Restricted);
            LoadPathRulesFromRegistry(subKey, PolicyLevel.Restricted);
          }
        }
        using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("131072"))
        {
          if (subKey != null)
          {
            LoadHashRulesFromRegistry(subKey, PolicyLevel.User);
            LoadPathRulesFromRegistry(subKey, PolicyLevel.User);
          }
        }
        using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("262144"))
        {
          if (subKey != null)
          {
            LoadHashRulesFromRegistry(subKey, PolicyLevel.Unrestricted);
            LoadPathRulesFromRegistry(subKey, PolicyLevel.Unrestricted);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// The plausibility check runs before anything is written, so a rejected policy leaves the
    /// registry as it was. Writing needs write access to HKEY_LOCAL_MACHINE.
    /// </summary>
    internal PolicyResult WriteToRegistry()
    {
      // Ensure that Windows installation drive and Program Files are unrestricted are set.
      // Otherwise, people won't be able to log in and can't change the policy.
      if (!CheckPlausibility())
        return PolicyResult.RulesConflict;
      PolicyResult result = PolicyResult.Success;
      using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
        @"SOFTWARE\Policies\Microsoft\Windows\safer\codeidentifiers"))
      {
        if (key == null)
          return PolicyResult.RegistryError;
        // Unknown has no case, so an existing DefaultLevel value in the registry stays unchanged.
        switch (DefaultLevel)
        {
          case PolicyLevel.Restricted:
            key.SetValue("DefaultLevel", 0x00000, Microsoft.Win32.RegistryValueKind.DWord);
            break;
          case PolicyLevel.User:
            key.SetValue("DefaultLevel", 0x20000, Microsoft.Win32.RegistryValueKind.DWord);
            break;
          case PolicyLevel.Unrestricted:
            key.SetValue("DefaultLevel", 0x40000, Microsoft.Win32.RegistryValueKind.DWord);
            break;
        }
        key.SetValue("TransparentEnabled", EnforceLibs ? 2 : 1, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("PolicyScope", IncludeAdmins ? 0 : 1, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("AuthenticodeEnabled", _authenticodeEnabled, Microsoft.Win32.RegistryValueKind.DWord);
        string[] exes = (from ext in ExeExtensions select ext.Extension).ToArray();
        key.SetValue("ExecutableTypes", exes, Microsoft.Win32.RegistryValueKind.MultiString);
        if (string.IsNullOrWhiteSpace(LogFile))
          key.DeleteValue("LogFileName", false);
        else
          key.SetValue("LogFileName", LogFile, Microsoft.Win32.RegistryValueKind.String);
        // All three level subkeys are removed before the rules rewrite themselves, so rules
        // deleted in memory also disappear from the registry. Missing subkeys are not an error.
        key.DeleteSubKeyTree("0", false);
        key.DeleteSubKeyTree("131072", false);
        key.DeleteSubKeyTree("262144", false);
        foreach (Rule rule in Rules)
          rule.WriteToRegistry(key);
      }
      return result;
    }

    /// <summary>
    /// Removes the whole safer tree, codeidentifiers included. A missing safer key counts as
    /// success; a missing Windows policy key gives RegistryError.
    /// </summary>
    public static PolicyResult DeleteAllFromRegistry()
    {
      PolicyResult result = PolicyResult.Success;
      using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
        @"SOFTWARE\Policies\Microsoft\Windows", true))
      {
        if (key == null)
          return PolicyResult.RegistryError;
        key.DeleteSubKeyTree("safer", false);
      }
      return result;
    }

    /// <summary>
    /// Reads all hash rules of one level from registry (preset Restricted, User and Unrestricted)
    /// </summary>
    /// <param name="key">Registry policy key</param>
    /// <param name="level">Preset to use</param>
    private void LoadHashRulesFromRegistry(Microsoft.Win32.RegistryKey key, PolicyLevel level)
    {
      using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("Hashes"))
      {
        if (subKey != null)
        {
          var hashKeys = subKey.GetSubKeyNames();
          foreach (var hashKey in hashKeys)
          {
            using (Microsoft.Win32.RegistryKey ruleKey = subKey.OpenSubKey(hashKey))
            {
              HashRule rule = new HashRule();
              // A subkey name that is not a GUID makes the Guid constructor throw, ending the
              // whole load.
              rule.Key = new Guid(hashKey);
              rule.Level = level;
              rule.FillAttribs(ruleKey);
              Rules.Add(rule);
            }
          }
        }
      }
    }

    private void LoadPathRulesFromRegistry(Microsoft.Win32.RegistryKey key, PolicyLevel level)
    {
      using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("Paths"))
      {
        if (subKey != null)
        {
          var pathKeys = subKey.GetSubKeyNames();
          foreach (var pathKey in pathKeys)
          {
            using (Microsoft.Win32.RegistryKey ruleKey = subKey.OpenSubKey(pathKey))
            {
              PathRule rule = new PathRule();
              rule.Key = new Guid(pathKey);
              rule.Level = level;
              rule.FillAttribs(ruleKey);
              Rules.Add(rule);
            }
          }
        }
      }
    }
    
    [NonSerialized]
    private List<string> _conflictingFolders = new List<string>();

    internal List<string> ConflictingFolders
    {
      get { return _conflictingFolders; }
      set { _conflictingFolders = value; }

    }

    /// <summary>
    /// Passes when the default level is Unrestricted. Otherwise it needs unrestricted path rules
    /// for the Windows folder, Program Files and, on 64-bit systems, Program Files (x86). Folders
    /// still missing afterwards are listed in ConflictingFolders.
    /// </summary>
    public bool CheckPlausibility()
    {
      ConflictingFolders.Clear();
      if (DefaultLevel == PolicyLevel.Unrestricted)
        // Unrestricted will work
        return true;
      bool wdok = false;
      bool pfok = false;
      // The x86 Program Files folder is only checked on 64-bit operating systems
      bool pfx86ok = !Environment.Is64BitOperatingSystem;
      string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      foreach (Rule rule in Rules)
      {
        PathRule pathRule = rule as PathRule;
        // On environment variable *must* be the very last part of the path, after trailing path separator
        if ((pathRule != null) && (pathRule.Level == PolicyLevel.Unrestricted) && !pathRule.Path.EndsWith(@"ProgramW6432Dir%"))
        {
          string path = pathRule.GetAbsolutePath();
          // Whole-path comparison that ignores only case; a rule for a parent folder or subfolder
          // does not count.
          if (string.Compare(path, windir, true) == 0)
            wdok = true;
          if (string.Compare(path, pf, true) == 0)
            pfok = true;
          if (string.Compare(path, pfx86, true) == 0)
            pfx86ok = true;
          // Stops early once all three folders are covered, leaving ConflictingFolders empty.
          if (wdok & pfok & pfx86ok)
            return true;
        }
      }
      if (!wdok)
        ConflictingFolders.Add(windir);
      if (!pfok)
          ConflictingFolders.Add(pf);
      if (!pfx86ok)
          ConflictingFolders.Add(pfx86);
      return false;
    }

    #region INotifyPropertyChanged

    /// <summary>
    /// Subscribers are not serialized and have to attach again after deserialization.
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      // The guard stops recursion, because setting IsModified calls back into this method.
      if (propertyName != "IsModified")
        IsModified = true;
    }
    
    #endregion INotifyPropertyChanged

    #region IDeserializationCallback

    /// <summary>
    /// Rebuilds the non-serialized state: a fresh conflict list, IsModified cleared and rule
    /// handlers attached again.
    /// </summary>
    public void OnDeserialization(object sender)
    {
      IsModified = false;
      ConflictingFolders = new List<string>();
      if (_rules != null)
        HookRules();
    }

    #endregion IDeserializationCallback

  }
}
