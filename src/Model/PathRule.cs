/*
 * Represents a rule that identifies programs by a path, stored as the "ItemData" registry value.
 * The value kind carries the PathIsExpand flag: ExpandString when it is set, String otherwise.
 * GetAbsolutePath resolves a stored path either through a registry lookup written as
 * %HKEY_...\Key\Value% or through environment-variable expansion.
 */
using System;
using Microsoft.Win32;

namespace Restrictor.Model
{
    [Serializable]
    public class PathRule : Rule
    {
        string _path;
        bool _pathIsExpand;

        public string Path
        {
            get { return _path; }
            set
            {
                if (value!=_path)
                {
                    _path = value;
                    NotifyPropertyChanged("Path");
                }
            }
        }

        /// <summary>
        /// PathIsExpand has no value of its own in the registry; it decides the value kind on write
        /// and is recovered from that kind on read.
        /// </summary>
        public bool PathIsExpand
        {
            get { return _pathIsExpand; }
            set
            {
                if (value != _pathIsExpand)
                {
                    _pathIsExpand = value;
                    NotifyPropertyChanged("PathIsExpand");
                }
            }
        }

        public override string Name
        {
            get
            {
                return Path;
            }
            set
            {
                Path = value;
            }
        }

        public override string RuleType
        {
            get { return "Pfad"; }
        }

        public override string RuleKeyName
        {
            get { return "Paths";  }
        }

        public override void FillAttribs(RegistryKey key)
        {
            base.FillAttribs(key);
            object val;
            val = key.GetValue("ItemData");
            if (val!=null)
            {
                Path = val.ToString();
                // The kind is queried only when "ItemData" exists; otherwise both Path and
                // PathIsExpand stay unchanged.
                PathIsExpand = (key.GetValueKind("ItemData") == RegistryValueKind.ExpandString);
            }
        }

        protected override void DumpAttribs(RegistryKey key)
        {
            base.DumpAttribs(key);
            // A null Path is written as an empty string.
            key.SetValue("ItemData", Path != null ? Path : "", 
                PathIsExpand?RegistryValueKind.ExpandString:RegistryValueKind.String);
        }

        public override RuleDialog GetDialog()
        {
            return new PathRuleDialog() { Rule = this };
        }

        /// <summary>
        /// Trace: "%HKEY_LOCAL_MACHINE\SOFTWARE\X\Dir%\sub" gives end at the second '%', path
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\X\Dir", key "HKEY_LOCAL_MACHINE\SOFTWARE\X" and value
        /// "Dir". The result is that value's data followed by "\sub".
        /// </summary>
        public string GetAbsolutePath()
        {
            if (PathIsExpand)
            {
                // %HKEY_...\Key\Value% reads the registry, possibly followed by a subfolder; else environment variables
                int end = Path.StartsWith("%HKEY_") ? Path.IndexOf('%', 1) : -1;
                string path = end > 0 ? Path.Substring(1, end - 1) : "";
                int sep = path.LastIndexOf('\\');
                // This fallback is reached for non-registry paths and also for a "%HKEY_" path
                // with no closing '%', since end is then -1 and path becomes "".
                if (sep < 0)
                    return Environment.ExpandEnvironmentVariables(Path);
                string valueName = path.Substring(sep + 1);
                path = path.Substring(0, sep);

                // A missing value yields the "" default, so only the tail after the closing '%' is
                // returned.
                return Registry.GetValue(path, valueName, "") + Path.Substring(end + 1);
            }
            else
                return Path;
        }

        /// <summary>
        /// Mirrors HashRule: a change to Path is also announced as a change to Name.
        /// </summary>
        protected override void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
            if (propertyName == "Path")
                NotifyPropertyChanged("Name");
        }
    }
}
