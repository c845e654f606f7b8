// Stand-in for the maker's B3.PublishingKit, which can't be had: it really sends a target's output
// to a folder (copy), an FTP or FTPS server (.NET's FtpWebRequest) or an SFTP server (SSH.NET), and
// looks logins up in the password safe of the destination's registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using B3.CoreKit;
using Renci.SshNet;

namespace B3.PublishingKit
{
  public enum PublishMethod { FileSystem, Ftp, Ftps, Sftp }

  public enum ConnectionMode { Passive, Active }

  /// <summary>Settings of the transfer itself; "Timeout" is in seconds.</summary>
  public class FileTransporter
  {
    public int TimeoutSeconds = 100;

    public void ApplySettings(Dictionary<string, string> settings)
    {
      string value;
      if (settings.TryGetValue("Timeout", out value))
      {
        TimeoutSeconds = int.Parse(value);
      }
    }
  }

  /// <summary>Credentials kept as values of a registry folder: the value named "host/directory"
  /// (or "host" for every directory) holds "user:password".</summary>
  public class PasswordSafe
  {
    private readonly string mFolder;
    private Dictionary<string, string> mCredentials = new Dictionary<string, string>();

    public PasswordSafe(string registryFolder, object key)
    {
      mFolder = registryFolder;
    }

    public void Load(Registry registry)
    {
      mCredentials = registry.GetValues(mFolder);
    }

    public void LookupCredential(string host, string directory, ref string user, ref string password)
    {
      string value;
      if (mCredentials.TryGetValue(host + "/" + (directory ?? "").Trim('/'), out value) || mCredentials.TryGetValue(host, out value))
      {
        int colon = value.IndexOf(':');
        if (colon > 0)
        {
          user = value.Substring(0, colon);
          password = value.Substring(colon + 1);
        }
      }
    }
  }

  public class Publisher
  {
    public const string SafeRegistryFolder = "PasswordSafe";
    public const string LogFileName = "PublishLog.txt";

    private readonly FileTransporter mFileTransporter = new FileTransporter();

    public static Publisher Create(PublishMethod method)
    {
      return new Publisher { Method = method };
    }

    public PublishMethod Method { get; private set; }
    public FileTransporter FileTransporter { get { return mFileTransporter; } }
    public bool OverwriteAllFiles { get; set; }
    public bool RemoveStaleFiles { get; set; }
    public bool AnonymousLogin { get; set; }
    public bool UploadLogFile { get; set; }
    public string Host { get; set; }
    public string Directory { get; set; }
    public int Port { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public ConnectionMode ConnectionMode { get; set; }
    public IUrl SourceFolder { get; set; }
    public IUrl ProjectFolder { get; set; }
    public UrlList Files { get; set; }
    public ExecContext ExecContext { get; set; }

    /// <summary>
    /// Sends the files below SourceFolder (all of them, or with OverwriteAllFiles off only those
    /// whose size differs or that are newer than the remote copy), removes remote files that are no
    /// longer in the output when asked, and uploads a log of what was sent when asked. Throws when a
    /// transfer fails.
    /// </summary>
    public void Send()
    {
      using (Transport transport = Open())
      {
        HashSet<string> names = new HashSet<string>();
        List<string> sent = new List<string>();
        foreach (IUrl file in Files)
        {
          string name = file.ToRelative(SourceFolder).ToString();
          FileInfo local = new FileInfo(file.ToFileSystemPath());
          names.Add(name);
          if (!OverwriteAllFiles && transport.IsCurrent(name, local))
          {
            Log("Unchanged, not sent: " + name);
            continue;
          }
          transport.Put(local.FullName, name);
          sent.Add(name);
          Log("Sent " + name);
        }

        if (RemoveStaleFiles)
        {
          foreach (string stale in transport.List("").Where(n => !names.Contains(n) && n != LogFileName).ToList())
          {
            transport.Delete(stale);
            Log("Removed stale file " + stale);
          }
        }

        if (UploadLogFile)
        {
          string log = Path.GetTempFileName();
          File.WriteAllLines(log, new[] { "Published " + DateTime.Now.ToString("s") + " to " + Method + " " + Host + "/" + Directory }.Concat(sent));
          transport.Put(log, LogFileName);
          File.Delete(log);
        }
      }
    }

    private void Log(string message)
    {
      if (ExecContext != null)
      {
        ExecContext.LogLine("Output", message);
      }
    }

    private Transport Open()
    {
      switch (Method)
      {
        case PublishMethod.FileSystem: return new FolderTransport(Path.Combine(ProjectFolder.ToFileSystemPath(), Directory));
        case PublishMethod.Sftp: return new SftpTransport(this);
        default: return new FtpTransport(this);
      }
    }
  }

  /// <summary>One connection to a destination; names are '/' paths below its directory.</summary>
  internal abstract class Transport : IDisposable
  {
    private readonly HashSet<string> mFolders = new HashSet<string>();

    /// <summary>True when the remote file has the local file's size and is not older.</summary>
    public abstract bool IsCurrent(string name, FileInfo local);
    public abstract void Put(string localPath, string name);
    public abstract IEnumerable<string> List(string folder);
    public abstract void Delete(string name);
    public virtual void Dispose() { }

    protected static string Join(string folder, string name)
    {
      return folder.Length == 0 ? name : folder + "/" + name;
    }

    /// <summary>The folders above the path, from the top, that this connection has not come to yet.</summary>
    protected IEnumerable<string> NewFolders(string path)
    {
      for (int slash = path.IndexOf('/', 1); slash > 0; slash = path.IndexOf('/', slash + 1))
      {
        if (mFolders.Add(path.Substring(0, slash)))
        {
          yield return path.Substring(0, slash);
        }
      }
    }
  }

  internal class FolderTransport : Transport
  {
    private readonly string mRoot;

    public FolderTransport(string directory)
    {
      mRoot = Path.GetFullPath(directory);
    }

    public override bool IsCurrent(string name, FileInfo local)
    {
      FileInfo info = new FileInfo(Path.Combine(mRoot, name));
      return info.Exists && info.Length == local.Length && info.LastWriteTimeUtc >= local.LastWriteTimeUtc;
    }

    public override void Put(string localPath, string name)
    {
      string target = Path.Combine(mRoot, name);
      System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
      File.Copy(localPath, target, true);
    }

    public override IEnumerable<string> List(string folder)
    {
      if (!System.IO.Directory.Exists(mRoot))
      {
        return new string[0];
      }
      return System.IO.Directory.GetFiles(mRoot, "*", SearchOption.AllDirectories).Select(f => new Url(f).ToRelative(new Url(mRoot)).ToString());
    }

    public override void Delete(string name) { File.Delete(Path.Combine(mRoot, name)); }
  }

  internal class FtpTransport : Transport
  {
    private readonly Publisher mPublisher;
    private readonly string mServer;
    private readonly string mDirectory;

    public FtpTransport(Publisher publisher)
    {
      mPublisher = publisher;
      mServer = "ftp://" + publisher.Host + ":" + (publisher.Port > 0 ? publisher.Port : 21) + "/";
      mDirectory = (publisher.Directory ?? "").Trim('/');
    }

    /// <summary>A request for a path below the server's root.</summary>
    private FtpWebRequest Request(string path, string method)
    {
      FtpWebRequest request = (FtpWebRequest)WebRequest.Create(mServer + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));
      request.Method = method;
      request.EnableSsl = mPublisher.Method == PublishMethod.Ftps;
      request.UsePassive = mPublisher.ConnectionMode == ConnectionMode.Passive;
      request.UseBinary = true;
      request.Timeout = mPublisher.FileTransporter.TimeoutSeconds * 1000;
      request.Credentials = mPublisher.AnonymousLogin ? new NetworkCredential("anonymous", "anonymous@") : new NetworkCredential(mPublisher.User, mPublisher.Password);
      return request;
    }

    private string Call(string name, string method)
    {
      using (FtpWebResponse response = (FtpWebResponse)Request(Join(mDirectory, name), method).GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream()))
      {
        return reader.ReadToEnd();
      }
    }

    /// <summary>A server that refuses SIZE (as some do outside ASCII mode) is judged by MDTM alone.</summary>
    public override bool IsCurrent(string name, FileInfo local)
    {
      try
      {
        using (FtpWebResponse response = (FtpWebResponse)Request(Join(mDirectory, name), WebRequestMethods.Ftp.GetDateTimestamp).GetResponse())
        {
          if (response.LastModified.ToUniversalTime() < local.LastWriteTimeUtc)
          {
            return false;
          }
        }
      }
      catch (WebException)
      {
        return false;
      }
      try
      {
        using (FtpWebResponse response = (FtpWebResponse)Request(Join(mDirectory, name), WebRequestMethods.Ftp.GetFileSize).GetResponse())
        {
          return response.ContentLength == local.Length;
        }
      }
      catch (WebException)
      {
        return true;
      }
    }

    /// <summary>Makes the folders of the path that this connection has not made yet.</summary>
    public override void Put(string localPath, string name)
    {
      string path = Join(mDirectory, name);
      foreach (string folder in NewFolders(path))
      {
        try { Request(folder, WebRequestMethods.Ftp.MakeDirectory).GetResponse().Close(); }
        catch (WebException) { }
      }
      FtpWebRequest request = Request(path, WebRequestMethods.Ftp.UploadFile);
      using (Stream stream = request.GetRequestStream())
      using (FileStream file = File.OpenRead(localPath))
      {
        file.CopyTo(stream);
      }
      request.GetResponse().Close();
    }

    /// <summary>Reads the Unix-style LIST lines: a line starting with 'd' is a folder.</summary>
    public override IEnumerable<string> List(string folder)
    {
      List<string> names = new List<string>();
      string listing = Call(folder.Length == 0 ? "" : folder + "/", WebRequestMethods.Ftp.ListDirectoryDetails);
      foreach (string line in listing.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string[] parts = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 9 || parts[8] == "." || parts[8] == "..")
        {
          continue;
        }
        string name = Join(folder, parts[8]);
        names.AddRange(line[0] == 'd' ? List(name) : new[] { name });
      }
      return names;
    }

    public override void Delete(string name) { Call(name, WebRequestMethods.Ftp.DeleteFile); }
  }

  internal class SftpTransport : Transport
  {
    private readonly SftpClient mClient;
    private readonly string mBase;

    public SftpTransport(Publisher publisher)
    {
      mClient = new SftpClient(publisher.Host, publisher.Port > 0 ? publisher.Port : 22, publisher.AnonymousLogin ? "anonymous" : publisher.User, publisher.AnonymousLogin ? "" : publisher.Password);
      mClient.OperationTimeout = TimeSpan.FromSeconds(publisher.FileTransporter.TimeoutSeconds);
      mClient.Connect();
      mBase = (publisher.Directory ?? "").TrimEnd('/');
      if (mBase.Length == 0)
      {
        mBase = mClient.WorkingDirectory;
      }
    }

    public override bool IsCurrent(string name, FileInfo local)
    {
      string path = mBase + "/" + name;
      if (!mClient.Exists(path))
      {
        return false;
      }
      Renci.SshNet.Sftp.SftpFileAttributes attributes = mClient.GetAttributes(path);
      return attributes.Size == local.Length && attributes.LastWriteTimeUtc >= local.LastWriteTimeUtc;
    }

    /// <summary>Makes the missing folders of the path that this connection has not made yet, the
    /// destination's directory among them.</summary>
    public override void Put(string localPath, string name)
    {
      string path = mBase + "/" + name;
      foreach (string folder in NewFolders(path))
      {
        if (!mClient.Exists(folder))
        {
          mClient.CreateDirectory(folder);
        }
      }
      using (FileStream file = File.OpenRead(localPath))
      {
        mClient.UploadFile(file, path, true);
      }
    }

    public override IEnumerable<string> List(string folder)
    {
      List<string> names = new List<string>();
      foreach (Renci.SshNet.Sftp.ISftpFile file in mClient.ListDirectory(mBase + "/" + folder))
      {
        if (file.Name == "." || file.Name == "..")
        {
          continue;
        }
        string name = Join(folder, file.Name);
        names.AddRange(file.IsDirectory ? List(name) : new[] { name });
      }
      return names;
    }

    public override void Delete(string name) { mClient.DeleteFile(mBase + "/" + name); }

    public override void Dispose() { mClient.Dispose(); }
  }
}
