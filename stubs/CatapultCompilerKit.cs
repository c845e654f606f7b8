// Plain stand-in for the maker's B3.CatapultCompilerKit and its compiler engine, which can't be
// had. It still computes from the project: it copies Content/ into the target's output folder,
// checks the topics' links, writes the main page and reports progress and log lines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using B3.CatapultProjectKit;
using B3.CoreKit;

namespace B3.CatapultCompilerKit
{
  public interface ITargetCompiler : IDisposable
  {
    Rectangle CurrentScreenBounds { get; set; }
    bool RecompileMimicMovies { get; set; }
    bool SkipSourceControlSync { get; set; }
    bool SkipAutoSync { get; set; }
    ExecContext ExecContext { get; set; }
    LogOptions LogOptions { get; }
    int WarningCount { get; }
    int ExceptionCount { get; }
    int IgnoredWarningsCount { get; }
    void Compile();
    void ViewFinalTarget(IUrl generatedTarget);
  }

  public static class TargetCompilerLoaderClient
  {
    private static readonly string[] mTargetTypes = { "HTML5", "WebHelp", "WebHelpMobile" };

    /// <summary>Null for a target type that has no compiler.</summary>
    public static ITargetCompiler CreateCompiler(CatapultTargetFile target)
    {
      return mTargetTypes.Contains(target.TargetType, StringComparer.OrdinalIgnoreCase) ? new ContentCompiler(target) : null;
    }

    public static void CreateCompilers(CatapultTargetFile target, List<ITargetCompiler> compilers)
    {
      ITargetCompiler compiler = CreateCompiler(target);
      if (compiler != null)
      {
        compilers.Add(compiler);
      }
    }
  }

  internal class ContentCompiler : ITargetCompiler
  {
    private static readonly Regex mLink = new Regex("(?:href|src)\\s*=\\s*\"([^\"#?]*)", RegexOptions.IgnoreCase);
    private readonly CatapultTargetFile mTarget;
    private readonly LogOptions mLogOptions = new LogOptions();

    public ContentCompiler(CatapultTargetFile target)
    {
      mTarget = target;
      mLogOptions.IgnoredWarnings.AddRange(target.IgnoredWarnings);
    }

    public Rectangle CurrentScreenBounds { get; set; }
    public bool RecompileMimicMovies { get; set; }
    public bool SkipSourceControlSync { get; set; }
    public bool SkipAutoSync { get; set; }
    public ExecContext ExecContext { get; set; }
    public LogOptions LogOptions { get { return mLogOptions; } }
    public int WarningCount { get; private set; }
    public int ExceptionCount { get; private set; }
    public int IgnoredWarningsCount { get; private set; }

    public void Compile()
    {
      IUrl content = mTarget.Project.ContentFolder;
      string output = mTarget.OutputFolder.ToFileSystemPath();
      Directory.CreateDirectory(output);
      UrlList files = FileSystem.Shared.CollectFiles(content, "*");
      List<IUrl> topics = new List<IUrl>();

      ExecContext.SetProgress(0, files.Count + 1);
      foreach (IUrl file in files)
      {
        string relative = file.ToRelative(content).ToString();
        try
        {
          string destination = Path.Combine(output, relative);
          Directory.CreateDirectory(Path.GetDirectoryName(destination));
          File.Copy(file.ToFileSystemPath(), destination, true);
          ExecContext.LogLine("Output", "Copied " + relative);
          if (file.HasExtensionIn("htm", "html"))
          {
            topics.Add(file);
          }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
          Log(10000, String.Format("Unable to load file {0}: {1}", relative, ex.Message), file.ToFileSystemPath(), false);
        }
        ExecContext.IncProgress(1);
      }

      ExecContext.SetProgress2(0, topics.Count);
      foreach (IUrl topic in topics)
      {
        CheckLinks(topic, topic.ToRelative(content).ToString());
        ExecContext.IncProgress2(1);
      }

      IUrl mainPage = mTarget.OutputFolder.AddFile(mTarget.StartPage);
      if (!mainPage.DoesFileExist())
      {
        StringBuilder page = new StringBuilder("<html><head><title>" + WebUtility.HtmlEncode(mTarget.Name) + "</title></head><body><ul>\n");
        foreach (IUrl topic in topics)
        {
          string relative = topic.ToRelative(content).ToString();
          page.AppendFormat("<li><a href=\"{0}\">{1}</a></li>\n", WebUtility.HtmlEncode(relative), WebUtility.HtmlEncode(relative));
        }
        File.WriteAllText(mainPage.ToFileSystemPath(), page.Append("</ul></body></html>\n").ToString());
      }
      CatapultTargetOutputFile.Write(mTarget.OutputFileUrl, mainPage);
      ExecContext.IncProgress(1);
      ExecContext.LogLine("Output", String.Format("Built {0}: {1} files, {2} warnings, {3} errors", mTarget.Name, files.Count, WarningCount, ExceptionCount));
    }

    /// <summary>A relative link to a file that the project lacks is warning 10001.</summary>
    private void CheckLinks(IUrl topic, string relative)
    {
      string folder = Path.GetDirectoryName(topic.ToFileSystemPath());
      foreach (Match m in mLink.Matches(File.ReadAllText(topic.ToFileSystemPath())))
      {
        string link = Uri.UnescapeDataString(m.Groups[1].Value);
        if (link.Length > 0 && !link.Contains(":") && !link.StartsWith("/") && !File.Exists(Path.Combine(folder, link)))
        {
          Log(10001, String.Format("Broken link in {0}: {1}", relative, link), topic.ToFileSystemPath(), true);
        }
      }
    }

    private void Log(int errorID, string message, string file, bool warning)
    {
      if (warning && mLogOptions.IgnoredWarnings.Contains(errorID))
      {
        IgnoredWarningsCount++;
        return;
      }
      LogEntry entry = new LogEntry { ErrorID = errorID, Target = mTarget.Name, Message = message, LongMessage = message, Subsystem = SharedStrings.Compiler, File = file };
      if (warning)
      {
        WarningCount++;
        ExecContext.LogWarning(entry);
      }
      else
      {
        ExceptionCount++;
        ExecContext.LogException(entry);
      }
    }

    /// <summary>No display or browser is at hand, so the output's place is shown.</summary>
    public void ViewFinalTarget(IUrl generatedTarget)
    {
      ExecContext.LogLine("Output", "View output: " + (generatedTarget == null ? "(none)" : generatedTarget.ToFileSystemPath()));
    }

    public void Dispose() { }
  }
}
