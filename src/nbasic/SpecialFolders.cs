/*
 * Exposes members of Environment.SpecialFolder as constants of a static class, each equal to the
 * enum member it is named after except MyDocuments, and resolves a folder to its path through
 * Environment.GetFolderPath.
 */
using System;

namespace nbasic {
  static public class SpecialFolders {
    /// <summary>
    /// Being const, these values are copied into any assembly that references them when that
    /// assembly is compiled.
    /// </summary>
    public const Environment.SpecialFolder ApplicationData = Environment.SpecialFolder.ApplicationData;
    public const Environment.SpecialFolder CommonApplicationData = Environment.SpecialFolder.CommonApplicationData;
    public const Environment.SpecialFolder CommonProgramFiles = Environment.SpecialFolder.CommonProgramFiles;
    public const Environment.SpecialFolder Cookies = Environment.SpecialFolder.Cookies;
    public const Environment.SpecialFolder Desktop = Environment.SpecialFolder.Desktop;
    public const Environment.SpecialFolder DesktopDirectory = Environment.SpecialFolder.DesktopDirectory;
    public const Environment.SpecialFolder Favorites = Environment.SpecialFolder.Favorites;
    public const Environment.SpecialFolder History = Environment.SpecialFolder.History;
    public const Environment.SpecialFolder InternetCache = Environment.SpecialFolder.InternetCache;
    public const Environment.SpecialFolder LocalApplicationData = Environment.SpecialFolder.LocalApplicationData;
    public const Environment.SpecialFolder MyComputer = Environment.SpecialFolder.MyComputer;
    /// <summary>
    /// MyDocuments is another name for Personal, so both resolve to the same folder.
    /// </summary>
    public const Environment.SpecialFolder MyDocuments = Environment.SpecialFolder.Personal;
    public const Environment.SpecialFolder MyMusic = Environment.SpecialFolder.MyMusic;
    public const Environment.SpecialFolder MyPictures = Environment.SpecialFolder.MyPictures;
    public const Environment.SpecialFolder Personal = Environment.SpecialFolder.Personal;
    public const Environment.SpecialFolder ProgramFiles = Environment.SpecialFolder.ProgramFiles;
    public const Environment.SpecialFolder Programs = Environment.SpecialFolder.Programs;
    public const Environment.SpecialFolder Recent = Environment.SpecialFolder.Recent;
    public const Environment.SpecialFolder SendTo = Environment.SpecialFolder.SendTo;
    public const Environment.SpecialFolder StartMenu = Environment.SpecialFolder.StartMenu;
    public const Environment.SpecialFolder Startup = Environment.SpecialFolder.Startup;
    /// <summary>
    /// Within this class the simple name System now refers to this constant, so code here naming
    /// the System namespace would need the global:: qualifier.
    /// </summary>
    public const Environment.SpecialFolder System = Environment.SpecialFolder.System;
    public const Environment.SpecialFolder Templates = Environment.SpecialFolder.Templates;

    /// <summary>取得するフォルダの SpecialFolder を指定して、フォルダへのフルパスを取得します。</summary>
    /// <param name="folder">取得するフォルダの SpecialFolder</param>
    /// <returns>指定したフォルダへのフルパス。物理パスに対応していない場合は空の文字列。</returns>
    public static string Get(Environment.SpecialFolder folder) {
      // Get accepts any SpecialFolder value, not only the ones listed above, and returns whatever
      // GetFolderPath reports for it.
      return Environment.GetFolderPath(folder);
    }
  }
}
