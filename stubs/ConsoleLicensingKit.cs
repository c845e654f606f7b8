// Stand-in for the maker's B3.ConsoleLicensingKit and its licence service, which can't be had.
// It always refuses: no key, date, setting or argument changes that.
using System;

using B3.AppKit;
using B3.ConsoleKit;

namespace B3.ConsoleLicensingKit
{
  public class ConsoleLicensingWrapper
  {
    /// <summary>The exit code of the refusal.</summary>
    public const int LicenseRefused = 2001;

    private readonly string mProductTitle;
    private readonly string mVersion;
    private readonly RaiseCodedExceptionHandler mRaiseCodedException;

    public ConsoleLicensingWrapper(Brand brand, string registryRoot, string product, string company, string productTitle, DateTime releaseDate, string version, int productId, int trialDays, EventHandler sessionTimeout, RaiseCodedExceptionHandler raiseCodedException, object licenseServer, object owner)
    {
      mProductTitle = productTitle;
      mVersion = version;
      mRaiseCodedException = raiseCodedException;
    }

    public int SessionID { get; set; }
    public bool IsShutDown { get; private set; }

    public void CheckLicense()
    {
      mRaiseCodedException("{0} V{1}: no licence could be validated for session {2}; the licence service cannot be reached from this machine.", LicenseRefused, mProductTitle, mVersion, SessionID);
    }

    public void ShutdownLicenseController()
    {
      IsShutDown = true;
    }
  }
}
