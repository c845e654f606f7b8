// Plain stand-ins for the maker's B3.AppKit and B3.WpfKit, which can't be had (and WPF doesn't run
// here): branding, the release status, the program-wide settings and the font creator slot.
using System;

namespace B3.AppKit
{
  public enum Brand { TorbeTra }

  public enum ReleaseStatus { Development, Beta, Shipped }

  public static class Branding
  {
    public static Brand Name { get; set; }
  }

  public static class GlobalVariables
  {
    public static ReleaseStatus ReleaseStatus { get; set; }
    public static bool DisableMissingAssemblyExceptions { get; set; }

    public static bool IsRunningOnMono
    {
      get { return Type.GetType("Mono.Runtime") != null; }
    }
  }

  public interface IFontCreator { }

  public class Application
  {
    private static readonly Application mShared = new Application();

    public static Application Shared { get { return mShared; } }
    public IFontCreator FontCreator { get; set; }
  }

  public class AppKitException : Exception
  {
    public AppKitException(string message) : base(message) { }
  }
}

namespace B3.WpfKit
{
  public static class WpfFont
  {
    public class Creator : B3.AppKit.IFontCreator
    {
      private static readonly Creator mShared = new Creator();

      public static Creator Shared { get { return mShared; } }
    }
  }
}
