/*
 * Wraps a file extension together with the shell's type description and small icon, both looked up
 * once through SHGetFileInfo. The public constructor and the deserialization constructor both call
 * GetFileDescription, so only the extension is serialized and the description and icon are rebuilt
 * when an object is loaded. Defaults and Recommended walk a fixed extension list and create new
 * FileType objects on every enumeration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Restrictor.Model
{
  [Serializable]
  public class FileType : ISerializable
  {

    private static string[] _defaultExtensions = {
        "ADE", "ADP", "BAS", "BAT", "CHM", "CMD", "COM", "CPL", "CRT", "EXE",
        "HLP", "HTA", "INF", "INS", "ISP", "LNK", "MDB", "MDE", "MSC", "MSI",
        "MSP", "MST", "OCX", "PCD", "PIF", "REG", "SCR", "SHS", "URL", "VB", "WSC"
    };

    // DLL import declarations
    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
      ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool DestroyIcon(IntPtr hIcon);

    public static IEnumerable<FileType> Defaults
    {
      get
      {
        foreach (var extension in _defaultExtensions)
          yield return new FileType(extension);
      }
    }

    public static IEnumerable<FileType> Recommended
    {
      get
      {
        foreach (var extension in _defaultExtensions)
        {
          // Recommended yields the same list as Defaults but skips LNK.
          if (extension == "LNK")
            continue;
          yield return new FileType(extension);
        }
      }
    }

    public FileType(string extension)
    {
      Extension = extension;
      System.Windows.Media.ImageSource icon;
      Description = GetFileDescription(extension, out icon);
      Icon = icon;
    }

    public string Extension { get; private set; }

    public string Description { get; private set; }

    public ImageSource Icon { get; private set; }

    private static string GetFileDescription(string extension, out ImageSource icon)
    {
      SHFILEINFO shinfo = new SHFILEINFO();
      // Builds a dummy file name, so "EXE" becomes "foo.EXE" and ".exe" becomes "foo.exe"; because
      // SHGFI_USEFILEATTRIBUTES is set, no such file needs to exist. An empty extension makes
      // extension[0] throw.
      string path = "foo" + (extension[0] == '.' ? "" : ".") + extension;

      const uint SHGFI_SMALLICON = 0x1; // Return small icon
      const uint SHGFI_ICON = 0x100; // Return icon
      const uint SHGFI_TYPENAME = 0x400; // Return description
      const uint SHGFI_USEFILEATTRIBUTES = 0x00000010; // Don't check existence

      IntPtr retVal = SHGetFileInfo(path, 128, ref shinfo, (uint) Marshal.SizeOf(shinfo),
        SHGFI_SMALLICON | SHGFI_ICON | SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES);

      // When the shell lookup fails, the method returns the extension followed by "-Datei" and
      // sets no icon.
      if (retVal == IntPtr.Zero)
      {
        icon = null;
        return extension + "-Datei";
      }

      if (shinfo.hIcon == IntPtr.Zero)
        icon = null;
      else
      {
        // Copies the icon into a WPF BitmapSource so that the native HICON can be destroyed right
        // afterwards, since SHGFI_ICON makes the caller own that handle.
        icon = Imaging.CreateBitmapSourceFromHIcon(shinfo.hIcon, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        DestroyIcon(shinfo.hIcon); // Cleanup
      }
      return shinfo.szTypeName;
    }

    #region ISerializable

    /// <summary>
    /// Only Extension is stored, because the description and icon come from the current machine's
    /// shell and are recomputed on load.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("Extension", Extension);
    }

    protected FileType(SerializationInfo info, StreamingContext context)
    {
      Extension = info.GetString("Extension");
      System.Windows.Media.ImageSource icon;
      Description = GetFileDescription(Extension, out icon);
      Icon = icon;
    }

    #endregion ISerializable

    /// <summary>
    /// The sequential layout and the fixed string sizes of 260 and 80 must match the native
    /// structure, so that Marshal.SizeOf passes the right cbFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFILEINFO
    {
      public IntPtr hIcon;
      public int iIcon;
      public uint dwAttributes;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string szDisplayName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
      public string szTypeName;
    }
  }
}
