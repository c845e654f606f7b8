// Plain stand-in for the maker's B3.TaskSchedulerKit and the Windows Task Scheduler, which this
// machine lacks: a task is an XML file <Task><Trigger Disabled="false" /></Task> named after the
// task in the folder jalrivel/Tasks of the user's application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace B3.TaskSchedulerKit
{
  public class ScheduledTasks : IDisposable
  {
    private static string Folder
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "jalrivel", "Tasks"); }
    }

    public string[] GetTaskNames()
    {
      return Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.xml").Select(Path.GetFileNameWithoutExtension).ToArray() : new string[0];
    }

    public Task OpenTask(string name)
    {
      return new Task(Path.Combine(Folder, name + ".xml"));
    }

    public void Dispose() { }
  }

  public class Task
  {
    private readonly string mPath;
    private readonly XmlDocument mDocument = new XmlDocument();
    private readonly List<Trigger> mTriggers = new List<Trigger>();

    internal Task(string path)
    {
      mPath = path;
      mDocument.Load(path);
      foreach (XmlElement e in mDocument.DocumentElement.GetElementsByTagName("Trigger"))
      {
        mTriggers.Add(new Trigger(e));
      }
    }

    public List<Trigger> Triggers { get { return mTriggers; } }

    public void Save() { mDocument.Save(mPath); }

    public void Close() { }
  }

  public class Trigger
  {
    private readonly XmlElement mElement;

    internal Trigger(XmlElement element) { mElement = element; }

    public bool Disabled
    {
      get { return mElement.GetAttribute("Disabled") == "true"; }
      set { mElement.SetAttribute("Disabled", value ? "true" : "false"); }
    }
  }
}
