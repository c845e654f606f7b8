// Stand-in for the maker's B3.CoreKit, which can't be had: paths (Url), the file system, the
// credential registry, the string tables and the run's log and progress context (ExecContext).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace B3.CoreKit
{
  public interface IUrl
  {
    string Name { get; }
    bool IsEmpty { get; }
    string ToFileSystemPath();
    IUrl ToRelative(IUrl folder);
    string ToRelativeFileName(IUrl folder);
    bool DoesFileExist();
    string GetFileName();
    IUrl ToFolder();
    IUrl AddFolder(string name);
    IUrl AddFile(string name);
    IUrl AddFile(string name, string extension);
    bool HasExtensionIn(params string[] extensions);
  }

  /// <summary>
  /// A file or folder path, absolute or relative, with '/' separators. "app:" names a file in the
  /// program's own folder. Two urls are equal when they resolve to the same path.
  /// </summary>
  public class Url : IUrl
  {
    private readonly string mPath;
    private readonly bool mIsFolder;

    public Url(string path) : this(path, false) { }

    public Url(IUrl folder, string path)
      : this(folder == null || Path.IsPathRooted(path) ? path : Path.Combine(folder.ToFileSystemPath(), path), false) { }

    private Url(string path, bool isFolder)
    {
      path = (path ?? "").Replace('\\', '/');
      if (path.StartsWith("app:"))
      {
        path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Substring(4)).Replace('\\', '/');
      }
      mPath = path.Length > 1 ? path.TrimEnd('/') : path;
      mIsFolder = isFolder;
    }

    public string Name { get { return Path.GetFileName(mPath); } }
    public bool IsEmpty { get { return mPath.Length == 0; } }

    public string ToFileSystemPath()
    {
      return IsEmpty ? "" : Path.GetFullPath(mPath);
    }

    public IUrl ToRelative(IUrl folder)
    {
      string from = folder.ToFileSystemPath().TrimEnd('/') + "/";
      string to = ToFileSystemPath();
      string up = "";
      while (!to.StartsWith(from) && from.Length > 1)
      {
        from = from.Substring(0, from.TrimEnd('/').LastIndexOf('/') + 1);
        up += "../";
      }
      return new Url(up + to.Substring(Math.Min(from.Length, to.Length)), mIsFolder);
    }

    public string ToRelativeFileName(IUrl folder)
    {
      string relative = ToRelative(folder).ToString();
      return relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
    }

    public bool DoesFileExist() { return !IsEmpty && File.Exists(ToFileSystemPath()); }
    /// <summary>The file name without its extension.</summary>
    public string GetFileName() { return Path.GetFileNameWithoutExtension(mPath); }

    public IUrl ToFolder()
    {
      return mIsFolder ? this : new Url(Path.GetDirectoryName(ToFileSystemPath()), true);
    }

    public IUrl AddFolder(string name) { return new Url(mPath + "/" + name, true); }
    public IUrl AddFile(string name) { return new Url(mPath + "/" + name, false); }
    public IUrl AddFile(string name, string extension) { return AddFile(name + "." + extension); }

    public bool HasExtensionIn(params string[] extensions)
    {
      string ext = Path.GetExtension(mPath).TrimStart('.');
      return extensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A new file name in the temporary folder; the file is made by its first write.</summary>
    public static Url GenerateTemporary(string prefix, string extension)
    {
      return new Url(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + "." + extension));
    }

    public static IUrl GenerateTemporaryDirectory()
    {
      string path = Path.Combine(Path.GetTempPath(), "B3_" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return new Url(path, true);
    }

    public override bool Equals(object obj)
    {
      IUrl other = obj as IUrl;
      return other != null && other.ToFileSystemPath() == ToFileSystemPath();
    }

    public override int GetHashCode() { return ToFileSystemPath().GetHashCode(); }
    public override string ToString() { return mPath; }
  }

  public class UrlList : List<IUrl> { }

  public enum FileCopy { Overwrite, SkipExisting }

  public interface IControlProvider { }

  public class FileSystem : IControlProvider
  {
    public static FileSystem Shared = new FileSystem();

    public static string MakeAbsoluteLocalPath(string path)
    {
      return Path.GetFullPath(path.Replace('\\', '/'));
    }

    public static bool DoesFileExist(IUrl url) { return url.DoesFileExist(); }

    /// <summary>The files below the folder, in every subfolder, that match the pattern.</summary>
    public UrlList CollectFiles(IUrl folder, string pattern)
    {
      UrlList list = new UrlList();
      string path = folder.ToFileSystemPath();
      if (Directory.Exists(path))
      {
        string[] files = Directory.GetFiles(path, pattern, SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        list.AddRange(files.Select(f => (IUrl)new Url(f)));
      }
      return list;
    }

    public string TryReadStringFromDisk(IUrl file)
    {
      try { return File.ReadAllText(file.ToFileSystemPath()); }
      catch (Exception) { return null; }
    }

    public bool TryDeleteFile(IUrl file)
    {
      try { File.Delete(file.ToFileSystemPath()); return true; }
      catch (Exception) { return false; }
    }

    public bool TryCopyContents(FileCopy mode, IUrl source, IUrl destination, string pattern)
    {
      try
      {
        foreach (IUrl file in CollectFiles(source, pattern))
        {
          string target = Path.Combine(destination.ToFileSystemPath(), file.ToRelative(source).ToString());
          if (mode == FileCopy.SkipExisting && File.Exists(target))
          {
            continue;
          }
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          File.Copy(file.ToFileSystemPath(), target, true);
        }
        return true;
      }
      catch (Exception) { return false; }
    }
  }

  /// <summary>
  /// An XML file of named folders holding named string values:
  /// &lt;Registry&gt;&lt;Folder Name="F"&gt;&lt;Value Name="N"&gt;text&lt;/Value&gt;&lt;/Folder&gt;&lt;/Registry&gt;.
  /// A missing file is an empty registry.
  /// </summary>
  public class Registry : IDisposable
  {
    private readonly XmlDocument mDocument = new XmlDocument();

    public Registry(IUrl file)
    {
      if (file.DoesFileExist())
      {
        mDocument.Load(file.ToFileSystemPath());
      }
    }

    public Dictionary<string, string> GetValues(string folder)
    {
      Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (mDocument.DocumentElement != null)
      {
        foreach (XmlElement f in mDocument.DocumentElement.GetElementsByTagName("Folder"))
        {
          if (f.GetAttribute("Name") == folder)
          {
            foreach (XmlElement v in f.GetElementsByTagName("Value"))
            {
              values[v.GetAttribute("Name")] = v.InnerText;
            }
          }
        }
      }
      return values;
    }

    public void Dispose() { }
  }

  /// <summary>No SharePoint component exists here, so none is loaded.</summary>
  public static class ComponentLoader
  {
    public static IControlProvider TryLoadSharePointFileSystem() { return null; }
  }

  public class StringList : List<string> { }

  /// <summary>No string tables exist here: every lookup returns the text it was given.</summary>
  public abstract class StringManager
  {
    public static string Get(Type owner, int id, string s) { return s; }
    public static string Get(StringList langs, Type owner, int id, string s) { return s; }
    public static string GetSL(Type owner, int id, string s) { return s; }
  }

  public class LogEntry
  {
    public int ErrorID = -1;
    public string Target;
    public string Message;
    public string LongMessage;
    public string Subsystem;
    public string File;
    public int LineIndex;
    public int CharIndex;
  }

  /// <summary>Error IDs that a compiler counts as ignored warnings instead of logging them.</summary>
  public class LogOptions
  {
    public List<int> IgnoredWarnings = new List<int>();
  }

  /// <summary>
  /// The run's log and progress: log calls and progress calls raise the events that the program
  /// and the console listen to. Warnings are raised under the tab "Warnings", errors "Errors".
  /// </summary>
  public class ExecContext
  {
    public delegate void LogLineDelegate(string tab, string message);
    public delegate void LogEntryDelegate2(string tab, LogEntry e);
    public delegate void IncProgressDelegate(int d);
    public delegate void SetProgressDelegate(int v, int max);

    public event LogLineDelegate LogLineEvent;
    public event LogEntryDelegate2 LogEntryEvent2;
    public event IncProgressDelegate IncProgressEvent;
    public event IncProgressDelegate IncProgress2Event;
    public event SetProgressDelegate SetProgressEvent;
    public event SetProgressDelegate SetProgress2Event;

    public bool DisableExceptions { get; set; }
    public LogOptions LogOptions { get; set; }

    public void LogLine(string tab, string message)
    {
      if (LogLineEvent != null) LogLineEvent(tab, message);
    }

    public void LogWarning(LogEntry e)
    {
      if (LogEntryEvent2 != null) LogEntryEvent2("Warnings", e);
    }

    public void LogException(LogEntry e)
    {
      if (LogEntryEvent2 != null) LogEntryEvent2("Errors", e);
    }

    public void LogException(string message)
    {
      LogException(new LogEntry { Message = message, LongMessage = message });
    }

    public void IncProgress(int d) { if (IncProgressEvent != null) IncProgressEvent(d); }
    public void IncProgress2(int d) { if (IncProgress2Event != null) IncProgress2Event(d); }
    public void SetProgress(int v, int max) { if (SetProgressEvent != null) SetProgressEvent(v, max); }
    public void SetProgress2(int v, int max) { if (SetProgress2Event != null) SetProgress2Event(v, max); }
  }
}
