using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using B3.ConsoleLicensingKit;
using Console.CatapultCompiler;
using Xunit;

namespace Tests
{
  public class StartTests
  {
    /// <summary>
    /// Runs the built executable under mono and returns stdout followed by stderr, so assertions
    /// need not care which stream a message used.
    /// </summary>
    private static string Mono(out int code, params string[] args)
    {
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jalrivel.exe");
      ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      using (Process p = Process.Start(info))
      {
        string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        // Both streams are read before waiting, and ExitCode is only read after exit.
        p.WaitForExit();
        code = p.ExitCode;
        return text;
      }
    }

    [Fact]
    public void NoArgumentsPrintsTheUsageAndExitsZero()
    {
      int code;
      string text = Mono(out code);
      Assert.Equal(0, code);
      Assert.Contains("Usage: jalrivel -project <project file>", text);
      Assert.Contains("-settings", text);
    }

    [Fact]
    public void AnyRunWithArgumentsIsRefusedByTheLicenceCheck()
    {
      int code;
      string text = Mono(out code, "-project", "some.flprj", "-sessionId", "7");
      // Process exit codes on Unix keep only the low 8 bits, so the refusal code is masked.
      Assert.Equal(ConsoleLicensingWrapper.LicenseRefused & 0xFF, code);
      Assert.Contains("no licence could be validated for session 7", text);

      // As Main does: the licence controller is shut down after the refusal.
      CatapultCompilerConsoleApplication app = new CatapultCompilerConsoleApplication();
      // The finally block shuts the controller down even if the assertion fails.
      try { Assert.Equal(ConsoleLicensingWrapper.LicenseRefused, app.Run(new[] { "-export", "x.flprj" })); }
      finally { app.ShutdownLicenseController(); }
      // The wrapper is a private instance field, so reflection is needed to check it.
      FieldInfo wrapper = typeof(CatapultCompilerConsoleApplication).GetField("mLicenseWrapper", BindingFlags.NonPublic | BindingFlags.Instance);
      Assert.True(((ConsoleLicensingWrapper)wrapper.GetValue(app)).IsShutDown);
    }

    /// <summary>
    /// Argument errors exit -1 and a missing project exits 2006. The last row shows that a negative
    /// -remoteProcessId is accepted and checking continues to the project file.
    /// </summary>
    [Theory]
    [InlineData(new[] { "stray" }, -1, "Unexpected argument: stray")]
    [InlineData(new[] { "-project", "missing.flprj" }, 2006, "missing.flprj does not exist")]
    [InlineData(new[] { "-project", "missing.flprj", "-remoteProcessId", "abc" }, -1, "-remoteProcessId must be a whole number")]
    [InlineData(new[] { "-export", "missing.flprj" }, -1, "Missing console argument: -settings")]
    [InlineData(new[] { "-project", "missing.flprj", "-remoteProcessId", "-5", "-log" }, 2006, "does not exist")]
    public void ArgumentsAndCodedExits(string[] args, int code, string message)
    {
      BehindLicence app = BehindLicence.Start(args);
      Assert.Equal(code, app.Code);
      Assert.Contains(message, app.Error);
    }
  }
}
