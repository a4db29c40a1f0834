/*
 * Represents a rule that identifies an executable by its size and two file hashes, and persists it
 * as registry values under a rule key. FillAttribs reads the friendly name, size, short algorithm
 * id and hash directly from the key, and reads the long pair from a "SHA256" subkey. DumpAttribs
 * writes the same layout back, after the base class has written its own values. CalcHashes fills
 * both hash pairs from a file on disk. ForExe, ForThisProcess and Recommended build ready-made
 * Unrestricted rules from executables.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Restrictor.Model
{
    [Serializable]
    public class HashRule : Rule
    {
        string _friendlyName;
        /// <summary>
        /// File length in bytes, written as a QWord under "ItemSize"; ForExe sets it from
        /// FileInfo.Length.
        /// </summary>
        UInt64 _itemSize;
        /// <summary>
        /// The short pair (algorithm id and hash) sits directly in the rule key as
        /// "HashAlg"/"ItemData", while the long pair lives in the "SHA256" subkey under the same
        /// value names.
        /// </summary>
        UInt32 _shortAlgo;
        byte[] _shortHash;
        UInt32 _longAlgo;
        byte[] _longHash;

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                if (value != _friendlyName)
                {
                    _friendlyName = value;
                    NotifyPropertyChanged("FriendlyName");
                }
            }
        }

        /// <summary>
        /// Name is FriendlyName under another name, and the NotifyPropertyChanged override raises
        /// "Name" whenever "FriendlyName" changes.
        /// </summary>
        public override string Name
        {
            get { return FriendlyName; }
            set { FriendlyName = value; }
        }

        public override string RuleType
        {
            get { return "Hash"; }
        }

        public override string RuleKeyName
        {
            get { return "Hashes"; }
        }

        public UInt64 ItemSize
        {
            get { return _itemSize; }
            set
            {
                if (value != _itemSize)
                {
                    _itemSize = value;
                    NotifyPropertyChanged("ItemSize");
                }
            }
        }

        public UInt32 ShortAlgo
        {
            get { return _shortAlgo; }
            set
            {
                if (value != _shortAlgo)
                {
                    _shortAlgo = value;
                    NotifyPropertyChanged("ShortAlgo");
                }
            }
        }

        public byte[] ShortHash
        {
            get { return _shortHash; }
            set
            {
                // Arrays compare by reference here, so assigning a new array with identical bytes
                // still stores it and raises the change notification.
                if (value != _shortHash)
                {
                    _shortHash = value;
                    NotifyPropertyChanged("ShortHash");
                }
            }
        }
        
        public UInt32 LongAlgo
        {
            get { return _longAlgo; }
            set
            {
                if (value != _longAlgo)
                {
                    _longAlgo = value;
                    NotifyPropertyChanged("LongAlgo");
                }
            }
        }
    
        public byte[] LongHash
        {
            get { return _longHash; }
            set
            {
                if (value != _longHash)
                {
                    _longHash = value;
                    NotifyPropertyChanged("LongHash");
                }
            }
        }

        /// <summary>
        /// Each value is applied only when it is present and, for numbers, convertible by
        /// SafeConvert. Anything missing leaves the current property value as it was. The "as
        /// byte[]" casts yield null when the stored value is not binary data.
        /// </summary>
        public override void FillAttribs(RegistryKey key)
        {
            base.FillAttribs(key);

            object val;
            val = key.GetValue("FriendlyName");
            if (val!=null)
            {
                FriendlyName = val.ToString();
            }

            val = key.GetValue("ItemSize");
            UInt64 u64Val;
            if ((val!=null)&&(SafeConvert.GetULong(val, out u64Val)))
            {
                ItemSize = u64Val;
            }

            val = key.GetValue("HashAlg");
            UInt32 u32Val;
            if ((val!=null)&&(SafeConvert.GetUInt(val, out u32Val)))
            {
                ShortAlgo = u32Val;
            }

            val = key.GetValue("ItemData");
            if (val != null)
            {
                ShortHash = val as byte[];
            }

            // OpenSubKey returns null when the subkey does not exist, so a key without "SHA256"
            // leaves LongAlgo and LongHash untouched.
            using (RegistryKey subKey = key.OpenSubKey("SHA256"))
            {
                if (subKey!=null)
                {
                    val = subKey.GetValue("HashAlg");
                    if ((val!=null)&&(SafeConvert.GetUInt(val, out u32Val)))
                    {
                        LongAlgo = u32Val;
                    }

                    val = subKey.GetValue("ItemData");
                    if (val != null)
                    {
                        LongHash = val as byte[];
                    }
                }
            }
        }

        /// <summary>
        /// The base values go first; this override then adds the hash-specific ones. A null
        /// FriendlyName is written as an empty string.
        /// </summary>
        protected override void DumpAttribs(RegistryKey key)
        {
            base.DumpAttribs(key);
            key.SetValue("FriendlyName",FriendlyName!=null?FriendlyName:"",RegistryValueKind.String);
            key.SetValue("ItemSize", ItemSize, RegistryValueKind.QWord);
            key.SetValue("HashAlg", ShortAlgo, RegistryValueKind.DWord);
            key.SetValue("ItemData", ShortHash,RegistryValueKind.Binary);

            // CreateSubKey opens the subkey if it already exists, so rewriting a rule overwrites
            // the long pair in place.
            using (RegistryKey subKey = key.CreateSubKey("SHA256"))
            {
                if (subKey != null)
                {
                    subKey.SetValue("HashAlg", LongAlgo,RegistryValueKind.DWord);
                    subKey.SetValue("ItemData", LongHash,RegistryValueKind.Binary);
                }
            }
        }

        public override RuleDialog GetDialog()
        {
            return new HashRuleDialog() { Rule = this };
        }

        /// <summary>
        /// Raising "Name" after "FriendlyName" lets anything bound to the generic Name refresh when
        /// the friendly name is edited.
        /// </summary>
        protected override void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
            if (propertyName == "FriendlyName")
                NotifyPropertyChanged("Name");
        }

        /// <summary>
        /// One stream feeds both hashes. ComputeHash reads the stream to its end, so the Position
        /// reset before SHA256 is required; without it the second hash would cover zero remaining
        /// bytes.
        /// </summary>
        internal void CalcHashes(string filePath)
        {
            using (System.IO.FileStream fsSrc = System.IO.File.OpenRead(filePath))
            {
                // MD5
                ShortAlgo = 0x8003; // CALG_MD5
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    ShortHash = md5.ComputeHash(fsSrc);
                }

                // SHA256
                fsSrc.Position = 0;
                LongAlgo = 0x800C; // CALG_SHA256
                using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    LongHash = sha256.ComputeHash(fsSrc);
                }
            }
        }

        /// <summary>
        /// The friendly name holds the file name, an optional version line, the size in KB and the
        /// last write time as dd.MM.yyyy HH:mm:ss. The KB figure is Length/1024 + 1: a 1500-byte
        /// file gives 1 + 1 = 2, and an empty file gives 1. Key keeps the fresh Guid from the field
        /// initializer.
        /// </summary>
        internal static HashRule ForExe(string exeName)
        {
            HashRule ruleTemp = new HashRule();
            System.IO.FileInfo fiCur = new System.IO.FileInfo(exeName);
            System.Diagnostics.FileVersionInfo verCur = System.Diagnostics.FileVersionInfo.GetVersionInfo(exeName);

            string descr = fiCur.Name;
            if ((verCur != null) && (!String.IsNullOrWhiteSpace(verCur.FileVersion)))
                descr += "\r\nVersion " + verCur.FileVersion;
            ruleTemp.FriendlyName = String.Format("{0}\r\n{1} KB\r\n{2:dd.MM.yyyy  HH:mm:ss}",
                descr, (fiCur.Length / 1024) + 1,
                fiCur.LastWriteTime);
            ruleTemp.ItemSize = (UInt64)fiCur.Length;
            ruleTemp.CalcHashes(exeName);
            ruleTemp.Level = PolicyLevel.Unrestricted;
            ruleTemp.LastModified = DateTime.Now;
            return ruleTemp;
        }

        /// <summary>
        /// Disposing the Process object releases only the handle; the path string has already been
        /// passed to ForExe.
        /// </summary>
        internal static HashRule ForThisProcess()
        {
            using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
                return ForExe(process.MainModule.FileName);
        }

        /// <summary>
        /// This is a lazy iterator, so each file is read only when its rule is enumerated. Any
        /// failure to read a file surfaces at that point rather than at the call.
        /// </summary>
        public static IEnumerable<HashRule> Recommended()
        {
            HashRule ruleTemp = HashRule.ForThisProcess();
            ruleTemp.Description = "welnotro-Empfehlung";
            yield return ruleTemp;

            // The second rule points at dism\dismhost.exe inside the System folder.
            ruleTemp = HashRule.ForExe(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"dism\dismhost.exe"));
            ruleTemp.Description = "welnotro-Empfehlung";
            yield return ruleTemp;
        }
    }
}
