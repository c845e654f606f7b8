// Stand-in for the maker's B3.ContentAnalyzerKit plug-in, which can't be had: it reads the tags of
// a project's content files, the attributes data-conditions="A,B" and data-filetags="C" of their
// markup. The program loads it by reflection from its own folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using B3.CatapultProjectKit;
using B3.CommonInterfacesKit;
using B3.CoreKit;

namespace B3.ContentAnalyzerKit
{
  public class ContentAnalyzer : IContentAnalyzer
  {
    private readonly Dictionary<string, string[]> mConditions = new Dictionary<string, string[]>();
    private readonly Dictionary<string, string[]> mFileTags = new Dictionary<string, string[]>();
    private CatapultProject mProject;

    public ExecContext ExecContext { get; set; }

    public void AttachProject(CatapultProject project)
    {
      mProject = project;
    }

    public void Connect()
    {
      UrlList files = FileSystem.Shared.CollectFiles(mProject.ContentFolder, "*");
      foreach (IUrl file in files.Where(f => f.HasExtensionIn("htm", "html", "xml", "flsnp")))
      {
        string text = FileSystem.Shared.TryReadStringFromDisk(file) ?? "";
        mConditions[file.ToFileSystemPath()] = Tags(text, "data-conditions");
        mFileTags[file.ToFileSystemPath()] = Tags(text, "data-filetags");
      }
      ExecContext.LogLine("Output", String.Format("Content analyzer read {0} files.", files.Count));
    }

    private static string[] Tags(string text, string attribute)
    {
      Match m = Regex.Match(text, attribute + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
      return m.Groups[1].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public string[] GetConditionTags(IUrl file) { return Lookup(mConditions, file); }
    public string[] GetFileTags(IUrl file) { return Lookup(mFileTags, file); }

    private static string[] Lookup(Dictionary<string, string[]> tags, IUrl file)
    {
      string[] found;
      return tags.TryGetValue(file.ToFileSystemPath(), out found) ? found : new string[0];
    }
  }
}
