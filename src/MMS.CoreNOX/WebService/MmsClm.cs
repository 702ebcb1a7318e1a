/*
 * Holds one process-wide license session with the CLM library in static fields and hands out
 * per-user seats from it. ClmCheckout creates and initializes a ClmFactory on first use and checks
 * out a product feature whose name SSTCryptographer decrypts. ClmUserCheckout and ClmUserCheckin
 * then take and return one extra feature per user session, capped by a seat count read from the
 * licensed feature. ClmCheckIn returns the product feature and tears the factory down. The user
 * methods return false until a checkout has created the factory, and nothing here locks the shared
 * fields.
 */
namespace MMS
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.IO;
	using System.Security.Cryptography;

	using Lgs.Licensing.Clm;

	using Microsoft.Win32;

    /// <summary>
    /// MMS license validation class
    /// </summary>
	public static class MmsClm
	{
#region properties

        /// <summary>
        /// checked feature
        /// </summary>
        public static string CheckedFeature { get { return _checkedFeature; } }

#endregion
#region methods

        /// <summary>
        /// checkout license
        /// </summary>
        /// <param name="licenseType"></param>
        /// <param name="clmServers"></param>
        /// <returns>valid</returns>
        public static bool ClmCheckout(MmsLicenseType licenseType, string clmServers)
        {
            // The result is kept in _validated; a licenseType outside these two cases leaves it
            // unchanged, so the previous result is returned.
            if (licenseType == MmsLicenseType.MmsConnect)
                _validated = MmsConnectCheckout(clmServers);
            else if (licenseType == MmsLicenseType.MmsServer)
                _validated = MmsServerCheckout(clmServers);
            return _validated;
        }

        /// <summary>
        /// checkin license
        /// </summary>
        public static void ClmCheckIn()
        {
            // All three pieces of session state must exist; if any is missing the method returns
            // without disposing the factory.
            if (_factory == null) return;
            if (_pendingFeature == null) return;
            if (_handle == null) return;
            try
            {
                _factory.Clm.Checkin(_pendingFeature);
                _factory.Clm.FreeFeature(_handle);
            }
            finally
            {
                // Runs even when Checkin or FreeFeature throws, so the factory is released and all
                // session state cleared before the exception leaves; a later ClmCheckout then
                // starts a new session.
                if (_factory != null)
                {
                    _factory.Uninitialize();
                    _factory.Dispose();
                }
                _factory = null;
                _handle = null;
                _pendingFeature = null;
                _checkedFeature = string.Empty;
            }
        }

        /// <summary>
        /// checkout user license
        /// </summary>
        /// <param name="userSession"></param>
        /// <returns></returns>
        public static bool ClmUserCheckout(string userSession)
        {
            // Needs the factory created by an earlier ClmCheckout; without it no user seat can be
            // taken.
            if (_factory == null) return false;
            try
            {
                var sstManager = new SSTCryptographer();
                Lgs.Licensing.Clm.IClmHandle feature = null;
                // Each user gets its own feature handle, kept with the session in
                // _usersCheckoutInfo until ClmUserCheckin frees it.
                var handle = _factory.Clm.CreateFeature(sstManager.Property4, "1.0");
                try
                {
                    if (_factory.Clm.Checkout(null, handle, 2, null, ClmCheckoutDup.ClmCoADStandard, ref feature))
                    {
                        var floatSeat = 0;
                        // The seat limit comes from a property of the checked-out feature; an
                        // empty or non-numeric value leaves floatSeat at 0.
                        var floatSeatStr = _factory.Clm.QueryProperty(feature, sstManager.Property5);
                        if (!string.IsNullOrEmpty(floatSeatStr))
                            int.TryParse(floatSeatStr, out floatSeat);
                        var usersCount = _usersCheckoutInfo == null ? 0 : _usersCheckoutInfo.Count;
                        // Rejects when no seats are licensed or all are taken. Example: a limit of
                        // 3 with 2 stored sessions gives 2 < 3, so the seat is kept and the count
                        // becomes 3; the next caller sees 3 >= 3 and its checkout is returned at
                        // once.
                        if (floatSeat == 0 || usersCount >= floatSeat)
                        {
                            // The feature just taken is returned and its handle freed, so a
                            // rejected caller holds nothing.
                            _factory.Clm.Checkin(feature);
                            _factory.Clm.FreeFeature(handle);
                            feature = null;
                            handle = null;
                            return false;
                        }
                        var info = new ClmUserCheckOutInfo() { Feature = feature, Handle = handle, UserSession = userSession };
                        if (_usersCheckoutInfo == null)
                            _usersCheckoutInfo = new List<ClmUserCheckOutInfo>();
                        // There is no duplicate check: the same session string can be added more
                        // than once, and each entry holds its own seat.
                        _usersCheckoutInfo.Add(info);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Any library failure is reported as no seat rather than thrown.
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// checkin user license
        /// </summary>
        /// <param name="userSession"></param>
        /// <returns></returns>
        public static bool ClmUserCheckin(string userSession)
        {
            if (_factory == null) return false;
            if (_usersCheckoutInfo != null)
            {
                // Only the first entry whose session matches is released; returning right after
                // Remove keeps the loop from running over the changed list.
                for (var i = 0; i < _usersCheckoutInfo.Count; i++)
                {
                    var info = _usersCheckoutInfo[i];
                    if (info.UserSession != userSession) continue;
                    // If Checkin or FreeFeature throws, the fields are still cleared, but the
                    // exception leaves before Remove, so the entry stays in the list.
                    try
                    {
                        _factory.Clm.Checkin(info.Feature);
                        _factory.Clm.FreeFeature(info.Handle);
                    }
                    finally
                    {
                        info.Feature = null;
                        info.Handle = null;
                    }
                    _usersCheckoutInfo.Remove(info);
                    info = null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// checkout server license
        /// </summary>
        /// <param name="clmServer"></param>
        /// <returns></returns>
        static bool MmsServerCheckout(string clmServer)
        {
            // Once a factory exists, the server path does no new checkout and just returns the
            // last stored result.
            if (_factory != null) return _validated;
            var licenseServers = "";
            if (!string.IsNullOrEmpty(clmServer))
                licenseServers = clmServer;
            try
            {
                var sstManager = new SSTCryptographer();

                _factory = new ClmFactory();
                var conf = CeateConf(licenseServers);
                _factory.InitializeLocal(conf, false);
                // Tries the feature named by Property3 first and, if that checkout fails, the one
                // named by Property2; _checkedFeature records which one succeeded.
                _handle = _factory.Clm.CreateFeature(sstManager.Property3, "1.0");
                try
                {
                    if (_factory.Clm.Checkout(null, _handle, 2, null, ClmCheckoutDup.ClmCoADStandard, ref _pendingFeature))
                    {
                        _checkedFeature = sstManager.Property3;
                        return true;
                    }
                    // Overwrites _handle with the second feature's handle, which ClmCheckIn later
                    // frees.
                    _handle = _factory.Clm.CreateFeature(sstManager.Property2, "1.0");
                    if (_factory.Clm.Checkout(null, _handle, 2, null, ClmCheckoutDup.ClmCoADStandard, ref _pendingFeature))
                    {
                        _checkedFeature = sstManager.Property2;
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Once the factory has been constructed it stays assigned even when setup or
                // checkout throws, so a later server call returns the stored false instead of
                // retrying.
                return false;
            }
            return false;
        }

        /// <summary>
        /// checkout MMS:Connect license
        /// </summary>
        /// <param name="clmServers"></param>
        /// <returns></returns>
        static bool MmsConnectCheckout(string clmServers)
        {
            var licenseServers = "";
            if (!string.IsNullOrEmpty(clmServers))
                licenseServers = clmServers;
            try
            {
                var sstManager = new SSTCryptographer();

                // The factory and feature handle are built only once; later Connect calls reuse
                // whatever _handle is stored and check out again into _pendingFeature.
                if (_factory == null)
                {
                    _factory = new ClmFactory();
                    var conf = CeateConf(licenseServers);
                    _factory.InitializeLocal(conf, false);
                    _handle = _factory.Clm.CreateFeature(sstManager.Property1, "1.0");
                }
                try
                {
                    if (_factory.Clm.Checkout(null, _handle, 2, null, ClmCheckoutDup.ClmCoADStandard, ref _pendingFeature))
                    {
                        _checkedFeature = sstManager.Property1;
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// create feature Clm's configuration 
        /// </summary>
        /// <param name="licenseServers"></param>
        /// <returns></returns>
        static Conf CeateConf(string licenseServers)
        {
            // Builds the library configuration: product identity, build date from this assembly's
            // linker stamp, a VM permission flag and the default feature version.
            var conf = new Conf();

            conf.AppProduct = "MMS";
            conf.AppVersion = "2010.0101";
            conf.AppBuildDate = RetrieveLinkerTimestamp();
            conf.VMPermittedOperations = ClmOperation.ClmOpAllowVMRunningOnCloud;

            conf.DefaultJob = new ConfJob();
            conf.DefaultJob.DefaultFeatureVersion = "2011.0101";
            conf.UrlFNOServices = "https://licensing-dev.example/flexnet/services";

            // With no servers given, LocalLicenseServerHosts is left at the library's default.
            if (!string.IsNullOrEmpty(licenseServers))
                conf.DefaultJob.LocalLicenseServerHosts = licenseServers;

            return conf;
        }

        /// <summary>
        /// Reads the link time from the PE header of the file of the assembly that
        /// GetCallingAssembly returns. The 32-bit value at offset 60 gives the header position, and
        /// the value 8 bytes past it counts seconds since 1970 UTC.
        /// </summary>
        static DateTime RetrieveLinkerTimestamp()
        {
            string filePath = Assembly.GetCallingAssembly().Location;
            // Only the first 2048 bytes are read, so the PE header's stamp must lie within them.
            var bs = new byte[2048];
            System.IO.Stream s = null;
            try
            {
                s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                s.Read(bs, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
            var peHeaderOffset = System.BitConverter.ToInt32(bs, 60);
            var linkTimestamp = System.BitConverter.ToInt32(bs, peHeaderOffset + 8);
            var time = new DateTime(1970, 1, 1, 0, 0, 0);
            time = time.AddSeconds(linkTimestamp);
            // Shifts the time to local time by whole hours only; the minutes of a half-hour offset
            // are dropped.
            time = time.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(time).Hours);
            return time;
        }

#endregion
#region variables

		/// <summary>
		/// Shared by every path; null means no session is open.
		/// </summary>
		static ClmFactory _factory = null;
        /// <summary>
        /// Holds the product feature from the last successful checkout, with _handle holding its
        /// feature handle; ClmCheckIn returns and frees both.
        /// </summary>
        static IClmHandle _pendingFeature = null;
        static IClmHandle _handle = null;
        static bool _validated = false;
        static string _checkedFeature = string.Empty;

        // user license
        static List<ClmUserCheckOutInfo> _usersCheckoutInfo = null;

		#endregion
	}


    /// <summary>
    /// One user seat: the checked-out feature, its feature handle and the session string used to
    /// find it at checkin.
    /// </summary>
    internal class ClmUserCheckOutInfo
    {
        public IClmHandle Feature;
        public IClmHandle Handle;
        public string UserSession = string.Empty;
    }
}
