// Stand-in for the Lgs.Licensing.Clm licence client (the FlexNet licence server's client), which cannot be had.
// It stands for a licence server that refuses every checkout: no feature is ever granted.
using System;

namespace Lgs.Licensing.Clm
{
    public enum ClmOperation { ClmOpAllowVMRunningOnCloud }

    public enum ClmCheckoutDup { ClmCoADStandard }

    public interface IClmHandle
    {
    }

    public class ConfJob
    {
        public string DefaultFeatureVersion;
        public string LocalLicenseServerHosts;
    }

    public class Conf
    {
        public string AppProduct;
        public string AppVersion;
        public DateTime AppBuildDate;
        public ClmOperation VMPermittedOperations;
        public ConfJob DefaultJob;
        public string UrlFNOServices;
    }

    public class Clm
    {
        class Handle : IClmHandle
        {
        }

        public IClmHandle CreateFeature(string feature, string version)
        {
            return new Handle();
        }

        /// <summary>The licence server refuses: no feature is checked out.</summary>
        public bool Checkout(string user, IClmHandle handle, int count, string data, ClmCheckoutDup dup, ref IClmHandle feature)
        {
            feature = null;
            return false;
        }

        public void Checkin(IClmHandle feature)
        {
        }

        public void FreeFeature(IClmHandle handle)
        {
        }

        public string QueryProperty(IClmHandle feature, string property)
        {
            return string.Empty;
        }
    }

    public class ClmFactory : IDisposable
    {
        public Clm Clm { get; private set; }

        public void InitializeLocal(Conf conf, bool offline)
        {
            Clm = new Clm();
        }

        public void Uninitialize()
        {
            Clm = null;
        }

        public void Dispose()
        {
        }
    }
}
