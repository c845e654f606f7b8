// Stand-in for the maker's B3.CatapultProjectKit, which can't be had: the project on disk, its
// targets, batch targets, destinations and the target output file, as the README describes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using B3.AppKit;
using B3.CommonInterfacesKit;
using B3.CoreKit;
using B3.PublishingKit;

namespace B3.CatapultProjectKit
{
  public static class CatapultProductConfiguration
  {
    public const string ProductTitle = "Jalrivel";
    public static readonly ReleaseStatus ProductReleaseStatus = ReleaseStatus.Shipped;
    public static readonly DateTime ApplicationReleaseDate = new DateTime(2026, 8, 1);
  }

  public static class SharedStrings
  {
    public const string Compiler = "Compiler";
    public const string Publisher = "Publisher";
  }

  /// <summary>The user's compiler settings: jalrivel/CompilerSettings.xml in the user's application
  /// data, &lt;CompilerSettings SaveLogOnBuild="true" /&gt;; off where unset.</summary>
  public class CompilerSettings
  {
    private static readonly CompilerSettings mShared = new CompilerSettings();

    private CompilerSettings()
    {
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "jalrivel", "CompilerSettings.xml");
      SaveLogOnBuild = File.Exists(path) && XmlFile.Load(new Url(path)).GetAttribute("SaveLogOnBuild") == "true";
    }

    public static CompilerSettings Shared { get { return mShared; } }
    public bool SaveLogOnBuild { get; private set; }
  }

  internal static class XmlFile
  {
    public static XmlElement Load(IUrl file)
    {
      XmlDocument document = new XmlDocument();
      document.Load(file.ToFileSystemPath());
      return document.DocumentElement;
    }

    public static string Text(this XmlElement e, string name, string defaultValue = "")
    {
      return e.HasAttribute(name) ? e.GetAttribute(name) : defaultValue;
    }

    public static bool Flag(this XmlElement e, string name, bool defaultValue = false)
    {
      return e.HasAttribute(name) ? XmlConvert.ToBoolean(e.GetAttribute(name)) : defaultValue;
    }

    public static T Choice<T>(this XmlElement e, string name, T defaultValue) where T : struct
    {
      return e.HasAttribute(name) ? (T)Enum.Parse(typeof(T), e.GetAttribute(name), true) : defaultValue;
    }
  }

  /// <summary>
  /// NAME.flprj (&lt;CatapultProject SourceControl="..." /&gt;) with Content/, Project/Targets/,
  /// Project/Destinations/, Project/Exports/, Project/Reports/, Project/Users/ and Output/ beside it.
  /// </summary>
  public class CatapultProject : IDisposable
  {
    public const string PackageExtension = "flprjzip";

    private XmlDocument mDocument;

    public ExecContext ExecContext { get; set; }
    public IContentAnalyzer ContentAnalyzer { get; set; }
    public Url SourceUrl { get; private set; }

    public IUrl ContentFolder { get { return SourceUrl.ToFolder().AddFolder("Content"); } }
    public IUrl TargetFolder { get { return SourceUrl.ToFolder().AddFolder("Project/Targets"); } }
    public IUrl DestinationFolder { get { return SourceUrl.ToFolder().AddFolder("Project/Destinations"); } }
    public IUrl ExportProjectFileFolder { get { return SourceUrl.ToFolder().AddFolder("Project/Exports"); } }
    public IUrl ReportsFolder { get { return SourceUrl.ToFolder().AddFolder("Project/Reports"); } }
    public IUrl UsersFolder { get { return SourceUrl.ToFolder().AddFolder("Project/Users"); } }
    public IUrl OutputFolder { get { return SourceUrl.ToFolder().AddFolder("Output"); } }
    public IUrl CurrentUserUrl { get { return UsersFolder.AddFile(Environment.UserName, "fluser"); } }

    public void Load(IUrl file)
    {
      SourceUrl = new Url(file.ToFileSystemPath());
      mDocument = XmlFile.Load(SourceUrl).OwnerDocument;
    }

    public void Save() { mDocument.Save(SourceUrl.ToFileSystemPath()); }

    public bool HasSourceControl() { return mDocument.DocumentElement.HasAttribute("SourceControl"); }
    public void RemoveSourceControl() { mDocument.DocumentElement.RemoveAttribute("SourceControl"); }

    public UrlList CollectCatapultFiles(IUrl folder, string pattern) { return FileSystem.Shared.CollectFiles(folder, pattern); }
    public UrlList CollectTargets() { return CollectCatapultFiles(TargetFolder, "*.fltar"); }
    public UrlList CollectDestinations() { return CollectCatapultFiles(DestinationFolder, "*.fldes"); }

    /// <summary>A target is named by its path below Project/Targets, without ".fltar".</summary>
    public IUrl GetTargetUrl(string name)
    {
      return TargetFolder.AddFile(name.EndsWith(".fltar", StringComparison.OrdinalIgnoreCase) ? name : name + ".fltar");
    }

    /// <summary>Null when the target file is missing or can't be read.</summary>
    public CatapultTargetFile LoadTarget(string name)
    {
      try { return new CatapultTargetFile(this, GetTargetUrl(name)); }
      catch (Exception) { return null; }
    }

    public IUrl GetBatchTargetUrl(string name)
    {
      return TargetFolder.AddFile(name.EndsWith(".flbat", StringComparison.OrdinalIgnoreCase) ? name : name + ".flbat");
    }

    public CatapultBatchTargetFile LoadBatchTarget(IUrl file) { return new CatapultBatchTargetFile(file); }

    /// <summary>Null when the destination file is missing or can't be read.</summary>
    public CatapultDestinationFile TryLoadDestination(IUrl file)
    {
      try { return new CatapultDestinationFile(file); }
      catch (Exception) { return null; }
    }

    public void Dispose() { }
  }

  /// <summary>
  /// NAME.fltar: &lt;CatapultTarget Type="HTML5" StartPage="Default.htm" IgnoreWarnings="10001"&gt;
  /// &lt;Destination Name="D.fldes" /&gt;&lt;/CatapultTarget&gt;. Its output goes to Output/NAME/, and
  /// Output/NAME.flout records the generated main page.
  /// </summary>
  public class CatapultTargetFile
  {
    private readonly XmlElement mRoot;

    internal CatapultTargetFile(CatapultProject project, IUrl file)
    {
      Project = project;
      SourceUrl = new Url(file.ToFileSystemPath());
      Name = SourceUrl.ToRelativeFileName(project.TargetFolder);
      mRoot = XmlFile.Load(SourceUrl);
    }

    public CatapultProject Project { get; private set; }
    public Url SourceUrl { get; private set; }
    public string Name { get; private set; }
    public string TargetType { get { return mRoot.Text("Type", "HTML5"); } }
    public string StartPage { get { return mRoot.Text("StartPage", "Default.htm"); } }
    public bool IsWebHelpMobile { get { return TargetType.Equals("WebHelpMobile", StringComparison.OrdinalIgnoreCase); } }
    public IUrl OutputFolder { get { return Project.OutputFolder.AddFolder(Name); } }
    internal IUrl OutputFileUrl { get { return Project.OutputFolder.AddFile(Name + ".flout"); } }

    public IEnumerable<int> IgnoredWarnings
    {
      get { return mRoot.Text("IgnoreWarnings").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse); }
    }

    public UrlList GetDestinations()
    {
      UrlList list = new UrlList();
      foreach (XmlElement e in mRoot.GetElementsByTagName("Destination"))
      {
        list.Add(Project.DestinationFolder.AddFile(e.GetAttribute("Name")));
      }
      return list;
    }

    public CatapultTargetOutputFile LoadOutputFile() { return new CatapultTargetOutputFile(OutputFileUrl); }

    /// <summary>Up to date when the generated output is newer than the project, the target and every
    /// content file.</summary>
    public bool ComputeUpToDate()
    {
      CatapultTargetOutputFile output = LoadOutputFile();
      if (output.GeneratedTarget == null || !output.GeneratedTarget.DoesFileExist())
      {
        return false;
      }
      DateTime built = File.GetLastWriteTimeUtc(OutputFileUrl.ToFileSystemPath());
      IEnumerable<IUrl> sources = FileSystem.Shared.CollectFiles(Project.ContentFolder, "*").Concat(new IUrl[] { SourceUrl, Project.SourceUrl });
      return sources.All(s => File.GetLastWriteTimeUtc(s.ToFileSystemPath()) <= built);
    }
  }

  /// <summary>&lt;CatapultTargetOutput GeneratedTarget="main page path" /&gt;.</summary>
  public class CatapultTargetOutputFile
  {
    public CatapultTargetOutputFile(IUrl file)
    {
      if (file.DoesFileExist())
      {
        string generated = XmlFile.Load(file).Text("GeneratedTarget");
        GeneratedTarget = generated.Length > 0 ? new Url(generated) : null;
      }
    }

    public IUrl GeneratedTarget { get; private set; }

    public static void Write(IUrl file, IUrl generatedTarget)
    {
      XmlDocument document = new XmlDocument();
      XmlElement root = (XmlElement)document.AppendChild(document.CreateElement("CatapultTargetOutput"));
      root.SetAttribute("GeneratedTarget", generatedTarget.ToFileSystemPath());
      document.Save(file.ToFileSystemPath());
    }
  }

  /// <summary>A target to process; one made from a name builds and does not publish.</summary>
  public class ProcessTarget
  {
    public ProcessTarget(string name)
    {
      Name = name;
      Build = true;
    }

    public string Name { get; private set; }
    public string ParentTarget { get; set; }
    public bool Build { get; set; }
    public bool Publish { get; set; }
    public bool HasBuilt { get; set; }
    public bool HasPublished { get; set; }
    public DateTime LastBuilt { get; set; }
    public DateTime LastPublished { get; set; }
  }

  /// <summary>NAME.flbat: &lt;CatapultBatchTarget&gt;&lt;Target Name="T" Build="true" Publish="false" /&gt;
  /// ...&lt;/CatapultBatchTarget&gt;.</summary>
  public class CatapultBatchTargetFile
  {
    public CatapultBatchTargetFile(IUrl file)
    {
      Targets = new List<ProcessTarget>();
      foreach (XmlElement e in XmlFile.Load(file).GetElementsByTagName("Target"))
      {
        ProcessTarget target = new ProcessTarget(e.GetAttribute("Name"));
        target.Build = e.Flag("Build", true);
        target.Publish = e.Flag("Publish");
        Targets.Add(target);
      }
    }

    public List<ProcessTarget> Targets { get; private set; }
  }

  /// <summary>
  /// NAME.fldes: &lt;CatapultDestination PublishType="FileSystem|Ftp|Ftps|Sftp" Host="" Port="0"
  /// Directory="" AnonymousLogin="false" PublishChangedOnly="false" RemoveStaleFiles="false"
  /// UploadLogFile="false" ConnectionMode="Passive|Active"&gt;&lt;Setting Name="Timeout" Value="30" /&gt;
  /// &lt;/CatapultDestination&gt;. Its credentials are kept in Project/Users/NAME.flreg.
  /// </summary>
  public class CatapultDestinationFile
  {
    private readonly XmlElement mRoot;

    public CatapultDestinationFile(IUrl file)
    {
      SourceUrl = new Url(file.ToFileSystemPath());
      mRoot = XmlFile.Load(SourceUrl);
      PublishType = mRoot.Choice("PublishType", PublishMethod.FileSystem);
      ConnectionMode = mRoot.Choice("ConnectionMode", ConnectionMode.Passive);
      Port = XmlConvert.ToInt32(mRoot.Text("Port", "0"));
      AnonymousLogin = mRoot.Flag("AnonymousLogin");
      PublishChangedOnly = mRoot.Flag("PublishChangedOnly");
      RemoveStaleFiles = mRoot.Flag("RemoveStaleFiles");
      UploadLogFile = mRoot.Flag("UploadLogFile");
    }

    public Url SourceUrl { get; private set; }
    public PublishMethod PublishType { get; private set; }
    public ConnectionMode ConnectionMode { get; private set; }
    public string Host { get { return mRoot.Text("Host"); } }
    public string Directory { get { return mRoot.Text("Directory"); } }
    public int Port { get; private set; }
    public bool AnonymousLogin { get; private set; }
    public bool PublishChangedOnly { get; private set; }
    public bool RemoveStaleFiles { get; private set; }
    public bool UploadLogFile { get; private set; }

    public Registry GetDestinationRegistry()
    {
      IUrl project = SourceUrl.ToFolder().AddFolder("..");
      return new Registry(project.AddFolder("Users").AddFile(Path.GetFileNameWithoutExtension(SourceUrl.Name), "flreg"));
    }

    public Dictionary<string, string> GetSettings()
    {
      Dictionary<string, string> settings = new Dictionary<string, string>();
      foreach (XmlElement e in mRoot.GetElementsByTagName("Setting"))
      {
        settings[e.GetAttribute("Name")] = e.GetAttribute("Value");
      }
      return settings;
    }
  }
}
