// Stand-in for the maker's B3.FilePackageKit plug-in, which can't be had: it packs a project into
// a zip package. The program loads it by reflection from its own folder.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

using B3.CommonInterfacesKit;
using B3.CoreKit;

namespace B3.FilePackageKit
{
  public class FilePackageCreator : IFilePackageCreator
  {
    private readonly List<string> mRootFolders = new List<string>();
    private readonly Dictionary<IUrl, IUrl> mCopyFiles = new Dictionary<IUrl, IUrl>();

    public IUrl SourceUrl { get; set; }
    public IUrl OriginalUrl { get; set; }
    public string PackageFileType { get; set; }
    public string PackageExtension { get; set; }
    public string ExcludeFilesPattern { get; set; }
    public List<string> RootFolders { get { return mRootFolders; } }
    public Dictionary<IUrl, IUrl> CopyFiles { get { return mCopyFiles; } }

    public void CreatePackage(IUrl packageFile)
    {
      IUrl root = SourceUrl.ToFolder();
      string path = packageFile.ToFileSystemPath();
      Regex exclude = new Regex("^" + Regex.Escape(ExcludeFilesPattern ?? "").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
      File.Delete(path);
      using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
      {
        zip.CreateEntryFromFile(SourceUrl.ToFileSystemPath(), SourceUrl.Name);
        foreach (string folder in mRootFolders)
        {
          foreach (IUrl file in FileSystem.Shared.CollectFiles(root.AddFolder(folder), "*"))
          {
            if (!exclude.IsMatch(file.Name))
            {
              zip.CreateEntryFromFile(file.ToFileSystemPath(), file.ToRelative(root).ToString());
            }
          }
        }
        foreach (KeyValuePair<IUrl, IUrl> copy in mCopyFiles)
        {
          Url source = new Url(root, copy.Key.ToString());
          if (source.DoesFileExist())
          {
            zip.CreateEntryFromFile(source.ToFileSystemPath(), copy.Value.ToString());
          }
        }
      }
    }
  }
}
