/*
 * Holds build metadata as public static string and boolean fields (date, version, release flag and
 * revision number), which the version formatting code reads.
 */
using System;

////////////////////////
/// BUILD DATE FILE  ///
/// VERSION: 14.3.0.11 ///
/// DATE: 2026-08-26   ///
/// IsRelease: True    ///
////////////////////////

namespace ZaltaVex.OutlookConnectorTools.Version {
    public class BuildDate {
        public static String Date = "2026-08-26";
        public static String Version = "14.3.0.11";
        public static Boolean IsRelease = true;
        public static String RevNum = "11";

        public BuildDate() { }
    }
}
