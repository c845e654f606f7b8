using System.IO;
using System.Xml;
using Console.CatapultCompiler;
using Xunit;

namespace Tests
{
  public class BuildTests
  {
    [Fact]
    public void BuildsEveryTargetIntoItsOutputFolder()
    {
      using (TestProject p = new TestProject().Write("Project/Targets/Web/Second.fltar", "<CatapultTarget Type=\"WebHelpMobile\" StartPage=\"index.htm\" />"))
      {
        BehindLicence app = p.Build();
        Assert.Equal(0, app.Code);
        Assert.Equal(p.Read("Content/Sub/Other.htm"), p.Read("Output/HTML5/Sub/Other.htm"));
        Assert.Contains("href=\"Topic.htm\"", p.Read("Output/HTML5/Default.htm"));
        Assert.True(p.Has("Output/Web/Second/index.htm"));
        Assert.Contains("Compiling target HTML5...", app.Out);
      }
    }

    [Fact]
    public void BuildsOneTargetByNameAndRefusesAnUnknownOne()
    {
      using (TestProject p = new TestProject().Write("Project/Targets/Other.fltar", "<CatapultTarget />"))
      {
        Assert.Equal(0, p.Build("-target", "html5").Code);
        Assert.True(p.Has("Output/HTML5/Topic.htm"));
        Assert.False(p.Has("Output/Other/Topic.htm"));

        BehindLicence app = p.Build("-target", "Nope");
        Assert.Equal(CatapultCompilerConsoleReturnCodes.TargetNotFound, app.Code);
        Assert.Contains("The target file Nope does not exist.", app.Error);
      }
    }

    [Fact]
    public void BuildsABatchAndRefusesMissingFiles()
    {
      using (TestProject p = new TestProject().Write("Project/Targets/Other.fltar", "<CatapultTarget />"))
      {
        p.Write("Project/Targets/Nightly.flbat", "<CatapultBatchTarget><Target Name=\"Other\" /><Target Name=\"HTML5\" Build=\"false\" /></CatapultBatchTarget>");
        Assert.Equal(0, p.Build("-batch", "Nightly").Code);
        Assert.True(p.Has("Output/Other/Topic.htm"));
        Assert.False(p.Has("Output/HTML5/Topic.htm"));

        Assert.Equal(CatapultCompilerConsoleReturnCodes.BatchFileDoesNotExist, p.Build("-batch", "Weekly").Code);
        Assert.Equal(CatapultCompilerConsoleReturnCodes.ProjectFileDoesNotExist, BehindLicence.Start("-project", p.Path2("None.flprj")).Code);
      }
    }

    [Fact]
    public void RemoteArgumentsReplaceOrAddToTheBuildAndPublishFlags()
    {
      using (TestProject p = new TestProject())
      {
        p.Write("Project/Targets/B.flbat", "<CatapultBatchTarget><Target Name=\"HTML5\" /></CatapultBatchTarget>");

        // With remote arguments, unset flags turn the batch file's build off.
        BehindLicence app = p.Build("-batch", "B", "-useRemoteArguments");
        Assert.Equal(0, app.Code);
        Assert.False(p.Has("Output/HTML5/Topic.htm"));

        // Publish only: a target that is not up to date is built first; it has no destination.
        app = p.Build("-batch", "B", "-useRemoteArguments", "-publishTarget");
        Assert.True(p.Has("Output/HTML5/Topic.htm"));
        Assert.Contains("Error 140001: Publish skipped: No destination selected.", app.Error);

        // Without remote arguments the flags can only turn publishing on: the build stays.
        app = p.Build("-target", "HTML5", "-publishTarget", "-viewAfterBuild");
        Assert.Contains("Compiling target HTML5...", app.Out);
        Assert.Contains("140001", app.Error);
        Assert.DoesNotContain("View output:", app.Out);

        app = p.Build("-useRemoteArguments", "-buildTarget", "-viewAfterBuild");
        Assert.Contains("View output: " + p.Path2("Output/HTML5/Default.htm"), app.Out);
        Assert.DoesNotContain("140001", app.Error);
      }
    }

    [Fact]
    public void BrokenLinksAndTargetsWithoutCompilerSetTheExitCode()
    {
      using (TestProject p = new TestProject().Write("Content/Broken.htm", "<a href=\"Gone.htm\">x</a><img src=\"http://example.org/a.png\">"))
      {
        BehindLicence app = p.Build();
        Assert.Equal(CatapultCompilerConsoleReturnCodes.MissingLinkedFile, app.Code);
        Assert.Contains("Warning 10001: Broken link in Broken.htm: Gone.htm", app.Error);

        p.Write("Project/Targets/HTML5.fltar", "<CatapultTarget IgnoreWarnings=\"10001\" />");
        Assert.Equal(0, p.Build().Code);

        p.Write("Project/Targets/HTML5.fltar", "<CatapultTarget Type=\"PDF\" />");
        app = p.Build();
        Assert.Equal(CatapultCompilerConsoleReturnCodes.BuildTargetFailed, app.Code);
        Assert.Contains("Error 10085: Warning: No compiler available for target HTML5", app.Error);
      }
    }

    [Fact]
    public void LogWritesOneXmlLogPerTargetFromTheMergedMessages()
    {
      using (TestProject p = new TestProject().Write("Content/Broken.htm", "<a href=\"Gone.htm\">x</a>"))
      {
        p.Write("Project/Targets/Missing.flbat", "<CatapultBatchTarget><Target Name=\"HTML5\" /><Target Name=\"Gone\" /></CatapultBatchTarget>");
        string messages = Path.Combine(p.Folder, "messages.txt");
        Assert.Equal(CatapultCompilerConsoleReturnCodes.BuildTargetFailed, p.Build("-batch", "Missing", "-log", "-logFile", "build.mclog", "-messagesLogFile", messages).Code);

        XmlDocument log = new XmlDocument();
        log.Load(p.Path2("Output/HTML5/build.mclog"));
        XmlElement root = log.DocumentElement;
        Assert.Equal("JalriVel V11 Generated HTML5.fltar", root.GetAttribute("Description"));
        Assert.Contains("Copied Sub/Other.htm", root["Messages"].InnerText);
        XmlElement warning = (XmlElement)root["Warnings"].FirstChild;
        Assert.Equal("10001", warning.GetAttribute("ErrorID"));
        Assert.Equal("../../Content/Broken.htm", warning.GetAttribute("File"));
        Assert.False(File.Exists(messages));

        // A target whose file is missing still gets its log, with the error.
        log.Load(p.Path2("Output/Gone/build.mclog"));
        Assert.Equal("10084", ((XmlElement)log.DocumentElement["Errors"].FirstChild).GetAttribute("ErrorID"));

        p.Build("-target", "HTML5", "-log");
        Assert.True(p.Has("Output/HTML5/HTML5.mclog"));
      }
    }

    [Theory]
    [InlineData(1, 1, 0, 0, 0, 0)]
    [InlineData(2, 1, 1, 0, 0, 1)]
    [InlineData(1, 1, 1, 1, 0, 2)]
    [InlineData(1, 1, 0, 1, 10001, 4)]
    [InlineData(1, 1, 0, 0, 10089, 5)]
    [InlineData(1, 1, 0, 0, 10000, 6)]
    [InlineData(1, 1, 0, 0, 10001, 7)]
    [InlineData(1, 1, 0, 0, 140006, 3)]
    public void ErrorCodeChecksRunInOrder(int targets, int built, int attempts, int errors, int errorID, int expected)
    {
      ProjectBuildStatus status = new ProjectBuildStatus(targets) { BuildCount = built, PublishAttempts = attempts };
      BuildStatusValues values = new BuildStatusValues { Exceptions = errors, Warnings = errorID == 0 ? 0 : 1 };
      if (errorID != 0)
      {
        values.ErrorCount[errorID] = 1;
      }
      status.Add(values);
      Assert.Equal(expected, status.GetErrorCode());
    }
  }
}
