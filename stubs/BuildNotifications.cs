// Stand-in for the maker's Client.Service.BuildNotifications, the authoring program's local
// notification channel, which can't be had: it connects to remoteAddress (host:port) over TCP and
// writes one tab-separated line per event: event name, build id, process id, target, parent target,
// then the event's values. The first line, "Connect", names the client process and its id.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;

using B3.CommonInterfacesKit;
using B3.CoreKit;

namespace Client.Service.BuildNotifications
{
  public class BuildServiceWrapper : IBuildServiceWrapper
  {
    private readonly string mAddress;
    private readonly string mRemoteProcess;
    private readonly int mRemoteProcessId;
    private TcpClient mClient;
    private StreamWriter mWriter;

    public BuildServiceWrapper(string remoteAddress, string remoteProcess, int remoteProcessId)
    {
      mAddress = remoteAddress;
      mRemoteProcess = remoteProcess;
      mRemoteProcessId = remoteProcessId;
    }

    public Exception OpenError { get; set; }

    public void Open()
    {
      int colon = mAddress.LastIndexOf(':');
      TcpClient client = new TcpClient(mAddress.Substring(0, colon), int.Parse(mAddress.Substring(colon + 1)));
      mWriter = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
      mClient = client;
      mWriter.WriteLine("Connect\t{0}\t{1}", mRemoteProcess, mRemoteProcessId);
    }

    public bool TryOpen()
    {
      try
      {
        Open();
        return true;
      }
      catch (Exception ex)
      {
        OpenError = ex;
        return false;
      }
    }

    public void Close()
    {
      if (mClient != null)
      {
        mWriter.Dispose();
        mClient.Close();
      }
      mClient = null;
    }

    /// <summary>True while connected and, where a remote process id was given, while it runs.</summary>
    public bool Ping()
    {
      if (mClient == null || !mClient.Connected)
      {
        return false;
      }
      if (mRemoteProcessId < 0)
      {
        return true;
      }
      try
      {
        return !Process.GetProcessById(mRemoteProcessId).HasExited;
      }
      catch (ArgumentException)
      {
        return false;
      }
    }

    private void Send(string name, Guid id, int processId, string target, string parentTarget, params object[] values)
    {
      object[] fields = new object[] { name, id, processId, target, parentTarget }.Concat(values).ToArray();
      mWriter.WriteLine(string.Join("\t", fields.Select(f => Convert.ToString(f).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '))));
    }

    public void IncProgress(Guid id, int processId, string target, string parentTarget, int dx) { Send("IncProgress", id, processId, target, parentTarget, dx); }
    public void IncProgress2(Guid id, int processId, string target, string parentTarget, int dx) { Send("IncProgress2", id, processId, target, parentTarget, dx); }
    public void SetProgress(Guid id, int processId, string target, string parentTarget, int v, int max) { Send("SetProgress", id, processId, target, parentTarget, v, max); }
    public void SetProgress2(Guid id, int processId, string target, string parentTarget, int v, int max) { Send("SetProgress2", id, processId, target, parentTarget, v, max); }
    public void Log(Guid id, int processId, string target, string parentTarget, LogEntry data) { Send("Log", id, processId, target, parentTarget, data.ErrorID, data.Subsystem, data.File, data.Message); }
    public void BuildStart(Guid id, int processId, string target, string parentTarget) { Send("BuildStart", id, processId, target, parentTarget); }
    public void BuildComplete(Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings) { Send("BuildComplete", id, processId, target, parentTarget, outputPath, buildWarnings, buildErrors, ignoredWarnings); }
    public void BuildFailed(Guid id, int processId, string target, string parentTarget, string outputPath, int buildWarnings, int buildErrors, int ignoredWarnings) { Send("BuildFailed", id, processId, target, parentTarget, outputPath, buildWarnings, buildErrors, ignoredWarnings); }
    public void PublishStart(Guid id, int processId, string target, string parentTarget) { Send("PublishStart", id, processId, target, parentTarget); }
    public void PublishComplete(Guid id, int processId, string target, string parentTarget) { Send("PublishComplete", id, processId, target, parentTarget); }
    public void PublishFailed(Guid id, int processId, string target, string parentTarget) { Send("PublishFailed", id, processId, target, parentTarget); }
    public void BatchBuildStart(Guid id, int processId, string target, string parentTarget) { Send("BatchBuildStart", id, processId, target, parentTarget); }
    public void BatchBuildComplete(Guid id, int processId, string target, string parentTarget) { Send("BatchBuildComplete", id, processId, target, parentTarget); }
    public void TargetStart(Guid id, int processId, string target, string parentTarget) { Send("TargetStart", id, processId, target, parentTarget); }
    public void TargetComplete(Guid id, int processId, string target, string parentTarget) { Send("TargetComplete", id, processId, target, parentTarget); }

    public void Dispose() { Close(); }
  }
}
