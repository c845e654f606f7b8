// Stand-in for the maker's B3.ConsoleKit, which can't be had: the console program's base class
// (argument parsing, help, coded exits, console output and the append logs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

using B3.CoreKit;
using B3.XmlKit;

namespace B3.ConsoleKit
{
  public delegate void RaiseCodedExceptionHandler(string format, int code, params object[] args);

  /// <summary>An exception whose code becomes the program's exit code.</summary>
  public class CodedException : Exception
  {
    public CodedException(string message, int code) : base(message) { Code = code; }
    public int Code { get; private set; }
  }

  public abstract class ConsoleApplication
  {
    private readonly Dictionary<string, string> mArguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public bool ShowHelpOnZeroArguments { get; set; }
    public string Title { get; set; }
    public string Company { get; set; }
    public bool Verbose { get; set; }
    public virtual string RegistryRoot { get { return Title; } }
    public ExecContext ExecContext { get; private set; }

    // While AppendToLogFile is on, messages go to MessagesLog and the GetAppendedEntry XML of
    // warnings and errors to WarningsLog and ErrorsLog.
    public bool AppendToLogFile { get; set; }
    public IUrl AppendLogBaseUrl { get; set; }
    public IUrl AppendLogTargetBaseUrl { get; set; }
    public IUrl AppendLogFile { get; set; }
    public IUrl MessagesLog { get; set; }
    public IUrl WarningsLog { get; set; }
    public IUrl ErrorsLog { get; set; }
    public LogFile LogFile { get; set; }

    /// <summary>
    /// Reads "-name value" pairs and bare "-flag"s (a value may be a negative number), shows the
    /// help when there are no arguments, then runs. A coded exception exits with its code, any
    /// other with -1; both print their message.
    /// </summary>
    public int Run(string[] args)
    {
      try
      {
        mArguments.Clear();
        for (int i = 0; i < args.Length; i++)
        {
          if (args[i].Length < 2 || args[i][0] != '-')
          {
            throw new ArgumentException("Unexpected argument: " + args[i]);
          }
          double number;
          bool hasValue = i + 1 < args.Length && (!args[i + 1].StartsWith("-") || double.TryParse(args[i + 1], out number));
          mArguments[args[i].Substring(1)] = hasValue ? args[++i] : null;
        }

        if (args.Length == 0 && ShowHelpOnZeroArguments)
        {
          ShowHelp();
          return 0;
        }
        return Run();
      }
      catch (CodedException ex)
      {
        System.Console.Error.WriteLine(ex.Message);
        return ex.Code;
      }
      catch (Exception ex)
      {
        System.Console.Error.WriteLine(ex.Message);
        return -1;
      }
    }

    protected abstract int Run();

    protected virtual void ShowHelp()
    {
      System.Console.WriteLine(Title);
    }

    public virtual void InitExecContext()
    {
      ExecContext = new ExecContext();
      ExecContext.LogLineEvent += WriteMessage;
      ExecContext.LogEntryEvent2 += WriteEntry;
    }

    public string GetStringArgument(string name, string defaultValue)
    {
      string value;
      return mArguments.TryGetValue(name, out value) && value != null ? value : defaultValue;
    }

    /// <summary>A bare flag is true; "-name false" is false.</summary>
    public bool GetBoolArgument(string name, bool defaultValue)
    {
      string value;
      if (!mArguments.TryGetValue(name, out value))
      {
        return defaultValue;
      }
      bool result;
      return value == null || !bool.TryParse(value, out result) || result;
    }

    public int GetIntArgument(string name, int defaultValue)
    {
      string value = GetStringArgument(name, null);
      int result;
      if (value == null)
      {
        return defaultValue;
      }
      if (!int.TryParse(value, out result))
      {
        throw new ArgumentException(String.Format("The argument -{0} must be a whole number: {1}", name, value));
      }
      return result;
    }

    public void CheckStringArgument(string name)
    {
      if (String.IsNullOrEmpty(GetStringArgument(name, null)))
      {
        throw new ArgumentException("Missing console argument: -" + name);
      }
    }

    public void RaiseCodedException(string format, int code, params object[] args)
    {
      throw new CodedException(args != null && args.Length > 0 ? String.Format(format, args) : format, code);
    }

    protected virtual void LogLine(string format, params object[] args)
    {
      ExecContext.LogLine("Output", args != null && args.Length > 0 ? String.Format(format, args) : format);
    }

    protected virtual string GetAppendedEntry(LogEntry e)
    {
      return "<LogEntry Message=\"" + SecurityElement.Escape(e.Message ?? "") + "\" />";
    }

    private void WriteMessage(string tab, string message)
    {
      System.Console.WriteLine(message);
      Append(MessagesLog, message);
    }

    private void WriteEntry(string tab, LogEntry e)
    {
      bool warning = tab == "Warnings";
      System.Console.Error.WriteLine("{0} {1}: {2}", warning ? "Warning" : "Error", e.ErrorID, e.Message);
      if (AppendToLogFile)
      {
        Append(warning ? WarningsLog : ErrorsLog, GetAppendedEntry(e));
      }
    }

    private void Append(IUrl file, string text)
    {
      if (AppendToLogFile && file != null)
      {
        File.AppendAllText(file.ToFileSystemPath(), text + Environment.NewLine);
      }
    }
  }
}
