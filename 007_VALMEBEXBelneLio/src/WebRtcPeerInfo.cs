/*
 * Builds a peer description from a user-agent string and formats it for logs. Parse first unwraps
 * an optional browser-style prefix. It then rejects strings that do not begin with the SDK marker,
 * and reads underscore-separated fields from the rest. The first field carries the SDK version
 * after a hyphen; the second names a browser or platform, followed by hyphen-separated version,
 * mobile flag and OS tokens. DetermineBrowserPlatform and DetermineOperatingSystem map those
 * lower-cased tokens to PlatformType, and ToString maps them back to display names through
 * PlatformTypeToString, printing N/A or ? for anything Parse left unset.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WebRtcPeerInfo
    {
        public PlatformType Platform { get; set; }
        
        public string PlatformVersion { get; set; }
        
        public PlatformType PlatformOs { get; set; } = PlatformType.Unknown;

        public string LsSdkVersion { get; set; }

        public string OsVersion { get; set; }

        public string UaString { get; set; }

        public bool IsMobile { get; set; }

        /// <summary>
        /// Separates "mobile unknown" from "not mobile": while this is false, ToString prints ?
        /// whatever IsMobile holds.
        /// </summary>
        public bool IsMobileSet { get; set; }

        /// <summary>
        /// Platform gets Unknown here and PlatformOs gets it from its initializer, so an instance
        /// created with only UaString set reports both as Unknown.
        /// </summary>
        public WebRtcPeerInfo()
        {
            Platform = PlatformType.Unknown;
        }

        /// <summary>
        /// Every null text field prints as N/A, so a peer parsed from an empty user agent shows N/A
        /// for every version, Unknown for both platforms and ? for mobile.
        /// </summary>
        public override string ToString()
        {
            var platformStr = PlatformTypeToString(Platform);
            var platformVerStr = (PlatformVersion ?? "N/A");
            var osStr = PlatformTypeToString(PlatformOs);
            var osVerStr = (OsVersion ?? "N/A");
            var isMobileStr = IsMobileSet ? (IsMobile ? "Y" : "N") : "?";
            var lsSdkVerSrt = LsSdkVersion ?? "N/A";
            var uaStr = (UaString ?? "N/A");
            return $"BelneLio SDK: {lsSdkVerSrt}, Platform: {platformStr}, Platform Version: {platformVerStr}, OS: {osStr}, OS Version: {osVerStr}, Mobile: {isMobileStr}. UA String: {uaStr}.";
        }  

        /// <summary>
        /// Null or empty input returns at once with only UaString set. Every prefix test
        /// lower-cases first, so "BELNELIO-..." and "belnelio-..." parse alike.
        /// </summary>
        internal static WebRtcPeerInfo Parse(string userAgent)
        {
            if (String.IsNullOrEmpty(userAgent))
            {
                return new WebRtcPeerInfo
                {
                    UaString = userAgent
                };
            }

            var lsSdkVer = "N/A";
            var platform = PlatformType.Unknown;
            var platformVersion = "N/A";
            var mobileSet = false;
            var isMobile = false;
            var os = PlatformType.Unknown;
            var osVersion = "N/A";
            string originalUaString = null;

           
            // A browser-style string is treated as wrapping the SDK string: the first three
            // underscore-separated pieces are dropped and the rest rejoined with underscores.
            // Example: "Mozilla/5.0_a_b_BelneLio-1.2.0_chrome-v97" splits into five pieces and
            // becomes "BelneLio-1.2.0_chrome-v97", while the untouched input is kept in
            // originalUaString for the result.
            if (userAgent.ToLower().StartsWith("mozilla"))
            {
                 platform = PlatformType.Firefox;  
                 var temp = userAgent.Split('_');
                 // With exactly three pieces the loop appends nothing and userAgent becomes empty,
                 // which then fails the marker test below.
                 if (temp.Length > 2)
                 {
                  originalUaString = userAgent;
                  userAgent = "";
                  for (int i = 3; i < temp.Length; i++)
                  {
                     userAgent += temp[i];
                     if (i < temp.Length - 1)
                     {
                        userAgent += "_";
                     }  
                  }
                 }
            }
            

            // checks to make sure it is correct
            if (!userAgent.ToLower().StartsWith("belnelio"))
            {
                // Anything without the marker returns here with the current, possibly unwrapped,
                // string and no further parsing; the Firefox value set above is not carried into
                // this result.
                return new WebRtcPeerInfo
                {
                    UaString = userAgent,
                    Platform = PlatformType.Unknown,
                    PlatformOs = PlatformType.Unknown,
                };
            }

            var splitArray = userAgent.Split('_'); 
            if (splitArray.Length > 0)
            {
                // Only the piece after the first hyphen is taken, so "BelneLio-1.2.0" yields
                // "1.2.0", but a version that itself contains a hyphen is cut there; with no
                // hyphen the SDK version stays N/A.
                var platformInfoArray = splitArray[0].Split('-');
                if (platformInfoArray.Length > 1)
                {
                    lsSdkVer = platformInfoArray[1];
                }
            }
            if (splitArray.Length > 1)
            {
                // Lower-cased before matching, so every version and OS token stored from here on
                // is lower case too, e.g. "Chrome-V97" stores "v97".
                var platformInfo = splitArray[1].ToLower();

                // Browser strings set mobileSet even when no mobile marker follows, so a desktop
                // browser reports Mobile: N rather than ?.
                if (platformInfo.StartsWith("chrome") || platformInfo.StartsWith("edge") || platformInfo.StartsWith("safari") || platformInfo.StartsWith("firefox")|| platformInfo.StartsWith("opera"))
                {
                    mobileSet = true;
                    platform = DetermineBrowserPlatform(platformInfo);
                    
                    var platformNAndVArray = platformInfo.Split('-'); // Chrome | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        
                        platformVersion = platformNAndVArray[1];
                    }

                    // The third token only has to contain "mobile", and the OS token after it is
                    // read only in that case. Example: "chrome-v97-mobile-ios" gives Chrome, v97,
                    // mobile and OS iOS, while "chrome-v97" leaves the OS Unknown.
                    if (platformNAndVArray.Length > 2 && platformNAndVArray[2].Contains("mobile"))
                    {
                        isMobile = true;
                        if (platformNAndVArray.Length > 3)
                        {
                            os = DetermineOperatingSystem(platformNAndVArray[3]);
                        }
                    }
                    
                }
                else if (platformInfo.StartsWith("android"))
                {
                    mobileSet = true;
                    isMobile = true;
                    
                    platform = PlatformType.Android;
                    os = PlatformType.Android;
                    
                    var platformNAndVArray = platformInfo.Split('-'); // Android | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        var version = platformNAndVArray[1];
                        // Android, iOS and macOS keep the version only when it starts with v
                        // (tested after trimming, stored untrimmed); Linux, Maui and Windows take
                        // the second token as it is.
                        if (version.Trim().StartsWith("v"))
                        {
                            platformVersion = version;
                        }
                    }
                    
                }
                else if (platformInfo.StartsWith("ios"))
                {
                    mobileSet = true;
                    isMobile = true;
                    
                    platform = PlatformType.IOs;
                    os = PlatformType.IOs;
                    
                    var platformNAndVArray = platformInfo.Split('-'); // iOs | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        var version = platformNAndVArray[1];
                        if (version.Trim().StartsWith("v"))
                        {
                            platformVersion = version;
                        }
                    }
                }
                else if (platformInfo.StartsWith("macos"))
                {
                    mobileSet = true;
                    isMobile = false;
                    
                    platform = PlatformType.MacOS;
                    os = PlatformType.MacOS;

                    var platformNAndVArray = platformInfo.Split('-'); // macOS | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        var version = platformNAndVArray[1];
                        // platformInfo is already lower case, so this extra ToLower does not
                        // change the outcome.
                        if (version.ToLower().Trim().StartsWith("v"))
                        {
                            platformVersion = version;
                        }
                    }
                }
                else if (platformInfo.StartsWith("linux"))
                {
                    mobileSet = true;
                    isMobile = false;

                    platform = PlatformType.Linux;
                    os = PlatformType.Linux;
                    
                    var platformNAndVArray = platformInfo.Split('-'); // Linux | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        var version = platformNAndVArray[1];
                        platformVersion = version;
                    }
                }
                else if (platformInfo.StartsWith("maui"))
                {
                    // Maui is recorded as both platform and OS and marked mobile, like Android and
                    // iOS; the macOS, Linux and Windows branches mark the peer as not mobile.
                    mobileSet = true;
                    isMobile = true;
                    
                    platform = PlatformType.Maui;
                    os = PlatformType.Maui;
                    
                    var platformNAndVArray = platformInfo.Split('-'); // Maui | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        var version = platformNAndVArray[1];
                        platformVersion = version;
                    }
                }
                else if (platformInfo.StartsWith("windows"))
                {
                    mobileSet = true;
                    isMobile = false;
                    
                    platform = PlatformType.Windows;
                    os = PlatformType.Windows;

                    var platformNAndVArray = platformInfo.Split('-'); // Windows | v97
                    if (platformNAndVArray.Length > 1)
                    {
                        var version = platformNAndVArray[1];
                        platformVersion = version;
                    }
                }
            }

            // UaString prefers the untouched input, so an unwrapped browser string is still
            // reported in full.
            return new WebRtcPeerInfo
            {
                UaString = originalUaString ?? userAgent,
                LsSdkVersion = lsSdkVer,
                Platform = platform,
                PlatformVersion = platformVersion,
                PlatformOs = os,
                IsMobile = isMobile,
                IsMobileSet = mobileSet,
                OsVersion = osVersion
            };
        }


        /// <summary>
        /// Parse calls this only after one of these five prefixes has matched, so the Unknown
        /// result is not reached from there; the prefixes are tested in a fixed order and the first
        /// match wins.
        /// </summary>
        private static PlatformType DetermineBrowserPlatform(string platformInfo)
        {
            var platformInfoL = platformInfo.ToLower();  // it could be the case that it is the incorrect casing...
            if (platformInfoL.StartsWith("chrome"))
            {
                return PlatformType.Chrome;
            }

            if (platformInfoL.StartsWith("firefox"))
            {
                return PlatformType.Firefox;
            }

            if (platformInfoL.StartsWith("edge"))
            {
                return PlatformType.Edge;
            }

            if (platformInfoL.StartsWith("safari"))
            {
                return PlatformType.Safari;
            }

            if (platformInfoL.StartsWith("opera"))
            {
                return PlatformType.Opera;
            }
            
            return PlatformType.Unknown;
        }
        
        /// <summary>
        /// Uses Contains rather than StartsWith, so any token holding "ios" maps to iOS; "ios" is
        /// tested before "android", and anything else gives Unknown.
        /// </summary>
        private static PlatformType DetermineOperatingSystem(string osInfo)
        {
            var osInfoL = osInfo.ToLower();  
            if (osInfoL.Contains("ios"))
            {
                return PlatformType.IOs;
            }

            if (osInfoL.Contains("android"))
            {
                return PlatformType.Android;
            }
            return PlatformType.Unknown;
        }

        /// <summary>
        /// Supplies display names for ToString; a PlatformType not listed here, including Unknown,
        /// prints as "Unknown".
        /// </summary>
        private static string PlatformTypeToString(PlatformType platform)
        {
            if (platform == PlatformType.Android)
            {
                return "Android";
            }
            if (platform == PlatformType.Linux)
            {
                return "Linux";
            }
            if (platform == PlatformType.Windows)
            {
                return "Windows";
            }
            if (platform == PlatformType.IOs)
            {
                return "iOS";
            }
            if (platform == PlatformType.Chrome)
            {
                return "Chrome";
            }
            if (platform == PlatformType.Safari)
            {
                return "Safari";
            }
            if (platform == PlatformType.Firefox)
            {
                return "Firefox";
            }
            if (platform == PlatformType.MacOS)
            {
                return "macOS";
            }
            if (platform == PlatformType.Maui)
            {
                return "Maui";
            }
            if (platform == PlatformType.Opera)
            {
                return "Opera";
            }
            if (platform == PlatformType.Ie)
            {
                return "IE";
            }
            if (platform == PlatformType.Edge)
            {
                return "Edge";
            }
            if (platform == PlatformType.Unity)
            {
                return "Unity";
            }
            return "Unknown";
        }
    }
}
