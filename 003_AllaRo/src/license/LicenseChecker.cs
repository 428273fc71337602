/*
 * Decides whether a license is held and keeps the answer in the static verifiedLicense.
 * checkLicense tries a dongle check through XStreamEngine, then an optional login, then a check
 * through the native library picked by DaltarelConstants.getSoftwareType(), stopping at the first
 * success. It also sets the default thread culture from a language file or feature bits, re-checks
 * the dongle on a timer once it passes, and sdaCheck compares a version stored on the device with
 * the running one. All state is static and shared by every caller; returnNetworkLicenses clears
 * verifiedLicense.
 */
using Eto.Forms;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using AllaRo.plugin;
using AllaRo.sdk;
using AllaRo.ui;

namespace AllaRo.license {
    public class LicenseChecker {

        private const int ENGLISH = 0;
        private const int JAPANESE = 1;

        /// <summary>
        /// Starts as English; readLanguageFile or a feature bit read in copyMinderCheck can switch
        /// it to Japanese.
        /// </summary>
        private static int language = ENGLISH;

        /// <summary>
        /// Limits the notice in copyMinderCheck to once per process.
        /// </summary>
        private static bool warning = false;
        private static bool verifiedLicense = false;

        /// <summary>
        /// Shared results of the latest native calls; copyMinderCheck reads CMerror even when it
        /// skips those calls.
        /// </summary>
        private static int CMresult = 0;
        private static int CMerror = 0;
        private static int CMfeatures = 0;
        private static int CMtrial = 0;

        public static bool isJapanese() {
            return (language == JAPANESE);
        }

        /// <summary>
        /// Creates a BrarelinETO instance, discards it, then returns the static LoggedIn result.
        /// </summary>
        private static bool brarelinLogin() {
            new BrarelinETO();
            return BrarelinETO.LoggedIn();
        }

        /// <summary>
        /// Returns true when the data area cannot be read or is empty, and false only when it holds
        /// a version some part of which is below the matching part of currentVersionString.
        /// </summary>
        public static bool sdaCheck(String currentVersionString) {
            bool acceptable = true;
            byte[] buffer = new byte[256];
            int bytesRead = 0;

            int res = 0;
            if (DaltarelConstants.getSoftwareType() == DaltarelConstants.RHINO) {
                res = CopyMinderRhino.CM_SDA_Read(
                buffer,              // buffer to put dongle data in
                0,                  // start at offset 0 in SDA
                256,                //read up to 256 bytes from dongle
                ref bytesRead,      // bytes read from dongle are stored here
                0);
            } else if (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS) {
                res = CopyMinderSolidworks.CM_SDA_Read(
                buffer,              // buffer to put dongle data in
                0,                  // start at offset 0 in SDA
                256,                //read up to 256 bytes from dongle
                ref bytesRead,      // bytes read from dongle are stored here
                0);
            } else {
                res = CopyMinderRevit.CM_SDA_Read(
                buffer,              // buffer to put dongle data in
                0,                  // start at offset 0 in SDA
                256,                //read up to 256 bytes from dongle
                ref bytesRead,      // bytes read from dongle are stored here
                0);
            }

            if (res == 0 && bytesRead != 0) {
                // The whole 256-byte buffer is decoded, not only bytesRead bytes; either string
                // needs at least four dot-separated parts or indexing throws, and a part that
                // fails to parse counts as 0.
                String toString = System.Text.Encoding.UTF8.GetString(buffer);
                String[] versionSegments = toString.Split('.');
                int major;
                int.TryParse(versionSegments[0], out major);
                int minor;
                int.TryParse(versionSegments[1], out minor);
                int point;
                int.TryParse(versionSegments[2], out point);
                int build;
                int.TryParse(versionSegments[3], out build);

                String[] currentVersionSegments = currentVersionString.Split('.');
                int currentMajor;
                int.TryParse(currentVersionSegments[0], out currentMajor);
                int currentMinor;
                int.TryParse(currentVersionSegments[1], out currentMinor);
                int currentPoint;
                int.TryParse(currentVersionSegments[2], out currentPoint);
                int currentBuild;
                int.TryParse(currentVersionSegments[3], out currentBuild);
                bool majorAcceptable = major >= currentMajor;
                bool minorAcceptable = minor >= currentMinor;
                bool pointAcceptable = point >= currentPoint;
                bool buildAcceptable = build >= currentBuild;
                if (majorAcceptable) {
                    if (minorAcceptable) {
                        if (pointAcceptable) {
                            if (!buildAcceptable) {
                                acceptable = false;
                            }
                        } else {
                            acceptable = false;
                        }
                    } else {
                        acceptable = false;
                    }
                } else {
                    acceptable = false;
                }
            }
            return acceptable;
        }

        public static bool getLicenseLevel() {
            return verifiedLicense;
        }

        /// <summary>
        /// Each route runs only while verifiedLicense is still false, so an earlier success skips
        /// the rest; the order is dongle, then login when doBrarelin is set, then the native check
        /// except for the SOLIDWORKS type.
        /// </summary>
        public static void checkLicense(bool doBrarelin) {

            readLanguageFile();
            bool isSolidworks = (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS);

            // These defaults apply to threads that have not set their own culture; English is set
            // first and replaced with ja-JP when the language file asked for Japanese.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("en");
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CreateSpecificCulture("en");
            if (isJapanese()) {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("ja-JP");
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CreateSpecificCulture("ja-JP");
            }

            if (!verifiedLicense) {
                // A dinkeyCheck result of 0 means the dongle passed.
                verifiedLicense = (XStreamEngine.dinkeyCheck() == 0);

                if (verifiedLicense) {
                    // Once the dongle passes, MyTimer_Elapsed repeats the check about every five
                    // seconds, since AutoReset defaults to true.
                    System.Timers.Timer aTimer = new System.Timers.Timer(5000);
                    // Hook up the Elapsed event for the timer.
                    aTimer.Elapsed += MyTimer_Elapsed;

                    aTimer.Enabled = true;
                }
            }

            if (!verifiedLicense) {
                if (doBrarelin && brarelinLogin()) {
                    // Only a tier above 1 counts as licensed.
                    verifiedLicense = (XStreamEngine.getBrarelinTier() > 1);
                }
            }

            if (!verifiedLicense && !isSolidworks && copyMinderCheck()) {

                verifiedLicense = true;

                // Gross hack
                XStreamEngine.loginBrarelin(SDKUtils.StringToBytes(""), SDKUtils.StringToBytes(""), -999);
                // copyMinderCheck can switch to Japanese from feature bits after the culture was
                // set above, so the culture is applied again here.
                if (isJapanese()) {
                    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("ja-JP");
                    CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CreateSpecificCulture("ja-JP");
                }
            }



            // For the SOLIDWORKS type any earlier failure ends with verifiedLicense true, so
            // checkLicense always leaves it true for that type.
            if (!verifiedLicense & isSolidworks) {
                // Really gross hack
                XStreamEngine.loginBrarelin(SDKUtils.StringToBytes(""), SDKUtils.StringToBytes(""), -999);
                verifiedLicense = true;
            }
        }

        /// <summary>
        /// Runs on a timer thread; when the dongle stops passing, verifiedLicense turns false and
        /// loginBrarelin is called with empty arrays and 0.
        /// </summary>
        private static void MyTimer_Elapsed(System.Object sender, ElapsedEventArgs e) {
            verifiedLicense = (XStreamEngine.dinkeyCheck() == 0);

            if (!verifiedLicense) {
                XStreamEngine.loginBrarelin(new byte[0], new byte[0], 0);
            }
        }

        /// <summary>
        /// The path is the assembly folder up to its last backslash with "./language.inf" appended;
        /// the text must equal "japanese" ignoring case, with no surrounding whitespace. Any
        /// exception, such as a location without a backslash, leaves the language as it was.
        /// </summary>
        private static void readLanguageFile() {
            try {
                string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                assemblyLocation = assemblyLocation.Substring(0, assemblyLocation.LastIndexOf("\\"));
                if (File.Exists(assemblyLocation + "./language.inf")) {
                    if (File.ReadAllText(assemblyLocation + "./language.inf").ToLower().CompareTo("japanese") == 0) {
                        language = JAPANESE;
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// True for masks 1, 3, 5 and 7, that is bit 0 set and nothing above bit 2; 9 gives false.
        /// </summary>
        private static bool isJapanFeature(uint featureMask) {
            switch (featureMask) {
                case 1:
                case 3:
                case 5:
                case 7: return true;
                default: return false;
            }
        }

        /// <summary>
        /// A product key found here makes copyMinderCheck return false; repeated entries change
        /// nothing since only Contains is used.
        /// </summary>
        private static String[] invalidKeys = new String[]{"1325937239", "1325937220", "1336477824",
           "1327936087", "1328668083", "1325609554", "1874743960", "1076828460", "2812203662",
           "2401100166", "2403262858", "2535252357", "1328700850", "1335953536", "1328930227",
           "1469515947", "1327968852", "1329443415", "1076828460", "1202194609",
           "1201670321", "1325740627", "1325970004", "1336477824", "2008830622", "2812203662",
           "1210140759", "1344981106", "1202227378", "1202391223", "1202194609", "1201670321",
           "1201834170", "1325609554", "1328230996", "1874678435", "1076566318", "1076631856",
           "2679853748", "1880649352", "1327936087", "2006209172", "1325969987", "1326068291",
           "2402902410", "1328668083", "2139297559", "1202423995", "1329443415", "1328668083",
           "2401100166", "2403262858", "2535252357", "1747701083", "2148617546", "1747766619",
           "2551893335", "1477551922", "1477551922", "2812170895", "1328569779", "2679132854",
           "1477551922", "2812170888", "RHINO-5NK5-XKLZ-RS", "1325871698", "1327903302", "1329476166",
           "2533699157", "2533699157", "2015019579", "2679984823", "1327903302", "1329476166",
           "2533699157", "2015019579", "1470695571", "1202325688", "2015019579", "2677232313",
           "1328067157", "2299166152", "1325871698", "2407731987"};

        private static string[] japaneseKeys = new String[] { "1325576787", "1325937220", "1328962996",
            "1325609554", "1325740627", "1328230996", "1325970004", "1326133842", "1328001606", "1329410645",
            "1202325688", "1470695571", "1329082967", "1202358458", "1201866935", "1202292923", "1201801400",
            "1202423995", "1336576128", "1470793875", "1328930227", "1871762078", "1874350752", "1874678425", "1874743960",
            "2006536846", "2402967945", "1328569779", "2811515531", "2811613833", "1201768635", "1201899707",
            "1329181271", "1076140333", "1076304174", "1076369712", "1076402477", "1076435247", "1076566318",
            "1076631856", "1076664621", "1076762925", "1327903302", "1329476166", "1872056989",
            "1874678435", "2533699157", "2677232313", "2679132854", "2679853748",
            "2812170895", "2814366347"};

        private static bool isValid(string serial) {

            return !invalidKeys.Contains(serial);
        }

        /// <summary>
        /// Ends the network user in the library matching the software type and clears
        /// verifiedLicense so the next checkLicense starts over; it also runs when the license came
        /// from the dongle or the login.
        /// </summary>
        public static void returnNetworkLicenses() {
            if (verifiedLicense) {
                if (DaltarelConstants.getSoftwareType() == DaltarelConstants.RHINO) {
                    CopyMinderRhino.CM_EndNetworkUser();
                } else if (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS) {
                    CopyMinderSolidworks.CM_EndNetworkUser();
                } else {
                    CopyMinderRevit.CM_EndNetworkUser();
                }
                verifiedLicense = false;
            }
        }

        private static int nextRandom(RandomNumberGenerator rng) {
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            // Clearing the sign bit keeps each value in 0 to int.MaxValue.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        /// <summary>
        /// Returns true only when CMerror ends at 0 and, when the checks run, the product key is
        /// not in invalidKeys.
        /// </summary>
        private static bool copyMinderCheck() {
            if (DaltarelConstants.getSoftwareType() != DaltarelConstants.SOLIDWORKS) {
                if (!warning) {
                    MessageBox.Show("Performing License Check..", "Daltarel Licensing", MessageBoxType.Information);
                    warning = true;
                }
            }

            if (!verifiedLicense) {
                RandomNumberGenerator r = RandomNumberGenerator.Create();
                // Fresh random inputs on each call mean CMresult can only match if the native side
                // computed it from these values.
                int[] randoms = {nextRandom(r),
                    nextRandom(r),
                    nextRandom(r),
                    nextRandom(r)};

                StringBuilder prodCode = new StringBuilder();
                StringBuilder prodKey = new StringBuilder();

                if (DaltarelConstants.getSoftwareType() == DaltarelConstants.RHINO) {
                    CMerror = CopyMinderRhino.CM_CheckProtectionWithAlgorithm(0, randoms.Length, randoms, ref CMresult);
                    CopyMinderRhino.CM_GetProductCode(prodCode);
                    CopyMinderRhino.CM_GetProductKeyA(prodKey);
                    CopyMinderRhino.CM_GetFeatures(ref CMfeatures);
                    CopyMinderRhino.CM_IsItTrial(ref CMtrial);
                } else if (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS) {
                    CMerror = CopyMinderSolidworks.CM_CheckProtectionWithAlgorithm(0, randoms.Length, randoms, ref CMresult);
                    CopyMinderSolidworks.CM_GetProductCode(prodCode);
                    CopyMinderSolidworks.CM_GetProductKeyA(prodKey);
                    CopyMinderSolidworks.CM_GetFeatures(ref CMfeatures);
                    CopyMinderSolidworks.CM_IsItTrial(ref CMtrial);
                } else {
                    CMerror = CopyMinderRevit.CM_CheckProtectionWithAlgorithm(0, randoms.Length, randoms, ref CMresult);
                    CopyMinderRevit.CM_GetProductCode(prodCode);
                    CopyMinderRevit.CM_GetProductKeyA(prodKey);
                    CopyMinderRevit.CM_GetFeatures(ref CMfeatures);
                    CopyMinderRevit.CM_IsItTrial(ref CMtrial);
                }

                // Feature bits can switch the language here; checkLicense then reapplies the
                // Japanese culture.
                if (isJapanFeature((uint)CMfeatures)) {
                    language = JAPANESE;
                }

                // This message covers only the native error, shown before the checks below can set
                // 999.
                if (CMerror != 0) {
                   MessageBox.Show("Daltarel Licence Error: " + CMerror.ToString(), MessageBoxType.Information);
                }

                if (DaltarelConstants.getSoftwareType() == DaltarelConstants.SOLIDWORKS) {
                    // The expected result is ((a+b)*c)-d in C#'s default unchecked int arithmetic,
                    // so it wraps on overflow; a=2, b=3, c=4, d=5 gives 15.
                    if ((prodCode.ToString().CompareTo("SOLIDWORKS") != 0) || (CMresult != ((randoms[0] + randoms[1]) * randoms[2]) - randoms[3])) {
                        CMerror = 999;
                    }
                } else if (DaltarelConstants.getSoftwareType() == DaltarelConstants.RHINO) {
                    if ((prodCode.ToString().CompareTo("RHINO") != 0) || (CMresult != ((randoms[0] + randoms[1]) * randoms[2]) - randoms[3])) {
                        CMerror = 999;
                    }
                } else if (DaltarelConstants.getSoftwareType() == DaltarelConstants.REVIT) {
                    // A software type outside the three named values gets no product code or
                    // result check.
                    if ((prodCode.ToString().CompareTo("REVIT") != 0) || (CMresult != ((randoms[0] + randoms[1]) * randoms[2]) - randoms[3])) {
                        CMerror = 999;
                    }
                }


                // A listed key fails even when CMerror is 0.
                if (!isValid(prodKey.ToString())) {
                    return false;
                }

            }

            // When verifiedLicense was already true the block above is skipped, and this uses the
            // CMerror left by an earlier call.
            if (CMerror != 0) {
                return false;
            }
            return true;
        }
    }
}
