using System.IO;
using Console.CatapultCompiler;
using Xunit;

namespace Tests
{
  public class PublishTests
  {
    /// <summary>
    /// Builds a fresh project whose HTML5 target names Site.fldes by default, so most tests only
    /// vary the destination file.
    /// </summary>
    private static TestProject Project(string destination, string target = "<Destination Name=\"Site.fldes\" />")
    {
      return Project(new TestProject(), destination, target);
    }

    private static TestProject Project(TestProject p, string destination, string target = "<Destination Name=\"Site.fldes\" />")
    {
      p.Write("Project/Targets/HTML5.fltar", "<CatapultTarget>" + target + "</CatapultTarget>");
      return p.Write("Project/Destinations/Site.fldes", destination);
    }

    [Fact]
    public void PublishesTheOutputToAFolder()
    {
      using (TestProject p = new TestProject())
      {
        // The output folder sits next to the project folder and is reached with "../" plus its
        // folder name.
        string site = p.Folder + "_out";
        Project(p, "<CatapultDestination PublishType=\"FileSystem\" Directory=\"../" + Path.GetFileName(site) + "\" />");
        BehindLicence app = p.Build("-publishTarget");
        Assert.Equal(0, app.Code);
        Assert.Equal(p.Read("Output/HTML5/Sub/Other.htm"), File.ReadAllText(Path.Combine(site, "Sub/Other.htm")));
        Assert.True(File.Exists(Path.Combine(site, "Default.htm")));
        Assert.Contains("Publish complete.", app.Out);
      }
    }

    [Fact]
    public void SkipsAndFailuresAreLoggedWithTheirIds()
    {
      // Port 1 on loopback, so once credentials exist the send is attempted and expected to fail.
      const string ftp = "<CatapultDestination PublishType=\"Ftp\" Host=\"127.0.0.1\" Port=\"1\" />";
      // An empty target has no Destination element, so publishing is skipped and the exit code
      // stays 0.
      using (TestProject p = Project(ftp, ""))
      {
        BehindLicence app = p.Build("-publishTarget");
        Assert.Contains("Error 140001: Publish skipped: No destination selected.", app.Error);
        Assert.Equal(0, app.Code);
      }
      // The target names a destination file that was never written.
      using (TestProject p = Project(ftp, "<Destination Name=\"Elsewhere.fldes\" />"))
      {
        BehindLicence app = p.Build("-publishTarget");
        Assert.Contains("Error 140003: Publish failed: Destination file not found:", app.Error);
        Assert.Equal(CatapultCompilerConsoleReturnCodes.PublishTargetFailed, app.Code);
      }
      // No Users registry exists yet, so credential loading fails before anything is sent.
      using (TestProject p = Project(ftp))
      {
        BehindLicence app = p.Build("-publishTarget");
        Assert.Contains("Error 140005: Publish failed: Unable to load credentials for server: 127.0.0.1", app.Error);
        Assert.DoesNotContain("Sent ", app.Out);
        Assert.Equal(CatapultCompilerConsoleReturnCodes.PublishTargetFailed, app.Code);

        // With credentials the send itself is tried, and its failure logged.
        p.Write("Project/Users/Site.flreg", "<Registry><Folder Name=\"PasswordSafe\"><Value Name=\"127.0.0.1\">me:pw</Value></Folder></Registry>");
        // Same project rebuilt, now with a password entry for the host.
        app = p.Build("-publishTarget");
        Assert.Contains("Error 140006: Publish failed:", app.Error);
        Assert.Equal(CatapultCompilerConsoleReturnCodes.PublishTargetFailed, app.Code);
      }
      using (TestProject p = Project("<CatapultDestination Directory=\"site\" />"))
      {
        // Rewriting the target as PDF means the target is not built, so publishing must be
        // skipped.
        p.Write("Project/Targets/HTML5.fltar", "<CatapultTarget Type=\"PDF\"><Destination Name=\"Site.fldes\" /></CatapultTarget>");
        BehindLicence app = p.Build("-publishTarget");
        Assert.Contains("Error 140000: Publish skipped: Target not built.", app.Error);
        // The skip must leave no published folder behind.
        Assert.False(Directory.Exists(p.Path2("site")));
      }
    }
  }
}
