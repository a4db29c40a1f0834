/*
 * Tests for the policy model. They cover building a hash rule from a file on disk, and the rule
 * that a restrictive default level needs unrestricted rules for the Windows and program-files
 * folders. They also check that rule edits set the policy's modified flag, and what a failed
 * integer conversion returns.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Restrictor.Model;
using Xunit;

namespace Restrictor.Tests
{
  public class PolicyTests
  {
    [Fact]
    public void HashRuleForExeDescribesAndHashesTheFile()
    {
      string file = Path.GetTempFileName();
      try
      {
        // A fixed seed gives the same 3000 bytes on every run, and the expected friendly name
        // shows that size as "3 KB".
        byte[] content = new byte[3000];
        new Random(1).NextBytes(content);
        File.WriteAllBytes(file, content);

        HashRule rule = HashRule.ForExe(file);

        var info = new FileInfo(file);
        // The friendly name is three CRLF-separated lines: the file name, the size, and the last
        // write time with two spaces between date and time.
        Assert.Equal(new[] { info.Name, "3 KB", info.LastWriteTime.ToString("dd.MM.yyyy  HH:mm:ss") },
          rule.FriendlyName.Split(new[] { "\r\n" }, StringSplitOptions.None));
        Assert.Equal(3000UL, rule.ItemSize);
        Assert.Equal(0x8003U, rule.ShortAlgo);
        Assert.Equal(MD5.HashData(content), rule.ShortHash);
        Assert.Equal(0x800CU, rule.LongAlgo);
        Assert.Equal(SHA256.HashData(content), rule.LongHash);
        Assert.Equal(PolicyLevel.Unrestricted, rule.Level);
      }
      finally
      {
        File.Delete(file);
      }
    }

    static PathRule Unrestricted(string path, bool expand = false)
    {
      return new PathRule { Path = path, PathIsExpand = expand, Level = PolicyLevel.Unrestricted };
    }

    [Fact]
    public void CheckPlausibilityRequiresUnrestrictedWindowsFolders()
    {
      string[] folders = {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
      };
      var policy = new SRPolicy();
      // A new policy passes the check, but a Restricted default fails it and lists the three
      // special folders in this order.
      Assert.True(policy.CheckPlausibility());

      policy.DefaultLevel = PolicyLevel.Restricted;
      Assert.False(policy.CheckPlausibility());
      Assert.Equal(folders, policy.ConflictingFolders);

      // ProgramW6432Dir is skipped before its registry path is expanded
      policy.Rules.Add(Unrestricted(@"%HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\ProgramW6432Dir%", true));
      Assert.False(policy.CheckPlausibility());

      // An expandable path may also name an environment variable, alone or with a subfolder
      policy.Rules.Add(Unrestricted("%SystemRoot%", true));
      Assert.False(policy.CheckPlausibility());
      Environment.SetEnvironmentVariable("RESTRICTOR_TEST", @"C:\Daten");
      // Expansion replaces only the variable and keeps the trailing subfolder; the variable stays
      // set for the rest of the process.
      Assert.Equal(@"C:\Daten\Tools", Unrestricted(@"%RESTRICTOR_TEST%\Tools", true).GetAbsolutePath());

      // Distinct skips a second rule when two special folders resolve to the same path.
      foreach (string folder in folders.Distinct())
        policy.Rules.Add(Unrestricted(folder));
      Assert.True(policy.CheckPlausibility());
      Assert.Empty(policy.ConflictingFolders);
    }

    [Fact]
    public void RuleChangesMarkThePolicyModified()
    {
      var policy = new SRPolicy();
      var rule = Unrestricted(@"C:\Tools");
      // Clearing the flag first means each assertion sees only the change made just before it.
      policy.IsModified = false;
      policy.Rules.Add(rule);
      Assert.True(policy.IsModified);

      policy.IsModified = false;
      rule.Level = PolicyLevel.Restricted;
      Assert.True(policy.IsModified);

      // ResetToDefaults, ResetToRecommendations and an import hand in a filled collection
      var handedIn = Unrestricted(@"C:\Daten");
      // The edit to handedIn shows that assigning a filled collection must also track the rules
      // already in it.
      policy.Rules = new ObservableCollection<Rule> { handedIn };
      policy.IsModified = false;
      handedIn.Level = PolicyLevel.Restricted;
      Assert.True(policy.IsModified);
    }

    [Fact]
    public void SafeConvertGivesTheErrorValueOnFailure()
    {
      // GetInt returns false and sets val to the supplied error value, here 7, when the text is no
      // number.
      Assert.False(SafeConvert.GetInt("keine Zahl", out int val, 7));
      Assert.Equal(7, val);
    }
  }
}
