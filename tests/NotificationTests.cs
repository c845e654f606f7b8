using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
  public class NotificationTests
  {
    private static readonly string Id = "6f1c2b9e-0d0a-4a57-9a43-3c9b1c7e2f10";

    /// <summary>Runs a build against an HTTP listener on 127.0.0.1 and returns each request as
    /// "Route|JSON body".</summary>
    private static List<string> Cloud(TestProject p, params string[] args)
    {
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      List<string> requests = new List<string>();
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/");
      listener.Start();
      Thread server = new Thread(() =>
      {
        try
        {
          while (true)
          {
            HttpListenerContext c = listener.GetContext();
            using (StreamReader r = new StreamReader(c.Request.InputStream))
            {
              lock (requests) requests.Add(c.Request.Url.PathAndQuery.Substring(5) + "|" + r.ReadToEnd());
            }
            c.Response.Close();
          }
        }
        catch (Exception) { }
      });
      server.Start();
      BehindLicence app = p.Build(new[] { "-remoteAddress", "http://127.0.0.1:" + port + "/api/", "-remoteServerType", "Cloud", "-buildId", Id }.Concat(args).ToArray());
      listener.Close();
      server.Join();
      Assert.Equal(0, app.Code);
      return requests;
    }

    private static string Routes(IEnumerable<string> requests)
    {
      return string.Join(" ", requests.Select(r => r.Split('?', '|')[0]).Where(r => !r.Contains("Progress")));
    }

    [Fact]
    public void CloudBuildPostsEveryEventWithTheBuildId()
    {
      using (TestProject p = new TestProject())
      {
        List<string> requests = Cloud(p);
        Assert.Equal("TargetStart BuildStart BuildComplete TargetComplete", Routes(requests));
        Assert.Contains(requests, r => r.StartsWith("SetProgress?v=0&max=3|"));
        Assert.Contains(requests, r => r.StartsWith("IncProgress?dx=1|"));
        Assert.Contains(requests, r => r.StartsWith("SetProgress2?v=0&max=2|"));
        JObject header = JObject.Parse(requests[0].Split('|')[1]);
        Assert.Equal(Id, (string)header["Id"]);
        Assert.Equal(p.Path2("Project/Targets/HTML5.fltar"), (string)header["Target"]);
        JObject stats = JObject.Parse(requests.First(r => r.StartsWith("BuildComplete")).Split('|')[1]);
        Assert.Equal(p.Path2("Output/HTML5/Default.htm"), (string)stats["BuildStats"]["OutputPath"]);
      }
    }

    [Fact]
    public void BatchAndVerboseLoggingPostTheirEvents()
    {
      using (TestProject p = new TestProject().Write("Content/Broken.htm", "<a href=\"Gone.htm\">x</a>"))
      {
        p.Write("Project/Targets/B.flbat", "<CatapultBatchTarget><Target Name=\"HTML5\" Publish=\"true\" /></CatapultBatchTarget>");
        p.Write("Project/Targets/HTML5.fltar", "<CatapultTarget IgnoreWarnings=\"10001\" />");
        List<string> requests = Cloud(p, "-batch", "B", "-verboseLogging");
        Assert.Equal("BatchBuildStarted TargetStart BuildStart BuildComplete PublishStart Log PublishFailed TargetComplete BatchBuildComplete", Routes(requests));
        JObject log = JObject.Parse(requests.First(r => r.StartsWith("Log")).Split('|')[1]);
        Assert.Equal(140001, (int)log["Log"]["ErrorID"]);
        Assert.Equal(p.Path2("Project/Targets/B.flbat"), (string)log["Header"]["ParentTarget"]);
      }
    }

    [Fact]
    public void LocalBuildWritesOneLinePerEvent()
    {
      using (TestProject p = new TestProject())
      {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        List<string> lines = new List<string>();
        Thread server = new Thread(() =>
        {
          using (TcpClient client = listener.AcceptTcpClient())
          using (StreamReader r = new StreamReader(client.GetStream()))
          {
            string line;
            while ((line = r.ReadLine()) != null) lines.Add(line);
          }
        });
        server.Start();
        int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        BehindLicence app = p.Build("-remoteAddress", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, "-remoteProcess", "studio", "-remoteProcessId", pid.ToString(), "-buildId", Id);
        server.Join();
        listener.Stop();
        Assert.Equal(0, app.Code);
        Assert.Equal("Connect\tstudio\t" + pid, lines[0]);
        string target = p.Path2("Project/Targets/HTML5.fltar");
        Assert.Equal("TargetStart\t" + Id + "\t" + pid + "\t" + target + "\t", lines[1]);
        Assert.Contains("SetProgress\t" + Id + "\t" + pid + "\t" + target + "\t\t0\t3", lines);
        Assert.Contains("BuildComplete\t" + Id + "\t" + pid + "\t" + target + "\t\t" + p.Path2("Output/HTML5/Default.htm") + "\t0\t0\t0", lines);
        Assert.StartsWith("TargetComplete\t", lines.Last());

        // A channel that can't be opened drops its messages; the build goes on.
        Assert.Equal(0, p.Build("-remoteAddress", "127.0.0.1:1").Code);
      }
    }
  }
}
