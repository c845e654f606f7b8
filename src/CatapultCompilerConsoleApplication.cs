namespace Console.CatapultCompiler
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Drawing;
  using System.Reflection;
  using System.ServiceProcess;
  using System.Windows.Forms;
  using System.Security.Principal;

  using Newtonsoft.Json;

  using B3.AppKit;
  using B3.ConsoleKit;
  using B3.CoreKit;
  using B3.CatapultCompilerKit;
  using B3.CatapultProjectKit;
  using B3.CommonInterfacesKit;
  using B3.ConsoleLicensingKit;
  using B3.PublishingKit;
  using B3.TaskSchedulerKit;
  using B3.WpfKit;
  using B3.XmlKit;

  using Client.Service.BuildNotifications;
  using S = global::Console.CatapultCompiler.LocalizedStrings;

  public class CatapultCompilerConsoleApplication : ConsoleApplication
  {
    private ConsoleLicensingWrapper mLicenseWrapper = null;
    private BuildStatusValues mCurrentBuildStatus = null;
    private Object mBuildSync = new Object();
    private int? mProcessID = null;
    private IBuildServiceWrapper mWrapper;

    private string mCurrentTarget = null;
    private string mCurrentParentTarget = null;
    private Guid mCurrentBuildId = Guid.Empty;
    private bool mSendLogMessages = false;

    public override string RegistryRoot
    {
      get { return "Flare"; }
    }

    /// <summary>
    /// The process id is read once and cached, because it is sent with every notification.
    /// </summary>
    public int ProcessID
    {
      get
      {
        if (!mProcessID.HasValue)
        {
          mProcessID = Process.GetCurrentProcess().Id;
        }
        return mProcessID.Value;
      }
    }

    /// <summary>
    /// The id is created lazily on first read and then kept, so every notification in one run
    /// carries the same id. An id passed with -buildId replaces it before any read.
    /// </summary>
    protected Guid CurrentBuildId
    {
      get
      {
        if (mCurrentBuildId == Guid.Empty)
        {
          mCurrentBuildId = Guid.NewGuid();
        }
        return mCurrentBuildId;
      }
    }

    #region Constructors, Init & Other

    public CatapultCompilerConsoleApplication()
    {
      this.ShowHelpOnZeroArguments = true;
      this.Title = "jalrivel";

      Branding.Name = Brand.TorbeTra;
      GlobalVariables.ReleaseStatus = CatapultProductConfiguration.ProductReleaseStatus;
    }

    #endregion

    #region Implementation - ConsoleApplication protocol

    protected override int Run()
    {
      B3.AppKit.Application.Shared.FontCreator = WpfFont.Creator.Shared;
      InitializeSharePointFileSystem();
      InitExecContext();
      CheckLicense();

      String projFile = GetStringArgument("project", null);
      String exportProjFile = GetStringArgument("export", null);

      int errorCode = 0;
      if (!String.IsNullOrEmpty(projFile))
      {
        errorCode = RunCompiler(projFile);
      }
      else if (!String.IsNullOrEmpty(exportProjFile))
      {
        errorCode = RunExporter(exportProjFile);
      }
      else
      {
        throw new Exception(String.Format("{0}: {1}", S.Get(212, "Missing console argument"), S.Get(223, "\"project\" or \"export\" must be included in arguments")));
      }

      return errorCode;
    }

    private int RunCompiler(String projectsrc)
    {
      // Get arguments
      int retval = 0;

      String targetName = GetStringArgument("target", null);
      String batchName = GetStringArgument("batch", null);
      // A log is written when -log is given or when the compiler settings ask for one on every
      // build.
      bool createLog = GetBoolArgument("log", false) || CompilerSettings.Shared.SaveLogOnBuild;
      String job = GetStringArgument("job", null);
      bool recompileMimicMovies = GetBoolArgument("recompile", false);

      // This is optional, and using the IP address of the build instance being used.
      string remoteAddress = GetStringArgument("remoteAddress", null);
      // Optional name of the remote client process.
      string remoteProcess = GetStringArgument("remoteProcess", null);
      // This is a clients PID, optional, not really used unless one is integrating.
      int remoteProcessId = GetIntArgument("remoteProcessId", -1);

      // This allows output with respect to -target and -batch - used so that the actual target/batch build params can be leveraged, and we dont have to check the cl for a flag
      //  keep in mind -log can also be passed, so this doesnt entirely make it so you just need to pass the build target(s) or batch.
      bool useRemoteArguments = GetBoolArgument("useRemoteArguments", false);
      bool remoteOnlyBuild = GetBoolArgument("buildTarget", false);
      bool remoteOnlyPublish = GetBoolArgument("publishTarget", false);

      // Optional, views the output after building when remote arguments are used.
      bool viewAfterBuild = GetBoolArgument("viewAfterBuild", false);
      // Optional, overrides the name of the saved log file.
      String logFile = GetStringArgument("logFile", null);
      // Sends every log entry to the remote service, very verbose.
      mSendLogMessages = GetBoolArgument("verboseLogging", false);

      // This allows us to use the cloud service as a server, it shims old service calls into a REST API, so clients can integrate with the new server and remain
      // totally backwards compatiable. 
      string remoteServerType = GetStringArgument("remoteServerType", "local");

      // Used by the client process when remote integration is being used, primarily for cloud services - we allow an id to be passed in, as the
      //  local pid is somewhat useless across a network.
      string buildId = GetStringArgument("buildId", string.Empty);
      // Used by cloud service to retrieve the log and ship it as text to the service as opposed to disk
      string messagesLogFile = GetStringArgument("messagesLogFile", string.Empty);
      // Used by cloud service to retrieve the log and ship it as text to the service as opposed to disk
      string warningsLogFile = GetStringArgument("warningsLogFile", string.Empty);
      // Used by cloud service to retrieve the log and ship it as text to the service as opposed to disk
      string errorsLogFile = GetStringArgument("errorsLogFile", string.Empty);
      // Skips source control checks and moves on to building.
      bool skipSourceControlSync = GetBoolArgument("skipSourceControlSync", false);
      // Skips any execution of any auto sync.
      bool skipAutoSync = GetBoolArgument("skipAutoSync", false);

      if (!String.IsNullOrEmpty(buildId))
      {
        // If buildId does not parse, TryParse leaves mCurrentBuildId at Guid.Empty. CurrentBuildId
        // then generates a new id the first time it is read, so a bad value acts as if no id had
        // been given.
        Guid.TryParse(buildId, out mCurrentBuildId);
      }

      bool test = GetBoolArgument("test", false);
      if (!test)
      {
        CheckStringArgument("project");
      }
      else
      {
        Verbose = true;
        projectsrc = "/B3/Source.Net/Applications/App.Catapult/TestFolder/AppHelp Sample.flprj/AppHelp Sample.flprj";
      }

      projectsrc = FileSystem.MakeAbsoluteLocalPath(projectsrc);

      // Connect to the remote build notification service, if an address was given.
      if (!String.IsNullOrEmpty(remoteAddress))
      {
        // Only "cloud", compared without regard to case, selects the REST wrapper. Any other
        // value, including the default "local", uses the service wrapper with the client process
        // name and id.
        if (String.Equals(remoteServerType, "cloud", StringComparison.InvariantCultureIgnoreCase))
        {
          mWrapper = new RestBuildWrapper(remoteAddress);
        }
        else
        {
          mWrapper = new BuildServiceWrapper(remoteAddress, remoteProcess, remoteProcessId);
        }

        // The result of TryOpen is not checked. Every notification later calls Ping first, so a
        // channel that did not open just drops its messages.
        mWrapper.TryOpen();
      }

      // The job's scheduled triggers are disabled before the coded exception is raised, so a
      // scheduled run that points at a missing project does not keep firing.
      Url projectUrl = new Url(projectsrc);
      if (!FileSystem.DoesFileExist(projectUrl))
      {
        DisableJob(job);
        RaiseCodedException(S.Get(9, @"The project file {0} does not exist."), CatapultCompilerConsoleReturnCodes.ProjectFileDoesNotExist, projectUrl.ToFileSystemPath());
      }

      using (CatapultProject proj = new CatapultProject())
      {
        proj.Load(projectUrl);

        UrlList files = proj.CollectTargets();
        List<ProcessTarget> targets = new List<ProcessTarget>();
        IUrl batchUrl = null;
        // With -batch, the batch file's own targets are used and -target is ignored. Without
        // either option, every target in the project is built.
        if (batchName != null)
        {
          batchUrl = proj.GetBatchTargetUrl(batchName);
          String batchPath = batchUrl.ToFileSystemPath();

          if (!FileSystem.DoesFileExist(batchUrl))
          {
            DisableJob(job);
            RaiseCodedException(S.Get(194, @"The batch file {0} does not exist."), CatapultCompilerConsoleReturnCodes.BatchFileDoesNotExist, batchUrl.ToFileSystemPath());
          }

          CatapultBatchTargetFile batchTarget = proj.LoadBatchTarget(batchUrl);

          // Each batch target records the batch path as its parent. With useRemoteArguments the
          // remote build and publish flags replace the file's values outright, including with
          // false. Without it, the flags can only turn build or publish on.
          foreach (ProcessTarget target in batchTarget.Targets)
          {
            // Set Parent Process Target
            target.ParentTarget = batchPath;

            // Make sure build/publish are set, remote build params tack over the params in the batch/target file for  requested target(s) if defined.
            if (useRemoteArguments)
            {
              target.Build = remoteOnlyBuild;
              target.Publish = remoteOnlyPublish;
            }
            else
            {
              if (remoteOnlyBuild)
              {
                target.Build = remoteOnlyBuild;
              }
              if (remoteOnlyPublish)
              {
                target.Publish = remoteOnlyPublish;
              }
            }

            // Skip build/targets set to false.
            if (target.Build || target.Publish)
            {
              targets.Add(target);
            }
          }
        }
        else if (targetName != null)
        {
          bool found = false;
          // The target is matched without regard to case, on either its relative path or its
          // relative file name, and only the first match is used.
          foreach (Url url in files)
          {
            string relativeFile = url.ToRelative(proj.TargetFolder).ToString();
            string relativeName = url.ToRelativeFileName(proj.TargetFolder);

            // Find target.
            if (relativeFile.Equals(targetName, StringComparison.InvariantCultureIgnoreCase) || relativeName.Equals(targetName, StringComparison.InvariantCultureIgnoreCase))
            {
              // Found it
              ProcessTarget target = new ProcessTarget(relativeName);

              // Make sure build/publish are set, remote build params tack over the params in the batch/target file for  requested target(s) if defined.
              if (useRemoteArguments)
              {
                target.Build = remoteOnlyBuild;
                target.Publish = remoteOnlyPublish;
              }
              else
              {
                if (remoteOnlyBuild)
                {
                  target.Build = remoteOnlyBuild;
                }
                if (remoteOnlyPublish)
                {
                  target.Publish = remoteOnlyPublish;
                }
              }

              targets.Add(target);
              found = true;
              break;
            }
          }

          // A target that is not found raises an error without disabling the job, unlike a missing
          // project or batch file.
          if (!found)
          {
            RaiseCodedException(S.Get(198, @"The target file {0} does not exist."), CatapultCompilerConsoleReturnCodes.TargetNotFound, targetName);
          }
        }
        else
        {
          foreach (Url url in files)
          {
            // Build all targets.
            ProcessTarget target = new ProcessTarget(url.ToRelativeFileName(proj.TargetFolder));

            // Make sure build/publish are set, remote build params tack over the params in the batch/target file for  requested target(s) if defined.
            if (useRemoteArguments)
            {
              target.Build = remoteOnlyBuild;
              target.Publish = remoteOnlyPublish;
            }
            else
            {
              if (remoteOnlyBuild)
              {
                target.Build = remoteOnlyBuild;
              }
              if (remoteOnlyPublish)
              {
                target.Publish = remoteOnlyPublish;
              }
            }

            targets.Add(target);
          }
        }

        // Creating log file for targets
        if (createLog)
        {
          // Log entries are appended under the project's output folder. Each target then narrows
          // this with AppendLogTargetBaseUrl.
          AppendToLogFile = true;
          AppendLogBaseUrl = proj.OutputFolder;
        }

        //Sending build progress updates
        ProjectBuildStatus currentBuildStatus = new ProjectBuildStatus(targets.Count);

        // Batch start and complete events are sent only for -batch runs, and they wrap the whole
        // target loop.
        if (!string.IsNullOrEmpty(batchName))
        {
          BatchBuildStarted();
        }

        // Now we have targets, build, publish.
        foreach (ProcessTarget target in targets)
        {
          // Fresh log files for every target
          if (createLog)
          {
            // Each target gets new temporary error, warning and message files unless the caller
            // named fixed files. Named files are reused for every target, and CreateLogFile
            // deletes them after it merges them.
            if (String.IsNullOrEmpty(errorsLogFile))
            {
              ErrorsLog = Url.GenerateTemporary("MC_" + Guid.NewGuid() + "_", "mcentry");
            }
            else
            {
              ErrorsLog = new Url(errorsLogFile);
            }

            if (String.IsNullOrEmpty(warningsLogFile))
            {
              WarningsLog = Url.GenerateTemporary("MC_" + Guid.NewGuid() + "_", "mcwarning");
            }
            else
            {
              WarningsLog = new Url(warningsLogFile);
            }

            if (String.IsNullOrEmpty(messagesLogFile))
            {
              MessagesLog = Url.GenerateTemporary("MC_" + Guid.NewGuid() + "_", "mcmessage");
            }
            else
            {
              MessagesLog = new Url(messagesLogFile);
            }

            LogFile = new LogFile();
          }

          // These flags are reset before the build so that results left from an earlier run are
          // not reported again.
          target.HasBuilt = false;
          target.HasPublished = false;

          // Sending build progress updates
          if (createLog)
          {
            AppendLogTargetBaseUrl = proj.OutputFolder.AddFolder(target.Name);
          }

          IUrl targetFullPath = proj.GetTargetUrl(target.Name);

          // The current target and batch paths tag every notification and progress event. They are
          // cleared on every exit from this iteration so that later events are not credited to a
          // target that has finished.
          mCurrentTarget = targetFullPath.ToFileSystemPath();
          if (batchName != null)
          {
            mCurrentParentTarget = batchUrl.ToFileSystemPath();
          }

          if (target.Build || target.Publish)
          {
            //Sending build progress updates
            TargetStarted();

            String targetFile = targetFullPath.ToFileSystemPath();
            if (!targetFullPath.DoesFileExist())
            {
              // A missing target file is logged and the target skipped. The log file is still
              // written when logging is on, so that the error is recorded.
              LogError(target.Name, String.Format(S.Get(160, "Cannot build target {0}, file not found: {1}"), target.Name, targetFile), SharedStrings.Compiler, targetFile, 10084);
              mCurrentParentTarget = null;
              mCurrentTarget = null;
              if (!createLog)
              {
                continue;
              }

              CreateLogFile(proj, target, logFile);
              continue;
            }

            CatapultTargetFile t = proj.LoadTarget(target.Name);

            // Publishing without building: build first if the target output is out of date.
            if (target.Publish && !target.Build && !t.ComputeUpToDate())
            {
              target.Build = true;
            }

            // Build the project.
            if (target.Build)
            {
              //Sending build progress updates
              BuildStarted();

              // View-after-build is allowed only together with remote arguments.
              BuildStatusValues currentTargetBuildStatus = BuildTarget(t, recompileMimicMovies, useRemoteArguments && viewAfterBuild, skipSourceControlSync, skipAutoSync);

              // Did the target compile successfully?
              if (currentTargetBuildStatus.WasBuilt)
              {
                // Build counts feed GetErrorCode, which sets the exit code below.
                currentBuildStatus.BuildCount++;
                target.HasBuilt = true;
                target.LastBuilt = DateTime.Now;

                // Used the new output file structure:
                CatapultTargetOutputFile outputFile = t.LoadOutputFile();

                //Sending build progress updates
                BuildCompleted(outputFile.GeneratedTarget != null ? outputFile.GeneratedTarget.ToFileSystemPath() : null, currentTargetBuildStatus.Warnings, currentTargetBuildStatus.Exceptions, currentTargetBuildStatus.IgnoredWarnings);
              }
              else
              {
                currentBuildStatus.FailedBuildCount++;

                //Sending build progress updates
                BuildFailed(currentTargetBuildStatus.Warnings, currentTargetBuildStatus.Exceptions, currentTargetBuildStatus.IgnoredWarnings);
              }

              // Failed builds are added too, so their per-ErrorID tallies also count towards the
              // exit code.
              currentBuildStatus.Add(currentTargetBuildStatus);
            }

            // Publish the project.
            if (target.Publish)
            {
              // Publishing is skipped when a build was requested, including one forced just above,
              // but did not succeed. This keeps stale or partial output from being sent.
              if (target.Build && !target.HasBuilt)
              {
                LogError(target.Name, S.Get(10, "Publish skipped: Target not built."), SharedStrings.Publisher, targetFile, 140000);
                mCurrentParentTarget = null;
                mCurrentTarget = null;
                if (!createLog)
                {
                  continue;
                }

                CreateLogFile(proj, target, logFile);
                continue;
              }

              // The attempt is counted before the publish call and taken back only for the
              // no-destination and no-output cases.
              currentBuildStatus.PublishAttempts++;

              //Sending build progress updates
              PublishStarted();

              PublishTargetStatus status = PublishTargetStatus.None;
              if (PublishTarget(proj, t, out status))
              {
                currentBuildStatus.PublishCount++;
                target.HasPublished = true;
                target.LastPublished = DateTime.Now;

                //Sending build progress updates
                PublishCompleted();
              }
              else
              {
                // When there were no destinations or no output, nothing was sent, so the attempt
                // is taken back out of the count. For example, two targets with one of them having
                // no destinations end with PublishAttempts at 1, not 2.
                if (status == PublishTargetStatus.FailNoDestinations || status == PublishTargetStatus.FailNoOutput)
                {
                  // Decrement the publish attempt, because the target has not actually been published.
                  currentBuildStatus.PublishAttempts--;
                }

                //Sending build progress updates
                PublishFailed();
              }
            }

            //Sending build progress updates
            TargetCompleted();
          }

          // This path is taken after both the completed and the skipped iterations, and it clears
          // state before the per-target log is written.
          mCurrentParentTarget = null;
          mCurrentTarget = null;
          if (createLog)
          {
            CreateLogFile(proj, target, logFile);
          }
        }

        if (!string.IsNullOrEmpty(batchName))
        {
          BatchBuildCompleted();
        }

        // Check for any error conditions.
        retval = currentBuildStatus.GetErrorCode();
      }

      // Closing the notification channel is best-effort. A failure here does not change the exit
      // code.
      if (mWrapper != null)
      {
        try
        {
          mWrapper.Dispose();
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }

      return retval;
    }

    /// <summary>
    /// Exports a project using a saved export project file. It returns 0 on success and 3003 when
    /// processing fails; setup problems raise coded exceptions instead.
    /// </summary>
    private int RunExporter(String projectsrc)
    {
      // Get arguments
      CheckStringArgument("export");
      CheckStringArgument("settings");
      bool createLog = GetBoolArgument("log", false);
      String job = GetStringArgument("job", null);
      string exportFileName = GetStringArgument("settings", null);

      projectsrc = FileSystem.MakeAbsoluteLocalPath(projectsrc);

      Url projectUrl = new Url(projectsrc);
      if (!FileSystem.DoesFileExist(projectUrl))
      {
        DisableJob(job);
        RaiseCodedException(S.Get(9, @"The project file {0} does not exist."), CatapultCompilerConsoleReturnCodes.ProjectFileDoesNotExist, projectUrl.ToFileSystemPath());
      }

      bool successful = false;
      using (CatapultProject proj = new CatapultProject())
      {
        proj.ExecContext = ExecContext;
        proj.Load(projectUrl);

        // An empty export folder and a name that matches nothing give the same 3001 error. The
        // name is matched without regard to case on the relative path or the relative file name.
        UrlList files = proj.CollectCatapultFiles(proj.ExportProjectFileFolder, CatapultExportProjectFile.FilePatterns);
        if (files.Count == 0)
        {
          RaiseCodedException(S.Get(199, @"The export project file {0} does not exist."), CatapultCompilerConsoleReturnCodes.MissingExportProjectFiles, exportFileName);
        }

        Url exportProjectUrl = null;
        foreach (Url url in files)
        {
          string relativeFile = url.ToRelative(proj.ExportProjectFileFolder).ToString();
          string relativeName = url.ToRelativeFileName(proj.ExportProjectFileFolder);

          // Find target.
          if (relativeFile.Equals(exportFileName, StringComparison.InvariantCultureIgnoreCase) || relativeName.Equals(exportFileName, StringComparison.InvariantCultureIgnoreCase))
          {
            exportProjectUrl = url;
            break;
          }
        }

        if (exportProjectUrl == null)
        {
          RaiseCodedException(S.Get(199, @"The export project file {0} does not exist."), CatapultCompilerConsoleReturnCodes.MissingExportProjectFiles, exportFileName);
        }

        if (!FileSystem.DoesFileExist(exportProjectUrl))
        {
          RaiseCodedException(S.Get(199, @"The export project file {0} does not exist."), CatapultCompilerConsoleReturnCodes.MissingExportProjectFiles, exportProjectUrl.ToFileSystemPath());
        }

        // Create set of options;
        CatapultExportProjectFile exportFile = new CatapultExportProjectFile(null);
        exportFile.Load(exportProjectUrl);

        ExportProjectOptions testOptions = null;
        try
        {
          testOptions = exportFile.CreateOptions();
        }
        catch (Exception)
        {
          DisableJob(job);
          RaiseCodedException(S.Get(200, @"Unable to parse export project file {0}"), CatapultCompilerConsoleReturnCodes.ExportProjectFileOptionsError, exportProjectUrl.ToFileSystemPath());
        }

        // The checks run on the project-less options, so fields that are resolved against the
        // project are checked in their unresolved form.
        ValidateExportProjectOptions(testOptions, exportProjectUrl, job);

        IFilePackageCreator controller = null;
        InitializePackageController packageController = null;
        // The package controller is loaded by reflection only for exports of the project type.
        if (testOptions.ExportType == ExportOutputType.CatapultProject)
        {
          controller = LoadPackageController();
          packageController = InitFilePackageController;
        }

        // Create a real set of options
        CatapultExportProjectFile exportFile2 = new CatapultExportProjectFile(proj);
        exportFile2.Load(exportProjectUrl);
        ExportProjectOptions options = exportFile2.CreateOptions();

        // Setup Content Analysis.
        if (options.DestinationType == ExportProjectType.XhtmlConditional || options.DestinationType == ExportProjectType.FileTags)
        {
          // The content analyzer is attached to the project only for conditional XHTML and
          // file-tag exports.
          IContentAnalyzer analyzer = LoadContentAnalyzer(proj, ExecContext);
          proj.ContentAnalyzer = analyzer;
        }

        // Setup Logging
        if (createLog)
        {
          // Unlike in RunCompiler, -log alone turns on logging here, and the temporary files are
          // always generated.
          AppendToLogFile = true;
          ErrorsLog = Url.GenerateTemporary("MC_" + Guid.NewGuid() + "_", "mcentry");
          WarningsLog = Url.GenerateTemporary("MC_" + Guid.NewGuid() + "_", "mcwarning");
          MessagesLog = Url.GenerateTemporary("MC_" + Guid.NewGuid() + "_", "mcmessage");
          AppendLogBaseUrl = proj.ReportsFolder;
          LogFile = new LogFile();
        }

        try
        {
          successful = ExportProjectController.ProcessExportProjectOptions(options, proj, null, controller, packageController, ExecContext);
        }
        catch (Exception ex)
        {
          ExecContext.LogException(String.Format("{0}: {1}", S.Get(213, "Export Project Error"), ex.Message));
        }
        finally
        {
          // The export log is written in finally, so it is produced on both success and failure.
          if (createLog)
          {
            CreateLogFile(proj, options.DestinationName);
          }
        }
      }

      return successful ? 0 : CatapultCompilerConsoleReturnCodes.ExportProjectFailed;
    }

    /// <summary>
    /// Each missing setting disables the job and raises its own code. Template exports need a
    /// template folder and name (3007, 3006); other exports need a destination name and path (3004,
    /// 3005). The destination type then adds its own checks: 3008 and 3009 for XHTML, 3010, 3011
    /// and 3012 for the others.
    /// </summary>
    private void ValidateExportProjectOptions(ExportProjectOptions testOptions, Url sourcePath, string job)
    {
      if (testOptions.ExportType == ExportOutputType.Template)
      {
        if (testOptions.TemplateFolder == null || testOptions.TemplateFolder.IsEmpty)
        {
          DisableJob(job);
          RaiseCodedException(S.Get(214, "Unable to export project: The template path has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectTemplateFolderNotSet, sourcePath.ToFileSystemPath());
        }

        if (String.IsNullOrEmpty(testOptions.TemplateName))
        {
          DisableJob(job);
          RaiseCodedException(S.Get(215, "Unable to export project: The template name has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectTemplateNameNotSet, sourcePath.ToFileSystemPath());
        }
      }
      else
      {
        if (String.IsNullOrEmpty(testOptions.DestinationName))
        {
          DisableJob(job);
          RaiseCodedException(S.Get(216, "Unable to export project: The export destination name has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectDestinationNameNotSet, sourcePath.ToFileSystemPath());
        }

        if (String.IsNullOrEmpty(testOptions.DestinationPath))
        {
          DisableJob(job);
          RaiseCodedException(S.Get(217, "Unable to export project: The export destination path has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectDestinationPathNotSet, sourcePath.ToFileSystemPath());
        }
      }

      if (testOptions.DestinationType == ExportProjectType.Xhtml)
      {
        if (testOptions.TargetPath == null || testOptions.TargetPath.IsEmpty)
        {
          DisableJob(job);
          RaiseCodedException(S.Get(218, "Unable to export project: The export target file has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectTargetPathNotSet, sourcePath.ToFileSystemPath());
        }

        if (!testOptions.TargetPath.DoesFileExist())
        {
          DisableJob(job);
          RaiseCodedException(S.Get(219, "Unable to export project: The target file set in the export project file does not exist."), CatapultCompilerConsoleReturnCodes.ExportProjectTargetPathNotFound, sourcePath.ToFileSystemPath());
        }
      }
      else if (testOptions.DestinationType == ExportProjectType.XhtmlConditional)
      {
        if (String.IsNullOrEmpty(testOptions.ConditionTagExpression))
        {
          DisableJob(job);
          RaiseCodedException(S.Get(220, "Unable to export project: The conditional expression has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectConditionalExpressionNotSet, sourcePath.ToFileSystemPath());
        }
      }
      else if (testOptions.DestinationType == ExportProjectType.FileTags)
      {
        if (String.IsNullOrEmpty(testOptions.FileTagExpression))
        {
          DisableJob(job);
          RaiseCodedException(S.Get(221, "Unable to export project: The file tag expression has not been set in the export project file."), CatapultCompilerConsoleReturnCodes.ExportProjectFileTagExpressionNotSet, sourcePath.ToFileSystemPath());
        }
      }
      else if (testOptions.DestinationType == ExportProjectType.FilesToFolder)
      {
        UrlList files = new UrlList();
        if (testOptions.SelectedContentFiles != null)
        {
          files.AddRange(testOptions.SelectedContentFiles);
        }
        if (testOptions.SelectedProjectFiles != null)
        {
          files.AddRange(testOptions.SelectedProjectFiles);
        }

        // For files-to-folder exports, content and project selections are pooled, and together
        // they must hold at least one file.
        if (files.Count == 0)
        {
          DisableJob(job);
          RaiseCodedException(S.Get(222, "Unable to export project: No files have been selected to export."), CatapultCompilerConsoleReturnCodes.ExportProjectManualSelectionNoFiles, sourcePath.ToFileSystemPath());
        }
      }
    }

    #endregion

    #region Implementation - Licensing

    private void CheckLicense()
    {
      // The trial length depends on the release status: 30 days for shipped builds, 45 otherwise.
      int trialDays = (CatapultProductConfiguration.ProductReleaseStatus == ReleaseStatus.Shipped) ? 30 : 45;
      mLicenseWrapper = new ConsoleLicensingWrapper(Branding.Name, RegistryRoot, "Flare", Company, CatapultProductConfiguration.ProductTitle, CatapultProductConfiguration.ApplicationReleaseDate, 11.ToString(), 54, trialDays, new EventHandler(ReportSessionTimeoutError), new RaiseCodedExceptionHandler(RaiseCodedException), null, null);
      // A session id of -1 means none was passed with -sessionId.
      mLicenseWrapper.SessionID = GetIntArgument("sessionId", -1);
      mLicenseWrapper.CheckLicense();
    }

    #endregion

    #region Implementation - Build & Publish

    private BuildStatusValues BuildTarget(CatapultTargetFile target, bool recompileMimicMovies, bool viewAfterBuild, bool skipSourceControlSync, bool skipAutoSync)
    {
      BuildStatusValues buildStatus = new BuildStatusValues();
      mCurrentBuildStatus = buildStatus;

      LogLine(S.Get(5, "Compiling target {0}..."), target.Name);

      List<ITargetCompiler> compilers = null;
      try
      {
        compilers = new List<ITargetCompiler>();
        if (target.IsWebHelpMobile)
        {
          TargetCompilerLoaderClient.CreateCompilers(target, compilers);
        }
        else
        {
          ITargetCompiler singleCompiler = TargetCompilerLoaderClient.CreateCompiler(target);
          if (singleCompiler != null)
          {
            compilers.Add(singleCompiler);
          }
        }

        if (compilers.Count == 0)
        {
          LogError(target.Name, String.Format(S.Get(173, "Warning: No compiler available for target {0}"), target.Name), SharedStrings.Compiler, target.SourceUrl.ToFileSystemPath(), 10085);
          return buildStatus;
        }

        // This is true only when there are several compilers. For a single compiler,
        // DisableExceptions is simply set to false after Compile.
        bool firstCompiler = target.IsWebHelpMobile;
        Rectangle screenBounds = Rectangle.Empty;
        if (!GlobalVariables.IsRunningOnMono)
        {
          if (Screen.PrimaryScreen != null)
          {
            screenBounds = Screen.PrimaryScreen.Bounds;
          }
          else
          {
            screenBounds = Screen.FromHandle(Process.GetCurrentProcess().Handle).Bounds;
          }
        }

        foreach (ITargetCompiler compiler in compilers)
        {
          if (!GlobalVariables.IsRunningOnMono)
          {
            compiler.CurrentScreenBounds = screenBounds;
          }

          compiler.RecompileMimicMovies = recompileMimicMovies;
          compiler.ExecContext = ExecContext;
          // The compiler's log options are installed on the shared context for the length of its
          // Compile call and cleared again at the end of the loop body.
          compiler.ExecContext.LogOptions = compiler.LogOptions;
          compiler.SkipSourceControlSync = skipSourceControlSync;
          compiler.SkipAutoSync = skipAutoSync;
          compiler.Compile();

          // In a WebHelpMobile build, exceptions are turned off on the shared ExecContext after
          // the first compiler and turned back on for every later one. All compilers share one
          // ExecContext, so each change carries over to the next iteration.
          if (firstCompiler)
          {
            compiler.ExecContext.DisableExceptions = true;
            firstCompiler = false;
          }
          else
          {
            compiler.ExecContext.DisableExceptions = false;
          }

          if (viewAfterBuild)
          {
            CatapultTargetOutputFile outputFile = target.LoadOutputFile();
            if (outputFile != null)
            {
              compiler.ViewFinalTarget(outputFile.GeneratedTarget);
            }
          }

          compiler.ExecContext.LogOptions = null;
        }
      }
      catch (Exception ex)
      {
        LogError(target.Name, String.Format(S.Get(6, "Build failed: {0}"), ex.Message), SharedStrings.Compiler, target.SourceUrl.ToFileSystemPath(), 10086);
        buildStatus.Exceptions++;
        return buildStatus;
      }
      finally
      {
        if (compilers != null && compilers.Count > 0)
        {
          // Only the first compiler's counts are added to the status. In a multi-compiler
          // (WebHelpMobile) build, the other compilers' counts are not read here. This runs in
          // finally, so counts are gathered even when a compiler throws, and they are added on top
          // of the exception counted in the catch.
          buildStatus.Warnings += compilers[0].WarningCount;
          buildStatus.Exceptions += compilers[0].ExceptionCount;
          buildStatus.IgnoredWarnings += compilers[0].IgnoredWarningsCount;

          // Each compiler is disposed and then removed from the front until the list is empty.
          // Every compiler is released even on the exception path, before the status is returned.
          while (compilers.Count > 0)
          {
            compilers[0].Dispose();
            compilers.RemoveAt(0);
          }
        }
      }

      // This is reached only if nothing in the try threw. The empty-compiler return and the catch
      // both leave WasBuilt false, and the caller counts that as a failed build.
      buildStatus.WasBuilt = true;
      return buildStatus;
    }

    private bool PublishTarget(CatapultProject proj, CatapultTargetFile target, out PublishTargetStatus publishStatus)
    {
      publishStatus = PublishTargetStatus.None;
      LogLine(String.Format(S.Get(177, "Publishing target {0}..."), target.Name));

      UrlList projectDestinations = proj.CollectDestinations();
      UrlList targetDestinations = target.GetDestinations();
      int attempted = 0;
      int published = 0;

      // An empty destination list and an empty output folder are reported with their own statuses,
      // so the caller can undo the publish attempt it counted.
      if (targetDestinations.Count == 0)
      {
        LogError(target.Name, S.Get(11, "Publish skipped: No destination selected."), SharedStrings.Publisher, target.SourceUrl.ToFileSystemPath(), 140001);
        publishStatus = PublishTargetStatus.FailNoDestinations;
        return false;
      }

      // The same file list is given to every destination publisher, so the output folder is
      // scanned only once per target.
      UrlList outputFiles = FileSystem.Shared.CollectFiles(target.OutputFolder, "*.*");
      if (outputFiles.Count == 0)
      {
        LogError(target.Name, S.Get(12, "Publish skipped: Output folder is empty."), SharedStrings.Publisher, target.SourceUrl.ToFileSystemPath(), 140002);
        publishStatus = PublishTargetStatus.FailNoOutput;
        return false;
      }

      foreach (Url destination in targetDestinations)
      {
        // The count is raised before any check, so destinations skipped for a missing file, a
        // failed load or missing credentials all count as failures.
        attempted++;

        // A destination the target names must also be one the project lists. Otherwise it is
        // logged and skipped.
        if (!projectDestinations.Contains(destination))
        {
          LogError(target.Name, String.Format(S.Get(201, "Publish failed: Destination file not found: {0}"), destination.ToString()), SharedStrings.Publisher, target.SourceUrl.ToFileSystemPath(), 140003);
          continue;
        }

        CatapultDestinationFile destinationFile = proj.TryLoadDestination(destination);
        if (destinationFile == null)
        {
          LogError(target.Name, String.Format(S.Get(181, "Publish failed: Unable to load destination file: {0}"), destination.ToString()), SharedStrings.Publisher, target.SourceUrl.ToFileSystemPath(), 140004);
          continue;
        }

        Publisher publisher = Publisher.Create(destinationFile.PublishType);
        publisher.OverwriteAllFiles = !destinationFile.PublishChangedOnly;
        publisher.RemoveStaleFiles = destinationFile.RemoveStaleFiles;
        publisher.Host = destinationFile.Host;
        publisher.Directory = destinationFile.Directory;
        publisher.AnonymousLogin = destinationFile.AnonymousLogin;
        publisher.Port = destinationFile.Port;
        publisher.SourceFolder = target.OutputFolder;
        publisher.ProjectFolder = proj.SourceUrl.ToFolder();
        publisher.Files = outputFiles;
        publisher.UploadLogFile = destinationFile.UploadLogFile;
        publisher.ConnectionMode = destinationFile.ConnectionMode;
        publisher.ExecContext = ExecContext;

        // Servers that need a login get their credentials from the password safe.
        if (publisher.Method == PublishMethod.Ftp || publisher.Method == PublishMethod.Sftp || publisher.Method == PublishMethod.Ftps)
        {
          // Anonymous FTP, SFTP or FTPS logins and other publish methods skip the password safe
          // entirely.
          if (!publisher.AnonymousLogin)
          {
            PasswordSafe safe = new PasswordSafe(Publisher.SafeRegistryFolder, null);
            using (Registry registry = destinationFile.GetDestinationRegistry())
            {
              safe.Load(registry);
              string user = "";
              string password = "";
              safe.LookupCredential(publisher.Host, publisher.Directory, ref user, ref password);
              // Both a user and a password must be found. If either is empty, this destination is
              // skipped and the others are still tried.
              if (String.IsNullOrEmpty(user) || String.IsNullOrEmpty(password))
              {
                LogError(target.Name, String.Format(S.Get(183, "Publish failed: Unable to load credentials for server: {0}"), publisher.Host), SharedStrings.Publisher, destinationFile.SourceUrl.ToFileSystemPath(), 140005);
                continue;
              }

              publisher.User = user;
              publisher.Password = password;
            }
          }
        }

        // Transport settings from the destination file are applied after all the fixed properties,
        // just before Send.
        Dictionary<string, string> settings = destinationFile.GetSettings();
        publisher.FileTransporter.ApplySettings(settings);

        // One failed send is logged and the loop moves on to the next destination instead of
        // ending the publish.
        try
        {
          publisher.Send();
          published++;
          LogLine(S.Get(185, "Publish complete."));
        }
        catch (Exception ex)
        {
          LogError(target.Name, String.Format(S.Get(187, "Publish failed: {0}"), ex.Message), SharedStrings.Publisher, destinationFile.SourceUrl.ToFileSystemPath(), 140006);
        }
      }

      // Success means every destination was sent. For example, three destinations with one missing
      // credential give attempted 3 and published 2, which is reported as Fail.
      if (attempted == published)
      {
        publishStatus = PublishTargetStatus.Success;
      }
      else
      {
        publishStatus = PublishTargetStatus.Fail;
      }

      return attempted == published;
    }

    /// <summary>
    /// Errors pass through ExecContext, so they reach the append logs, the ErrorID tally and, when
    /// verbose, the notification service.
    /// </summary>
    private void LogError(string target, string message, string subSystem, string file = null, int errorID = -1)
    {
      LogEntry entry = new LogEntry();
      entry.ErrorID = errorID;
      entry.Target = target;
      entry.Message = message;
      entry.LongMessage = message;
      entry.Subsystem = subSystem;
      entry.File = file;
      ExecContext.LogException(entry);
    }

    /// <summary>
    /// Unlike LogError, this sets no File, so GetAppendedEntry writes no File attribute for
    /// warnings logged here.
    /// </summary>
    private void LogWarning(string target, string message, string subSystem, string file = null, int errorID = -1)
    {
      LogEntry entry = new LogEntry();
      entry.ErrorID = errorID;
      entry.Target = target;
      entry.Message = message;
      entry.LongMessage = message;
      entry.Subsystem = subSystem;
      ExecContext.LogWarning(entry);
    }

    /// <summary>
    /// Format is applied only when args are given, so a message with literal braces and no args is
    /// passed through unchanged.
    /// </summary>
    protected override void LogLine(string format, params object[] args)
    {
      string message = format;
      if (args != null && args.Length > 0)
      {
        message = String.Format(format, args);
      }
      LogLine(message);
    }

    private void LogLine(string message)
    {
      ExecContext.LogLine("Output", message);
    }

    /// <summary>
    /// When a job name was given, this disables every trigger of matching scheduled tasks. It does
    /// so only while the Schedule service is running, so that a failing scheduled run does not
    /// repeat.
    /// </summary>
    private void DisableJob(string job)
    {
      if (job == null)
      {
        return;
      }

      ServiceController[] services = ServiceController.GetServices();
      foreach (ServiceController service in services)
      {
        if (service.ServiceName == "Schedule" && service.Status == ServiceControllerStatus.Running)
        {
          using (ScheduledTasks tasks = new ScheduledTasks())
          {
            foreach (string taskName in tasks.GetTaskNames())
            {
              // A task matches when its name has the branding prefix and contains the job name
              // anywhere.
              if (taskName.StartsWith("TorbeTra") && taskName.Contains(job))
              {
                Task task = tasks.OpenTask(taskName);
                foreach (Trigger trigger in task.Triggers)
                {
                  trigger.Disabled = true;
                }
                task.Save();
                task.Close();
              }
            }
          }
        }
        // Every service controller returned is closed, matched or not.
        service.Close();
      }
    }

    #endregion

    public void ShutdownLicenseController()
    {
      if (mLicenseWrapper != null)
      {
        mLicenseWrapper.ShutdownLicenseController();
      }
    }

    /// <summary>
    /// A floating-licence timeout ends the process at once with code 2009, skipping the rest of the
    /// build and any cleanup.
    /// </summary>
    private void ReportSessionTimeoutError(Object sender, EventArgs args)
    {
      ExecContext.LogException(S.Get(196, "The floating session has timed out. Jalrivel was unable to maintain a connection to the server."));
      Environment.Exit(2009);
    }

    #region Implementation - Logging    

    protected override String GetAppendedEntry(LogEntry e)
    {
      XmlNodeCreator errorEntry = new XmlNodeCreator("LogEntry");
      System.Xml.XmlNode n = errorEntry.Node;

      if (e.File != null)
      {
        // When a target is being logged, file paths are made relative to that target's output
        // folder. Otherwise they are made relative to the project-wide base.
        // AppendLogTargetBaseUrl is set per target in RunCompiler, and RunExporter leaves it
        // untouched.
        IUrl baseUrl = (this.AppendLogTargetBaseUrl != null) ? this.AppendLogTargetBaseUrl : this.AppendLogBaseUrl;
        // Joining with the base and then taking the path relative to it gives a base-relative form
        // whether e.File came in absolute or already relative.
        Url url = new Url(baseUrl, e.File);
        IUrl relative = url.ToRelative(baseUrl);
        XmlNodeWrapper.SetAttribute(n, "File", relative.ToString());
      }

      XmlNodeWrapper.SetAttribute(n, "Message", e.Message);
      XmlNodeWrapper.SetAttribute(n, "LineIndex", e.LineIndex);
      XmlNodeWrapper.SetAttribute(n, "CharIndex", e.CharIndex);
      XmlNodeWrapper.SetAttribute(n, "Subsystem", e.Subsystem);
      XmlNodeWrapper.SetAttribute(n, "Target", e.Target);
      XmlNodeWrapper.SetAttribute(n, "ErrorID", e.ErrorID);
      return n.OuterXml;
    }

    /// <summary>
    /// The handlers are attached after the base context exists, and this is called before the
    /// licence check and the run.
    /// </summary>
    public override void InitExecContext()
    {
      base.InitExecContext();

      ExecContext.LogEntryEvent2 += new ExecContext.LogEntryDelegate2(LogEventEntry);
      ExecContext.IncProgressEvent += new ExecContext.IncProgressDelegate(ExecContext_IncProgressEvent);
      ExecContext.IncProgress2Event += new ExecContext.IncProgressDelegate(ExecContext_IncProgress2Event);
      ExecContext.SetProgressEvent += new ExecContext.SetProgressDelegate(ExecContext_SetProgressEvent);
      ExecContext.SetProgress2Event += new ExecContext.SetProgressDelegate(ExecContext_SetProgress2Event);
    }

    /// <summary>
    /// Handler for the IncProgress event of the Controller. Delegates call to the
    /// Progress object.
    /// </summary>
    /// <param name="d"></param>
    void ExecContext_IncProgressEvent(int d)
    {
      // Progress is forwarded only over a live channel, and any failure is ignored so that
      // reporting can never stop a build.
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.IncProgress(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, d);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// Handler for the IncProgress2 event of the Controller. Delegates call to the
    /// Progress object.
    /// </summary>
    /// <param name="d"></param>
    void ExecContext_IncProgress2Event(int d)
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.IncProgress2(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, d);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// Handler for the SetProgress event of the Controller. Delegates call to the
    /// Progress object, and sets the maximum value of the progress bar.
    /// We always restart the progress bar at v/max, and don't try and restart it.
    /// </summary>
    /// <param name="v"></param>
    /// <param name="max"></param>
    void ExecContext_SetProgressEvent(int v, int max)
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.SetProgress(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, v, max);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// Handler for the SetProgress2 event of the Controller. Delegates call to the
    /// Progress object, and sets the maximum value of the progress bar.
    /// We always restart the progress bar at v/max, and don't try and restart it.
    /// </summary>
    /// <param name="v"></param>
    /// <param name="max"></param>
    void ExecContext_SetProgress2Event(int v, int max)
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.SetProgress2(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, v, max);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    private void LogEventEntry(string tab, LogEntry e)
    {
      // Before the first BuildTarget call there is no status to count into, so entries logged
      // during loading or publishing before any build are not tallied. After a build they go into
      // that build's status until the next build replaces it.
      // The error tally is keyed by ErrorID and updated under mBuildSync, so entries logged from
      // more than one thread can't lose increments. Only entries with a real ErrorID are counted;
      // -1 means the entry is not tied to any coded error. Every entry is still sent below.
      if (mCurrentBuildStatus != null && e.ErrorID != -1)
      {
        lock (mBuildSync)
        {
          if (!mCurrentBuildStatus.ErrorCount.ContainsKey(e.ErrorID))
          {
            mCurrentBuildStatus.ErrorCount.Add(e.ErrorID, 0);
          }

          // For example, three entries logged with ErrorID 140006 leave ErrorCount[140006] at 3. The
          // first one adds the key with 0, and each entry then adds one.
          mCurrentBuildStatus.ErrorCount[e.ErrorID] = mCurrentBuildStatus.ErrorCount[e.ErrorID] + 1;
        }
      }

      //Sending build log entries, we limit these with a flag since they can be a bit excessive.
      if (mSendLogMessages && mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.Log(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, e);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// Merges the temporary message, warning and error files into one XML log in the target's
    /// output folder, then deletes the temporaries. When the target file can't be loaded, its name
    /// is used for all path parts.
    /// </summary>
    private void CreateLogFile(CatapultProject proj, ProcessTarget target, string logFilePath)
    {
      // Create log
      String logname = null;

      DateTime timestamp = DateTime.Now;
      String basename = null;
      String relativeFile = null;
      String relativeName = null;

      CatapultTargetFile file = proj.LoadTarget(target.Name);
      if (file != null)
      {
        basename = file.SourceUrl.GetFileName();
        relativeFile = file.SourceUrl.ToRelative(proj.TargetFolder).ToString();
        relativeName = file.SourceUrl.ToRelativeFileName(proj.TargetFolder);
      }
      else
      {
        basename = target.Name;
        relativeFile = target.Name;
        relativeName = target.Name;
      }

      // A -logFile name replaces the default name, but it is still placed under each target's
      // folder, so a batch writes one file of that name per target.
      if (!string.IsNullOrEmpty(logFilePath))
      {
        logname = logFilePath;
      }
      else
      {
        logname = basename + "." + B3.XmlKit.LogFile.Extension;
      }

      AppendLogFile = proj.OutputFolder.AddFolder(relativeName).AddFile(logname);

      LogLine(S.Get(18, "Saving log to \"{0}\""), AppendLogFile.ToFileSystemPath());

      LogFile output = new LogFile();
      XmlNodeWrapper.SetAttribute(output.Document.DocumentElement, "Description", String.Format(S.Get(225, "JalriVel V{1} Generated {0}"), relativeFile, 11));
      XmlNodeWrapper.SetAttribute(output.Document.DocumentElement, "Date", timestamp);

      System.Xml.XmlNode messageNode = XmlNodeWrapper.AcquireChild(output.Document.DocumentElement, output.MessageNodeName);
      System.Xml.XmlNode warningsNode = XmlNodeWrapper.AcquireChild(output.Document.DocumentElement, output.WarningsNodeName);
      System.Xml.XmlNode exceptionsNode = XmlNodeWrapper.AcquireChild(output.Document.DocumentElement, output.ErrorsNodeName);

      // Messages go in as text, while warnings and errors are inserted as XML fragments. Those
      // files must therefore hold well-formed entries, such as the ones GetAppendedEntry produces.
      if (MessagesLog.DoesFileExist())
      {
        messageNode.InnerText = FileSystem.Shared.TryReadStringFromDisk(MessagesLog);
      }
      if (WarningsLog.DoesFileExist())
      {
        warningsNode.InnerXml = FileSystem.Shared.TryReadStringFromDisk(WarningsLog);
      }
      if (ErrorsLog.DoesFileExist())
      {
        exceptionsNode.InnerXml = FileSystem.Shared.TryReadStringFromDisk(ErrorsLog);
      }

      // The old log is deleted before saving, so each build replaces the target's earlier log.
      FileSystem.Shared.TryDeleteFile(AppendLogFile);
      XmlDocumentWrapper.Save(output.Document, AppendLogFile);
      FileSystem.Shared.TryDeleteFile(ErrorsLog);
      FileSystem.Shared.TryDeleteFile(WarningsLog);
      FileSystem.Shared.TryDeleteFile(MessagesLog);
    }

    private void CreateLogFile(CatapultProject project, string exportFileName)
    {
      // Create log
      DateTime timestamp = DateTime.Now;
      // The name includes the export name and the local date and time. Colons from the time format
      // are changed to dots because Windows file names cannot contain them; for example, 14:05
      // becomes 14.05.
      string logName = string.Format("{0} - {1} [{2}].{3}", exportFileName, timestamp.ToLongDateString(), timestamp.ToShortTimeString(), B3.XmlKit.LogFile.Extension);
      logName = logName.Replace(":", ".");

      AppendLogFile = project.ReportsFolder.AddFile(logName);

      LogLine(S.Get(18, "Saving log to \"{0}\""), AppendLogFile.ToFileSystemPath());

      LogFile output = new LogFile();
      XmlNodeWrapper.SetAttribute(output.Document.DocumentElement, "Description", String.Format("JalriVel Export {0}", exportFileName));
      XmlNodeWrapper.SetAttribute(output.Document.DocumentElement, "Date", timestamp);

      System.Xml.XmlNode messageNode = XmlNodeWrapper.AcquireChild(output.Document.DocumentElement, output.MessageNodeName);
      System.Xml.XmlNode warningsNode = XmlNodeWrapper.AcquireChild(output.Document.DocumentElement, output.WarningsNodeName);
      System.Xml.XmlNode exceptionsNode = XmlNodeWrapper.AcquireChild(output.Document.DocumentElement, output.ErrorsNodeName);

      if (MessagesLog.DoesFileExist())
      {
        messageNode.InnerText = FileSystem.Shared.TryReadStringFromDisk(MessagesLog);
      }
      if (WarningsLog.DoesFileExist())
      {
        warningsNode.InnerXml = FileSystem.Shared.TryReadStringFromDisk(WarningsLog);
      }
      if (ErrorsLog.DoesFileExist())
      {
        exceptionsNode.InnerXml = FileSystem.Shared.TryReadStringFromDisk(ErrorsLog);
      }

      XmlDocumentWrapper.Save(output.Document, AppendLogFile);
      FileSystem.Shared.TryDeleteFile(ErrorsLog);
      FileSystem.Shared.TryDeleteFile(WarningsLog);
      FileSystem.Shared.TryDeleteFile(MessagesLog);
    }

    #endregion

    #region Implementation - Export Project Methods

    /// <summary>
    /// Loads the package creator by reflection from the application folder. The assembly must have
    /// a public parameterless FilePackageCreator, or creating it fails.
    /// </summary>
    private IFilePackageCreator LoadPackageController()
    {
      IUrl path = new Url("app:B3.FilePackageKit.dll");
      if (path.DoesFileExist())
      {
        String controllerName = "FilePackageCreator";
        String namespaceString = "B3.FilePackageKit";
        Assembly assembly = Assembly.LoadFrom(path.ToFileSystemPath());
        Type type = assembly.GetType(namespaceString + "." + controllerName);
        ConstructorInfo cons = type.GetConstructor(new Type[] { });
        IFilePackageCreator controller = (IFilePackageCreator)cons.Invoke(new Object[] { });

        return controller;
      }

      throw new AppKitException(S.Get(203, "Missing dll: ") + path.ToFileSystemPath());
    }

    /// <summary>
    /// Sets up the package: content and project roots, .fluser files left out, and the current user
    /// file copied as UserData.fluserzip. When the project is bound to source control, the package
    /// is built from a temporary copy with the binding removed, so the source project keeps its
    /// binding.
    /// </summary>
    private void InitFilePackageController(CatapultProject project, IFilePackageCreator p)
    {
      if (project == null)
      {
        return;
      }

      p.SourceUrl = project.SourceUrl;
      p.OriginalUrl = project.SourceUrl;

      p.PackageFileType = S.Get(204, "Flare Project Package");
      p.PackageExtension = CatapultProject.PackageExtension;
      p.RootFolders.Add("Content");
      p.RootFolders.Add("Project");
      p.ExcludeFilesPattern = "*.fluser";
      IUrl oldUrl = project.CurrentUserUrl.ToRelative(p.SourceUrl.ToFolder());
      IUrl newUrl = project.UsersFolder.AddFile("UserData", "fluserzip").ToRelative(p.SourceUrl.ToFolder());
      p.CopyFiles.Add(oldUrl, newUrl);

      // Remove bindings
      if (project.HasSourceControl())
      {
        LogLine(S.Get(205, "The project you are zipping is current bound to source control. JalriVel will remove the binding from the zipped copy of the project."));

        // workaround for remove binding, we must use a tempdir
        // change p.SourceUrl to tempdir
        // The contents are copied with existing files skipped, and the last .flprj found in the
        // copy becomes the package source. If none is found, SourceUrl still points at the bound
        // project.
        IUrl tempdir = Url.GenerateTemporaryDirectory();
        Url unboundProjectUrl = null;

        // Move files to temp dir
        FileSystem.Shared.TryCopyContents(FileCopy.SkipExisting, p.SourceUrl.ToFolder(), tempdir, "*.*");
        UrlList files = FileSystem.Shared.CollectFiles(tempdir, "*");
        foreach (Url file in files)
        {
          IUrl tempfile = tempdir.AddFile(file.Name);
          if (tempfile.HasExtensionIn("flprj"))
          {
            unboundProjectUrl = tempfile as Url;
          }
        }

        // Update p
        if (unboundProjectUrl != null)
        {
          using (CatapultProject tempproject = new CatapultProject())
          {
            tempproject.Load(unboundProjectUrl);
            tempproject.RemoveSourceControl();
            tempproject.Save();
          }
          p.SourceUrl = unboundProjectUrl;
        }
      }
    }

    #endregion

    /// <summary>
    /// Loads the content analyzer by reflection and connects it to the project. When the DLL is
    /// missing and missing-assembly exceptions are turned off, this returns null and the project
    /// gets no analyzer.
    /// </summary>
    private IContentAnalyzer LoadContentAnalyzer(CatapultProject project, ExecContext context)
    {
      String assemblyName = "B3.ContentAnalyzerKit";
      String className = "ContentAnalyzer";
      String typeName = assemblyName + "." + className;

      Url path = new Url("app:" + assemblyName + ".dll");
      if (!path.DoesFileExist())
      {
        if (GlobalVariables.DisableMissingAssemblyExceptions)
        {
          return null;
        }

        throw new ArgumentException(S.Get(206, "Missing DLL:"), path.ToFileSystemPath());
      }

      Assembly assembly = Assembly.LoadFrom(path.ToFileSystemPath());
      Type type = assembly.GetType(typeName);
      ConstructorInfo cons = type.GetConstructor(new Type[] { });
      IContentAnalyzer analyzer = (IContentAnalyzer)cons.Invoke(null);
      analyzer.AttachProject(project);
      analyzer.ExecContext = context;
      analyzer.Connect();
      return analyzer;
    }

    #region Build Notifications API Calls

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the build has started, this allows API (Studio) to update
    /// build warning / progress bars / other fun things.
    /// </summary>
    private void BuildStarted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.BuildStart(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the build complete event.
    /// </summary>
    /// <param name="outputPath"></param>
    /// <param name="buildWarnings"></param>
    /// <param name="buildErrors"></param>
    /// <param name="ignoredWarnings"></param>
    private void BuildCompleted(string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings)
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.BuildComplete(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, outputPath, buildWarnings, buildErrors, ignoredWarnings);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the build failed event.
    /// </summary>
    /// <param name="buildWarnings"></param>
    /// <param name="buildErrors"></param>
    /// <param name="ignoredWarnings"></param>
    private void BuildFailed(int buildWarnings, int buildErrors, int ignoredWarnings)
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.BuildFailed(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget, null, buildWarnings, buildErrors, ignoredWarnings);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the publish has started, this allows API (Studio) to update
    /// build warning / progress bars / other fun things.
    /// </summary>
    private void PublishStarted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.PublishStart(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the publish complete event.
    /// </summary>
    private void PublishCompleted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.PublishComplete(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the publish failed event.
    /// </summary>
    private void PublishFailed()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.PublishFailed(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the batch build has started, this allows API (Studio) to update
    /// build warning / progress bars / other fun things.
    /// </summary>
    private void BatchBuildStarted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.BatchBuildStart(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the batch build complete event.
    /// </summary>
    private void BatchBuildCompleted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.BatchBuildComplete(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the target started event.
    /// </summary>
    private void TargetStarted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.TargetStart(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    /// <summary>
    /// If the IPC channel has been created/opened, this is where we send off the target complete event.
    /// </summary>
    private void TargetCompleted()
    {
      if (mWrapper != null && mWrapper.Ping())
      {
        try
        {
          mWrapper.TargetComplete(CurrentBuildId, ProcessID, mCurrentTarget, mCurrentParentTarget);
        }
        catch
        {
          // We don't really care if this has succeded or not - a crash isn't a good use of resources.
        }
      }
    }

    #endregion

    #region Shared Source Control

    // <summary>
    // Sets the Sharepoint filesystem for Shared Source Control
    // </summary>
    private void InitializeSharePointFileSystem()
    {
      // If a SharePoint file system loads, it replaces the shared file system for the whole run.
      // That is why this happens before any project path is resolved.
      IControlProvider filesystem = ComponentLoader.TryLoadSharePointFileSystem();
      if (filesystem != null)
      {
        FileSystem.Shared = (B3.CoreKit.FileSystem)filesystem;
      }
    }

    #endregion

    #region Implementation - Help
    /// <summary>
    /// Lists only the main options. The remote, logging and sync options read in RunCompiler are
    /// not printed.
    /// </summary>
    protected override void ShowHelp()
    {
      System.Console.WriteLine(S.Get(7, "Usage: jalrivel -project <project file> [ -target <target name> ]"));
      System.Console.WriteLine("\t" + S.Get(226, @"jalrivel -export <project file> -settings <export project file name>"));
      System.Console.WriteLine();
      System.Console.WriteLine(S.Get(208, "Options:"));
      System.Console.WriteLine("\t{0,10}\t{1}", "-project", S.Get(209, @"Compile all or a single target in the specified project."));
      System.Console.WriteLine("\t{0,10}\t{1}", "-target", S.Get(210, @"Name of the target to compile. If not specified, compiles all targets."));
      System.Console.WriteLine("\t{0,10}\t{1}", "-export", S.Get(211, @"Exports the project using the settings in the specified file."));
      System.Console.WriteLine("\t{0,10}\t{1}", "-settings", S.Get(227, @"Name of the export project file to use when exporting the project."));
    }
    #endregion
  }
}
