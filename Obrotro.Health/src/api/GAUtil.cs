/*
 * Builds an analytics event from one session's metrics and the policy thresholds, then sends it
 * through GAInsights with a bounded number of retries. A static exception counter shared by every
 * call stops all sending once too many exceptions have piled up. The file also has helpers for a
 * SHA-256 hex digest and for an EU guess based on culture language codes and the local time zone
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.PerformanceData;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Win32;
using System.Globalization;
using CommonLib;
using Obrotro.Health.Utilities;

namespace Obrotro.Health.api
{
  /// <summary>
  /// Ga insights.
  /// </summary>
	public class GAUtil
	{
        /// <summary>
        /// The exception count.
        /// </summary>
    internal static int exceptionCount = 0;
    /// <summary>
    /// Uploads the session metrics to GA insights.
    /// </summary>
    public static void upLoadToGAInsights(GAInsights mGA, CQIMetrics cqiMetrics) {
            // When this policy flag is set, the method returns before any dictionary is built, so
            // nothing is sent.
            if (PolicyConfiguration.Instance.FullyDisableHRBS)
            {
                return;
            }
      IDictionary<string, string> kv = null;
      // getCustomData fills this dictionary in place. It uses Add for its first seven keys, so the
      // returned dictionary must not already hold them.
      kv = mGA.GetEventDictionary("CQI", "Service", "Collect");
      getCustomData(kv, cqiMetrics);
      SendGADataPoint(mGA, kv);
    }

    private static void SendGADataPoint(GAInsights ga, IDictionary<string, string> kv)
        {
            // The counter is shared by all calls and only drops back to zero after an OK response.
            // Once it passes 30, every later call returns here, and nothing in this class resets
            // it afterwards.
            if (exceptionCount > 30)
            {
                return;
            }
            // Makes up to CEIPReuploadTimes attempts. A value of zero or less means no attempt is
            // made.
            for(int i =0; i < PolicyConfiguration.Instance.CEIPReuploadTimes; i++)
            {
                try
                {
                    // Any return without an exception reaches the break, so only exceptions cause
                    // a retry. A non-OK status stops the loop and leaves the counter as it is.
                    if (ga.TrackEvent(kv, 10000) == HttpStatusCode.OK)
                    {
                        exceptionCount = 0;
                    }
                }
                catch (Exception)
                {
                    // Each failed attempt counts. Five attempts that all throw add 5.
                    exceptionCount++;
                    continue;
                }
                break;
            }
        }

    public static void getCustomData(IDictionary<string, string> kv, CQIMetrics cqiMetrics) {
      // InstanceName is read here, so cqiMetrics must be non-null by this point. Add throws if a
      // key is already present.
      kv.Add("username", getUserName(cqiMetrics.InstanceName));
      kv.Add("cd1", Utility.Version);
      kv.Add("cd2", WMIData.Instance.OSVersion);
      kv.Add("cd5", PolicyConfiguration.Instance.HighLatencyLowerRange.ToString());
      kv.Add("cd6", PolicyConfiguration.Instance.LowLatencyUpperRange.ToString());
      kv.Add("cd7", PolicyConfiguration.Instance.HighIcaRttLowerRange.ToString());
      kv.Add("cd8", PolicyConfiguration.Instance.LowIcaRttUpperRange.ToString());
      // Metric values go in only when CEIP is not disabled. The indexer overwrites any existing
      // cd9–cd18 entries rather than throwing.
      if (!PolicyConfiguration.Instance.DisableCEIP && cqiMetrics != null) {
        kv["cd9"] = cqiMetrics.fps.ToString();
        kv["cd10"] = cqiMetrics.OutputThinWireBandwidth.ToString();
        kv["cd11"] = cqiMetrics.OutputAudioBandwidth.ToString();
        kv["cd12"] = cqiMetrics.CPUTime.ToString();
        kv["cd13"] = cqiMetrics.rtt.ToString();
        kv["cd14"] = cqiMetrics.Latency.ToString();
        kv["cd15"] = cqiMetrics.OutPutPrinterBandwidth.ToString();
        kv["cd16"] = cqiMetrics.InputDriveBandwidth.ToString();
        kv["cd17"] = cqiMetrics.OutputDriveBandwidth.ToString();
        kv["cd18"] = cqiMetrics.ICAState.ToString();
      }
    }

    public static string getUserName(string instance)
        {
            // The lookarounds match the shortest text between the first "(" and the next ")",
            // without the parentheses. For example, "ica (user1)" gives "user1".
            Regex userRegEx = new Regex(@"(?<=\().+?(?=\))");
            // Groups always holds at least the whole-match group. When there are no parentheses,
            // Groups[0].Value is empty, so the result is still an empty string.
            if (userRegEx.Match(instance).Groups.Count > 0) {
                return userRegEx.Match(instance).Groups[0].Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Sha256 hash.
        /// </summary>
        /// <returns>The hash.</returns>
        /// <param name="value">Value.</param>
    public static string sha256_hash(string value)
    {
      using (var sha256 = SHA256.Create())
      {
        // Produces 64 lowercase hex characters, two per byte of the 32-byte digest.
        return string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(item => item.ToString("x2")));
      }
    }

    /// <summary>
    /// Determines whether this instance is timezone from eu country.
    /// </summary>
    /// <returns><c>true</c> if this instance is timezone from eu country; otherwise, <c>false</c>.</returns>
    private static bool isTimezoneFromEuCountry()
    {
      List<string> timeZoneFromEuCountry = new List<string>();
      timeZoneFromEuCountry.Add("GMT Standard Time");
      timeZoneFromEuCountry.Add("W. Europe Standard Time");
      timeZoneFromEuCountry.Add("Central Europe Standard Time");
      timeZoneFromEuCountry.Add("Romance Standard Time");
      timeZoneFromEuCountry.Add("Central European Standard Time");
      timeZoneFromEuCountry.Add("GTB Standard Time");
      timeZoneFromEuCountry.Add("E. Europe Standard Time");
      timeZoneFromEuCountry.Add("FLE Standard Time");
      timeZoneFromEuCountry.Add("Kaliningrad Standard Time");
      timeZoneFromEuCountry.Add("Turkey Standard Time");
      timeZoneFromEuCountry.Add("Belarus Standard Time");
      timeZoneFromEuCountry.Add("Russian Standard Time");
      timeZoneFromEuCountry.Add("Astrakhan Standard Time");
      timeZoneFromEuCountry.Add("Russia Time Zone 3");
      timeZoneFromEuCountry.Add("Saratov Standard Time");
      timeZoneFromEuCountry.Add("Volgograd Standard Time");

      TimeZone timeZone = TimeZone.CurrentTimeZone;
      // An exact, case-sensitive comparison of the local zone's standard name against the list.
      return timeZoneFromEuCountry.Contains(timeZone.StandardName);
    }

    /// <summary>
    /// Determines whether this instance is locale country is in eu.
    /// </summary>
    /// <returns><c>true</c> if this instance is locale country is in eu; otherwise, <c>false</c>.</returns>
    private static bool isLocaleCountryIsInEU()
    {
      List<string> euCountries = new List<string>()
      {
        "BE",
        "EL",
        "LT",
        "PT",
        "BG",
        "ES",
        "LU",
        "RO",
        "CZ",
        "FR",
        "HU",
        "SI",
        "DK",
        "HR",
        "MT",
        "SK",
        "DE",
        "IT",
        "NL",
        "FI",
        "EE",
        "CY",
        "AT",
        "SE",
        "IE",
        "LV",
        "PL",
        "UK",
        "CH",
        "NO",
        "IS",
        "LI",
        "GR",
        "GB"
      };
      // Compares two-letter language codes from three cultures, not country codes. Any one match
      // returns true, so "de-AT" gives "DE", which matches.
      return (euCountries.Contains(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToUpper())
        || euCountries.Contains(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpper())
        || euCountries.Contains(CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper()));
    }

    /// <summary>
    /// Checks if user is in EU or not
    /// </summary>
    /// <returns></returns>
    public static bool isUserInEU()
    {
      // Either check alone is enough to report the user as in the EU.
      return (isLocaleCountryIsInEU() || isTimezoneFromEuCountry());
    }
  }
}
