// Stand-in for the licence client: it holds no licence and ALWAYS REFUSES; there is no key and no way around a refusal.
using System;
using System.Collections.Generic;

namespace Calbevex.BELVIZA.Licensing
{
    public static class License
    {
        public static bool LicenseRequired { get; set; } = true;

        public static string LicenseMode { get; set; }

        public static bool Licensed
        {
            get { return false; }
        }

        /// <summary>
        /// Always false, whatever LicenseRequired or LicenseMode say.
        /// </summary>
        public static bool CheckFeatureId(string featureId, int count)
        {
            return false;
        }

        /// <summary>
        /// Always false, whatever LicenseRequired or LicenseMode say.
        /// </summary>
        public static bool CheckFeatureId(string featureId, bool checkout)
        {
            return false;
        }

        /// <summary>
        /// False: there is no licence that could expire.
        /// </summary>
        public static bool Expired()
        {
            return false;
        }

        /// <summary>
        /// False: no licence time remains, so the expiry warning shows.
        /// </summary>
        public static bool HasRemainingTime(int days)
        {
            return false;
        }

        public static DateTime GetExpireDate()
        {
            return DateTime.Today;
        }

        public static IEnumerable<string> GetProductKeysInfo()
        {
            return new string[0];
        }

        /// <summary>
        /// Nothing was checked out, so nothing is checked in.
        /// </summary>
        public static void Checkin()
        {
        }
    }

    /// <summary>
    /// The licence cache is disabled: it never runs its refresh callback.
    /// </summary>
    public class LicenseCache
    {
        public LicenseCache(string featureId, Action onRefresh)
        {
        }

        public static bool Enabled
        {
            get { return false; }
        }

        public static int CacheIntervalInHours
        {
            get { return 24; }
        }
    }
}
