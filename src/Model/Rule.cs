/*
 * Base class for rules that serialize to and from registry keys and report property changes
 * through INotifyPropertyChanged. WriteToRegistry builds a subkey path from the policy level, the
 * subclass's RuleKeyName and the rule's Guid, then calls the virtual DumpAttribs chain.
 * FillAttribs is the reading counterpart, and subclasses extend both. Defaults and Recommended
 * lazily yield preconfigured path and hash rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;

namespace Restrictor.Model
{
    [Serializable]
    public class Rule : INotifyPropertyChanged
    {
        /// <summary>
        /// Each rule gets a fresh Guid at construction; Defaults replace it with fixed Guids.
        /// </summary>
        Guid _key = Guid.NewGuid();
        string _description;
        PolicyLevel _level;
        DateTime _lastModified;
        UInt32 _saferFlags;

        /// <summary>
        /// The fixed Guids make repeated writes of a default land on the same subkey. Each
        /// enumeration creates new instances with LastModified set to the current time.
        /// </summary>
        public static IEnumerable<Rule> Defaults
        {
            get
            {
                yield return new PathRule()
                {
                    Key = new Guid("{191CD7FA-F240-4A17-8986-94D480A6C8CA}"),
                    Path = @"%HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRoot%",
                    PathIsExpand = true,
                    Level = PolicyLevel.Unrestricted,
                    LastModified = DateTime.Now
                };
                yield return new PathRule()
                {
                    Key = new Guid("{d2c34ab2-529a-46b2-b293-fc853fce72ea}"),
                    Path = @"%HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\ProgramFilesDir%",
                    PathIsExpand = true,
                    Level = PolicyLevel.Unrestricted,
                    LastModified = DateTime.Now
                };
            }
        }

        /// <summary>
        /// This yields Defaults, then further path rules, then HashRule.Recommended(). The x86
        /// folder rule appears only on a 64-bit OS. These extra rules take new Guids on every
        /// enumeration, so writing them twice creates separate subkeys.
        /// </summary>
        public static IEnumerable<Rule> Recommended
        {
            get
            {
                foreach(Rule rule in Rule.Defaults)
                    yield return rule;
                yield return new PathRule()
                {
                    Key = Guid.NewGuid(),
                    Path = @"%HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\ProgramW6432Dir%",
                    PathIsExpand = true,
                    Level = PolicyLevel.Unrestricted,
                    Description = "welnotro-Empfehlung",
                    LastModified = DateTime.Now
                };
                if (Environment.Is64BitOperatingSystem)
                    yield return new PathRule()
                    {
                        Key = Guid.NewGuid(),
                        Path = @"%HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\ProgramFilesDir (x86)%",
                        PathIsExpand = true,
                        Level = PolicyLevel.Unrestricted,
                        Description = "welnotro-Empfehlung",
                        LastModified = DateTime.Now
                    };
                foreach (HashRule rule in HashRule.Recommended())
                    yield return rule;
            }
        }

        /// <summary>
        /// Example: an Unrestricted PathRule is written to "262144\Paths\{guid}". Guid.ToString()
        /// has no braces, so the doubled braces in the format add them. Any level outside the three
        /// cases falls to "-1". CreateSubKey creates the missing intermediate keys.
        /// </summary>
        public void WriteToRegistry(RegistryKey key)
        {
            string levelKeyName="-1";
            switch (Level)
            {
                case PolicyLevel.Restricted:
                    levelKeyName = "0";
                    break;
                case PolicyLevel.User:
                    levelKeyName = "131072";
                    break;
                case PolicyLevel.Unrestricted:
                    levelKeyName = "262144";
                    break;
            }

            string ruleKeyName = String.Format(@"{0}\{1}\{{{2}}}", levelKeyName, RuleKeyName, Key.ToString());
            using (RegistryKey subKey = key.CreateSubKey(ruleKeyName))
                DumpAttribs(subKey);
        }

        /// <summary>
        /// The base Name, RuleType, RuleKeyName and GetDialog throw, so every concrete rule must
        /// override them. WriteToRegistry on a plain Rule throws when it reads RuleKeyName.
        /// </summary>
        public virtual string Name
        {
            get { throw new System.MemberAccessException(); }
            set { throw new System.MemberAccessException(); }
        }

        public virtual string RuleType
        {
            get { throw new System.MemberAccessException(); }
        }

        public virtual string RuleKeyName
        {
            get { throw new System.MemberAccessException(); }
        }

        public Guid Key
        {
            get { return _key; }
            set
            {
                if (value!=_key)
                {
                    _key = value;
                    NotifyPropertyChanged("Key");
                }
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (value != _description)
                {
                    _description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        public PolicyLevel Level
        {
            get { return _level; }
            set
            {
                if (value != _level)
                {
                    _level = value;
                    NotifyPropertyChanged("Level");
                }
            }
        }

        public DateTime LastModified
        {
            get { return _lastModified; }
            set
            {
                if (value != _lastModified)
                {
                    _lastModified = value;
                    NotifyPropertyChanged("LastModified");
                }
            }
        }

        public UInt32 SaferFlags
        {
            get { return _saferFlags; }
            set
            {
                if (value!= _saferFlags)
                {
                    _saferFlags = value;
                    NotifyPropertyChanged("SaferFlags");
                }
            }
        }

        public virtual void FillAttribs(RegistryKey key)
        {
            object val;
            val = key.GetValue("Description");
            if (val != null)
            {
                Description = val.ToString();
            }

            val = key.GetValue("LastModified");
            Int64 int64Val;
            if ((val != null) && (SafeConvert.GetLong(val, out int64Val)))
            {
                // LastModified is stored as a Windows file time in a QWord. FromFileTime returns
                // local time, matching the ToFileTime call in DumpAttribs.
                LastModified = DateTime.FromFileTime(int64Val);
            }

            val = key.GetValue("SaferFlags");
            UInt32 uint32Val;
            if ((val != null) && (SafeConvert.GetUInt(val, out uint32Val)))
            {
                SaferFlags = uint32Val;
            }
        }

        /// <summary>
        /// Subclasses call this first and then add their own values to the same key.
        /// </summary>
        protected virtual void DumpAttribs(RegistryKey key)
        {
            key.SetValue("Description",Description!=null?Description:"",RegistryValueKind.String);
            key.SetValue("LastModified", LastModified.ToFileTime(),RegistryValueKind.QWord);
            key.SetValue("SaferFlags", SaferFlags,RegistryValueKind.DWord);
        }

        public virtual RuleDialog GetDialog()
        {
            throw new System.MemberAccessException();
        }

        /// <summary>
        /// The backing delegate is excluded from serialization so that subscribers are not
        /// serialized along with the rule.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
