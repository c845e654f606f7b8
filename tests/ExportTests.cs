using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Console.CatapultCompiler;
using Xunit;

namespace Tests
{
  public class ExportTests
  {
    private static BehindLicence Export(TestProject p, string attributes, params string[] args)
    {
      p.Write("Project/Exports/E.flexp", ("<CatapultExportProject DestinationPath=\"{out}\" DestinationName=\"Copy\" " + attributes + " />").Replace("{out}", p.Folder + "_out"));
      return BehindLicence.Start(new[] { "-export", p.Project, "-settings", "E" }.Concat(args).ToArray());
    }

    private static string Out(TestProject p, string relative) { return Path.Combine(p.Folder + "_out/Copy", relative); }

    [Fact]
    public void ExportsTheProjectAndWritesItsLog()
    {
      using (TestProject p = new TestProject())
      {
        p.Write("Output/HTML5/Topic.htm", "built");
        BehindLicence app = Export(p, "ExportType=\"Template\" TemplateFolder=\"{out}\" TemplateName=\"Copy\"", "-log");
        Assert.Equal(0, app.Code);
        Assert.Equal(p.Read("Content/Sub/Other.htm"), File.ReadAllText(Out(p, "Content/Sub/Other.htm")));
        Assert.True(File.Exists(Out(p, "Project/Targets/HTML5.fltar")));
        Assert.False(Directory.Exists(Out(p, "Output")));
        string log = Directory.GetFiles(p.Path2("Project/Reports"), "Copy - *.mclog").Single();
        Assert.Contains("Exported Content/Topic.htm", File.ReadAllText(log));
      }
    }

    [Theory]
    [InlineData("E.flexp", "", 3001)]
    [InlineData("<CatapultExportProject DestinationType=\"Sideways\" />", "", 3002)]
    [InlineData("<CatapultExportProject DestinationPath=\"out\" />", "", 3004)]
    [InlineData("<CatapultExportProject ExportType=\"Template\" TemplateName=\"T\" />", "", 3007)]
    [InlineData("", "DestinationType=\"Xhtml\"", 3008)]
    [InlineData("", "DestinationType=\"Xhtml\" TargetPath=\"/no/such.fltar\"", 3009)]
    [InlineData("", "DestinationType=\"XhtmlConditional\"", 3010)]
    [InlineData("", "DestinationType=\"FileTags\"", 3011)]
    [InlineData("", "DestinationType=\"FilesToFolder\"", 3012)]
    public void FaultyExportFilesGiveTheirOwnCodes(string file, string attributes, int code)
    {
      using (TestProject p = new TestProject())
      {
        if (file.EndsWith(".flexp"))
        {
          Assert.Equal(code, BehindLicence.Start("-export", p.Project, "-settings", "E").Code);
          p.Write("Project/Exports/Other.flexp", "<CatapultExportProject />");
        }
        else if (file.Length > 0)
        {
          p.Write("Project/Exports/E.flexp", file);
        }
        BehindLicence app = file.Length > 0 ? BehindLicence.Start("-export", p.Project, "-settings", "E") : Export(p, attributes);
        Assert.Equal(code, app.Code);
      }
    }

    [Fact]
    public void ProjectExportPacksTheCopyWithoutItsSourceControlBinding()
    {
      using (TestProject p = new TestProject().Write("P.flprj", "<CatapultProject SourceControl=\"git\" />"))
      {
        p.Write("Project/Users/" + Environment.UserName + ".fluser", "<User />");
        BehindLicence app = Export(p, "");
        Assert.Equal(0, app.Code);
        Assert.Contains("bound to source control", app.Out);
        Assert.Contains("SourceControl", File.ReadAllText(Out(p, "P.flprj")));
        using (ZipArchive zip = ZipFile.OpenRead(Out(p, "../Copy.flprjzip")))
        {
          string[] names = zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
          Assert.Equal(new[] { "Content/Sub/Other.htm", "Content/Topic.htm", "P.flprj", "Project/Exports/E.flexp", "Project/Targets/HTML5.fltar", "Project/Users/UserData.fluserzip" }, names);
          using (StreamReader r = new StreamReader(zip.GetEntry("P.flprj").Open()))
          {
            Assert.DoesNotContain("SourceControl", r.ReadToEnd());
          }
        }
      }
    }

    [Theory]
    [InlineData("DestinationType=\"XhtmlConditional\" ConditionTagExpression=\"Web\"", "Content/Topic.htm", "Content/Sub/Other.htm")]
    [InlineData("DestinationType=\"FileTags\" FileTagExpression=\"Print,Review\"", "Content/Sub/Other.htm", "Content/Topic.htm")]
    [InlineData("DestinationType=\"Xhtml\" TargetPath=\"{0}/Project/Targets/HTML5.fltar\"", "Project/Targets/HTML5.fltar", "Project/Targets/Other.fltar")]
    public void SelectiveExportsKeepOnlyTheMatchingFiles(string attributes, string kept, string dropped)
    {
      using (TestProject p = new TestProject().Write("Project/Targets/Other.fltar", "<CatapultTarget />"))
      {
        BehindLicence app = Export(p, "ExportType=\"Template\" TemplateFolder=\"{out}\" TemplateName=\"Copy\" " + string.Format(attributes, p.Folder));
        Assert.Equal(0, app.Code);
        Assert.True(File.Exists(Out(p, kept)));
        Assert.False(File.Exists(Out(p, dropped)));
      }
    }
  }
}
