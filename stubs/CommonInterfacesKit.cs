// Stand-in for the maker's B3.CommonInterfacesKit, which can't be had: the notification channel's
// interface and messages, and the interfaces of the two export plug-ins.
using System;
using System.Collections.Generic;

using B3.CatapultProjectKit;
using B3.CoreKit;

namespace B3.CommonInterfacesKit
{
  public interface IRemoteServiceProvider { }

  public interface IBuildServiceWrapper : IDisposable
  {
    Exception OpenError { get; set; }
    void Open();
    bool TryOpen();
    void Close();
    bool Ping();
    void IncProgress(Guid id, int processId, string target, string parentTarget, int dx);
    void IncProgress2(Guid id, int processId, string target, string parentTarget, int dx);
    void SetProgress(Guid id, int processId, string target, string parentTarget, int v, int max);
    void SetProgress2(Guid id, int processId, string target, string parentTarget, int v, int max);
    void Log(Guid id, int processId, string target, string parentTarget, LogEntry data);
    void BuildStart(Guid id, int processId, string target, string parentTarget);
    void BuildComplete(Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings);
    void BuildFailed(Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings);
    void PublishStart(Guid id, int processId, string target, string parentTarget);
    void PublishComplete(Guid id, int processId, string target, string parentTarget);
    void PublishFailed(Guid id, int processId, string target, string parentTarget);
    void BatchBuildStart(Guid id, int processId, string target, string parentTarget);
    void BatchBuildComplete(Guid id, int processId, string target, string parentTarget);
    void TargetStart(Guid id, int processId, string target, string parentTarget);
    void TargetComplete(Guid id, int processId, string target, string parentTarget);
  }

  public class BuildHeader
  {
    public BuildHeader(Guid id, int processId, string target, string parentTarget)
    {
      Id = id;
      ProcessId = processId;
      Target = target;
      ParentTarget = parentTarget;
    }

    public Guid Id { get; set; }
    public int ProcessId { get; set; }
    public string Target { get; set; }
    public string ParentTarget { get; set; }
  }

  public class BuildInformation
  {
    public BuildInformation(string outputPath, int warnings, int errors, int ignoredWarnings)
    {
      OutputPath = outputPath;
      Warnings = warnings;
      Errors = errors;
      IgnoredWarnings = ignoredWarnings;
    }

    public string OutputPath { get; set; }
    public int Warnings { get; set; }
    public int Errors { get; set; }
    public int IgnoredWarnings { get; set; }
  }

  /// <summary>Reads the condition and file tags of a project's content files.</summary>
  public interface IContentAnalyzer
  {
    ExecContext ExecContext { get; set; }
    void AttachProject(CatapultProject project);
    void Connect();
    string[] GetConditionTags(IUrl file);
    string[] GetFileTags(IUrl file);
  }

  /// <summary>Packs RootFolders of the folder of SourceUrl (and SourceUrl itself) into one package,
  /// leaving out ExcludeFilesPattern and adding CopyFiles (relative source, relative entry).</summary>
  public interface IFilePackageCreator
  {
    IUrl SourceUrl { get; set; }
    IUrl OriginalUrl { get; set; }
    string PackageFileType { get; set; }
    string PackageExtension { get; set; }
    string ExcludeFilesPattern { get; set; }
    List<string> RootFolders { get; }
    Dictionary<IUrl, IUrl> CopyFiles { get; }
    void CreatePackage(IUrl packageFile);
  }
}
