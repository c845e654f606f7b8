// Stand-in for the export part of the maker's B3.CatapultProjectKit, which can't be had: the export
// project file and a plain export engine that still computes from the project (it copies what the
// options select and, for a project export, packs the copy through the package creator).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using B3.CommonInterfacesKit;
using B3.CoreKit;

namespace B3.CatapultProjectKit
{
  public enum ExportOutputType { CatapultProject, Template }

  public enum ExportProjectType { EntireProject, Xhtml, XhtmlConditional, FileTags, FilesToFolder }

  public delegate void InitializePackageController(CatapultProject project, IFilePackageCreator creator);

  public class ExportProjectOptions
  {
    public ExportOutputType ExportType;
    public ExportProjectType DestinationType;
    public string DestinationName;
    public string DestinationPath;
    public string TemplateName;
    public IUrl TemplateFolder;
    public IUrl TargetPath;
    public string ConditionTagExpression;
    public string FileTagExpression;
    public UrlList SelectedContentFiles = new UrlList();
    public UrlList SelectedProjectFiles = new UrlList();
  }

  /// <summary>
  /// NAME.flexp in Project/Exports: &lt;CatapultExportProject ExportType="CatapultProject|Template"
  /// DestinationType="EntireProject|Xhtml|XhtmlConditional|FileTags|FilesToFolder" DestinationName=""
  /// DestinationPath="" TemplateName="" TemplateFolder="" TargetPath="" ConditionTagExpression=""
  /// FileTagExpression=""&gt;&lt;ContentFile Path="" /&gt;&lt;ProjectFile Path="" /&gt;&lt;/CatapultExportProject&gt;.
  /// Paths are relative to the project's folder when a project is given.
  /// </summary>
  public class CatapultExportProjectFile
  {
    public const string FilePatterns = "*.flexp";

    private readonly CatapultProject mProject;
    private string mText;

    public CatapultExportProjectFile(CatapultProject project)
    {
      mProject = project;
    }

    public void Load(IUrl file)
    {
      mText = File.ReadAllText(file.ToFileSystemPath());
    }

    /// <summary>Throws when the file is no export project file.</summary>
    public ExportProjectOptions CreateOptions()
    {
      XmlDocument document = new XmlDocument();
      document.LoadXml(mText);
      XmlElement root = document.DocumentElement;
      if (root.Name != "CatapultExportProject")
      {
        throw new FormatException("Not an export project file: " + root.Name);
      }

      ExportProjectOptions options = new ExportProjectOptions();
      options.ExportType = root.Choice("ExportType", ExportOutputType.CatapultProject);
      options.DestinationType = root.Choice("DestinationType", ExportProjectType.EntireProject);
      options.DestinationName = root.Text("DestinationName");
      options.DestinationPath = Resolve(root.Text("DestinationPath"));
      options.TemplateName = root.Text("TemplateName");
      options.TemplateFolder = new Url(Resolve(root.Text("TemplateFolder")));
      options.TargetPath = new Url(Resolve(root.Text("TargetPath")));
      options.ConditionTagExpression = root.Text("ConditionTagExpression");
      options.FileTagExpression = root.Text("FileTagExpression");
      foreach (XmlElement e in root.GetElementsByTagName("ContentFile"))
      {
        options.SelectedContentFiles.Add(new Url(Resolve(e.GetAttribute("Path"))));
      }
      foreach (XmlElement e in root.GetElementsByTagName("ProjectFile"))
      {
        options.SelectedProjectFiles.Add(new Url(Resolve(e.GetAttribute("Path"))));
      }
      return options;
    }

    private string Resolve(string path)
    {
      return mProject == null || path.Length == 0 ? path : Path.Combine(mProject.SourceUrl.ToFolder().ToFileSystemPath(), path);
    }
  }

  public static class ExportProjectController
  {
    /// <summary>
    /// Copies the project's files (Output/ left out) that the options select into
    /// DestinationPath/DestinationName, or TemplateFolder/TemplateName for a template: all of them,
    /// only the target at TargetPath among the targets, only the content whose condition tags or
    /// file tags match the expression, or the selected files. A project export that holds the project
    /// file is then packed into DestinationPath/DestinationName.flprjzip.
    /// </summary>
    public static bool ProcessExportProjectOptions(ExportProjectOptions options, CatapultProject project, object owner, IFilePackageCreator creator, InitializePackageController initializeCreator, ExecContext context)
    {
      IUrl root = project.SourceUrl.ToFolder();
      bool template = options.ExportType == ExportOutputType.Template;
      string destination = template
        ? Path.Combine(options.TemplateFolder.ToFileSystemPath(), options.TemplateName)
        : Path.Combine(options.DestinationPath, options.DestinationName);

      IEnumerable<IUrl> files;
      if (options.DestinationType == ExportProjectType.FilesToFolder)
      {
        files = options.SelectedContentFiles.Concat(options.SelectedProjectFiles);
      }
      else
      {
        string output = project.OutputFolder.ToFileSystemPath() + "/";
        files = FileSystem.Shared.CollectFiles(root, "*").Where(f => !f.ToFileSystemPath().StartsWith(output));
        if (options.DestinationType == ExportProjectType.Xhtml)
        {
          files = files.Where(f => !f.HasExtensionIn("fltar") || f.Equals(options.TargetPath));
        }
        else if (options.DestinationType != ExportProjectType.EntireProject)
        {
          IContentAnalyzer analyzer = project.ContentAnalyzer;
          if (analyzer == null)
          {
            context.LogException("Export failed: no content analyzer is loaded.");
            return false;
          }
          bool conditional = options.DestinationType == ExportProjectType.XhtmlConditional;
          string[] wanted = (conditional ? options.ConditionTagExpression : options.FileTagExpression).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
          string content = project.ContentFolder.ToFileSystemPath() + "/";
          files = files.Where(f => !f.ToFileSystemPath().StartsWith(content)
            || (conditional ? analyzer.GetConditionTags(f) : analyzer.GetFileTags(f)).Intersect(wanted, StringComparer.OrdinalIgnoreCase).Any()).ToList();
        }
      }

      IUrl projectCopy = null;
      foreach (IUrl file in files)
      {
        string relative = file.ToRelative(root).ToString();
        string target = Path.Combine(destination, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file.ToFileSystemPath(), target, true);
        context.LogLine("Output", "Exported " + relative);
        if (file.Equals(project.SourceUrl))
        {
          projectCopy = new Url(target);
        }
      }

      if (!template && options.ExportType == ExportOutputType.CatapultProject && creator != null && projectCopy != null)
      {
        using (CatapultProject copy = new CatapultProject())
        {
          copy.Load(projectCopy);
          if (initializeCreator != null)
          {
            initializeCreator(copy, creator);
          }
        }
        Url package = new Url(destination + "." + CatapultProject.PackageExtension);
        creator.CreatePackage(package);
        context.LogLine("Output", "Packed " + package.ToFileSystemPath());
      }
      return true;
    }
  }
}
