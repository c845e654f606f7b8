using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Console.CatapultCompiler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>
  /// Starts the program through Run(string[] args) as Main does, but begins behind the licence
  /// check: Run() makes the ExecContext and calls the private RunCompiler or RunExporter.
  /// </summary>
  public class BehindLicence : CatapultCompilerConsoleApplication
  {
    public int Code;
    public string Out;
    public string Error;

    protected override int Run()
    {
      InitExecContext();
      bool export = GetStringArgument("export", null) != null;
      MethodInfo method = typeof(CatapultCompilerConsoleApplication).GetMethod(export ? "RunExporter" : "RunCompiler", BindingFlags.NonPublic | BindingFlags.Instance);
      try
      {
        return (int)method.Invoke(this, new object[] { GetStringArgument(export ? "export" : "project", null) });
      }
      catch (TargetInvocationException ex)
      {
        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        throw;
      }
    }

    public static BehindLicence Start(params string[] args)
    {
      BehindLicence app = new BehindLicence();
      TextWriter stdout = System.Console.Out, stderr = System.Console.Error;
      StringWriter o = new StringWriter(), e = new StringWriter();
      System.Console.SetOut(o);
      System.Console.SetError(e);
      try { app.Code = app.Run(args); }
      finally
      {
        System.Console.SetOut(stdout);
        System.Console.SetError(stderr);
      }
      app.Out = o.ToString();
      app.Error = e.ToString();
      return app;
    }
  }

  /// <summary>A small project in a temporary folder: two topics and an HTML5 target. The folder
  /// beside it with the suffix "_out" is removed with it.</summary>
  public class TestProject : IDisposable
  {
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "jalrivel_" + Guid.NewGuid().ToString("N"));

    public TestProject()
    {
      Write("P.flprj", "<CatapultProject />");
      Write("Content/Topic.htm", "<html data-conditions=\"Web\"><body><a href=\"Sub/Other.htm\">Other</a></body></html>");
      Write("Content/Sub/Other.htm", "<html data-filetags=\"Review\"><body><a href=\"../Topic.htm\">Back</a></body></html>");
      Write("Project/Targets/HTML5.fltar", "<CatapultTarget Type=\"HTML5\" />");
    }

    public string Project { get { return Path.Combine(Folder, "P.flprj"); } }

    public string Path2(string relative) { return Path.Combine(Folder, relative); }

    public TestProject Write(string relative, string text)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(Path2(relative)));
      File.WriteAllText(Path2(relative), text);
      return this;
    }

    public string Read(string relative) { return File.ReadAllText(Path2(relative)); }

    public bool Has(string relative) { return File.Exists(Path2(relative)); }

    public BehindLicence Build(params string[] args)
    {
      string[] all = new string[args.Length + 2];
      all[0] = "-project";
      all[1] = Project;
      args.CopyTo(all, 2);
      return BehindLicence.Start(all);
    }

    public void Dispose()
    {
      foreach (string folder in new[] { Folder, Folder + "_out" })
      {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
      }
    }
  }
}
