using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PDFSigningApp.Classes
{
    /// <summary>
    /// Typed view of appSettings keys with fallbacks. Every getter reads the collection again on
    /// each access, so nothing is cached and values written by ApplySettings show up on the next
    /// read.
    /// </summary>
    class AppSettingsData
    {
        /// <summary>
        /// A missing key gives null. TryParse fails on null, so the getters fall back to their
        /// defaults.
        /// </summary>
        static string AS(string val) => ConfigurationManager.AppSettings[val];

        /// <summary>
        /// Writes each pair by key, overwriting any existing value. Keys not in the dictionary keep
        /// their current value.
        /// </summary>
        public static void ApplySettings(Dictionary<string, string> settings)
        {
            foreach (var kvp in settings)
                ConfigurationManager.AppSettings[kvp.Key] = kvp.Value;
        }

        /// <summary>
        /// appSettings - pdfsignapp.imageScaleToFit
        /// </summary>
        public static bool ImageScaleToFit
        {
            get
            {
                bool res;
                // Missing or unparsable values give true here, unlike most boolean options in this
                // class. bool.TryParse accepts "true" and "false" in any letter case.
                return bool.TryParse(AS("pdfsignapp.imageScaleToFit"), out res) ? res : true;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.markerColor
        /// </summary>
        public static string MarkerColor
        {
            // The colour string is in #AARRGGBB form, so the default is a partly transparent
            // colour.
            get => ConfigurationManager.AppSettings["pdfsignapp.markerColor"] ?? "#64FFFF00";
        }

        /// <summary>
        /// appSettings - pdfsignapp.markerThickness
        /// </summary>
        public static int MarkerThikness
        {
            get
            {
                int res;
                // Any integer is accepted, including zero or negative; there is no range check
                // here.
                return int.TryParse(AS("pdfsignapp.markerThickness"), out res) ? res : 10;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.usepdfium.imagescan
        /// </summary>
        public static bool UsePdfiumForImageScan
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.usepdfium.imagescan"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.usepdfium.placeholdersearch
        /// </summary>
        public static bool UsePdfiumForPlaceHolderTextSearch
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.usepdfium.placeholdersearch"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.usepdfium.merge
        /// </summary>
        public static bool UsePdfiumForMerge
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.usepdfium.merge"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.scanDPI
        /// </summary>
        public static int ScanDPI
        {
            get
            {
                int res;
                // The default of 96 matches the WPF unit of 1/96 inch.
                return int.TryParse(AS("pdfsignapp.scanDPI"), out res) ? res : 96;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.ignore.sigfields - comma separated list of sigfields which can't be removed.
        /// You can use it for continuous forms. It must work together with grouping.
        /// </summary>
        public static List<string> IgnoreSigFields
        {
            get
            {
                // Empty entries are dropped, so "a,,b," gives [a, b]. Entries are not trimmed, so
                // "a, b" gives "a" and " b". A missing key gives an empty list, never null.
                return (ConfigurationManager.AppSettings["pdfsignapp.ignore.sigfields"] ?? "").Split(',').Where(s => !string.IsNullOrEmpty(s)).ToList();
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.accept.sigfields - comma separated list of sigfields which can be removed.
        /// It is default mechanism. The list can be empty.
        /// </summary>
        public static List<string> AcceptSigFields
        {
            get
            {
                // Parsed the same way as IgnoreSigFields; a missing key gives an empty list.
                return (ConfigurationManager.AppSettings["pdfsignapp.accept.sigfields"] ?? "").Split(',').Where(s => !string.IsNullOrEmpty(s)).ToList();
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.usessl - True - Use defined cert for ssl connection, False - use web socket protocol;
        /// </summary>
        public static bool UseSSL
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.usessl"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.disableLivePreview - True - make server render image ignoring comments and provide it to client
        /// </summary>
        public static bool DisableLivePreview
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.disableLivePreview"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.clientsig.thickness
        /// </summary>
        public static double ClientBorderThickness
        {
            get
            {
                double res;
                // double.TryParse without a culture uses the current culture, so the decimal
                // separator expected in the config file depends on the machine locale.
                return double.TryParse(AS("pdfsignapp.clientsig.thickness"), out res) ? res : 1.0;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.clientsig.sizefactor
        /// </summary>
        public static float ClientSigSizeFactor
        {
            get
            {
                float res;
                // Parsed with the current culture, like ClientBorderThickness.
                return float.TryParse(AS("pdfsignapp.clientsig.sizefactor"), out res) ? res : 3.2f;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.padPenColor - color of tablet pen.
        /// </summary>
        public static string PadPenColor
        {
            // Null is replaced only when the key is missing; a value that is present is returned
            // unchecked.
            get => AS("pdfsignapp.padPenColor") ?? "#FF0000FF";
        }

        /// <summary>
        /// appSettings - pdfsignapp.pressureFactor - used to control visual pen thickness for Op11 tablet
        /// </summary>
        public static float PressureFactor
        {
            get
            {
                float res;
                return float.TryParse(AS("pdfsignapp.pressureFactor"), out res) ? res : 200f;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.preview.rotation: [-180, 180]
        /// </summary>
        public static double PreviewRotation
        {
            get
            {
                double res;
                // The documented [-180, 180] range is not enforced; any parsed double passes
                // through.
                return double.TryParse(AS("pdfsignapp.preview.rotation"), out res) ? res : 0;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.addbitmaps - default: true
        /// </summary>
        public static bool AddBitmaps
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.addbitmaps"), out res) ? res : true;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.imageJpegQuality - default: 85
        /// </summary>
        public static int ImageJpegQuality
        {
            get
            {
                int res;
                // Not clamped to 0-100 here; the value is returned as parsed.
                return int.TryParse(AS("pdfsignapp.imageJpegQuality"), out res) ? res : 85;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.tabletJpegQuality - capturePad jpeg quality (0-100) - default: 85
        /// </summary>
        public static int TabletJpegQuality
        {
            get
            {
                int res;
                return int.TryParse(AS("pdfsignapp.tabletJpegQuality"), out res) ? res : 85;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.cropOnDone - default: false
        /// </summary>
        public static bool CropOnDone
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.cropOnDone"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.adbkey - byte array” containing valid private adb key base64 encoded
        /// </summary>
        public static string CustomAdbKey
        {
            // This getter has no default and returns null when the key is missing.
            get => ConfigurationManager.AppSettings["pdfsignapp.adbkey"];
        }

        /// <summary>
        /// appSettings - pdfsignapp.adbkey_pub
        /// </summary>
        public static string CustomAdbKeyPub
        {
            get => ConfigurationManager.AppSettings["pdfsignapp.adbkey_pub"];
        }

        /// <summary>
        /// appSettings - pdfsignapp.enableBiometrics
        /// </summary>
        public static bool EnableBiometrics
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.enableBiometrics"), out res) ? res : true;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.clientOnlyCheckBoxFields
        /// </summary>
        public static bool ClientOnlyCheckBoxFields
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.clientOnlyCheckBoxFields"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.sigPosErrDelta
        /// </summary>
        public static int ErrDelta
        {
            get
            {
                int res;
                return int.TryParse(AS("pdfsignapp.sigPosErrDelta"), out res) ? res : 50;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.newSignaturePrefix
        /// </summary>
        public static string NewSignaturePrefix
        {
            get => AS("pdfsignapp.newSignaturePrefix") ?? "ad_";
        }

        /// <summary>
        /// appSettings - pdfsignapp.displaySignatureName
        /// </summary>
        public static bool DisplaySignatureName
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.displaySignatureName"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.noPingTimeout
        /// </summary>
        public static int NoPingTimeout
        {
            get
            {
                int res;
                return int.TryParse(AS("pdfsignapp.noPingTimeout"), out res) ? res : 120;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.noControlUnload; defaults to false.
        /// </summary>
        public static bool NoControlUnload
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.noControlUnload"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.noCommentPlaceholders; defaults to false.
        /// </summary>
        public static bool NoCommentPlaceholders
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.noCommentPlaceholders"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.useMozJpeg
        /// </summary>
        public static bool UseMozJpeg
        {
            get
            {
                bool res;
                return bool.TryParse(AS("pdfsignapp.useMozJpeg"), out res) ? res : false;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.commentDefaultBackground - default value for new comment form field. "255;255;255;255" is compatible format.
        /// </summary>
        public static string CommentDefaultBackground
        {
            // There is no default, so this returns null when the key is missing and callers must
            // supply their own colour.
            get => AS("pdfsignapp.commentDefaultBackground");
        }

        /// <summary>
        /// appSettings - pdfsignapp.commentDefaultSize - default value for new comment form field. 
        /// </summary>
        public static int CommentDefaultSize
        {
            get
            {
                int res;
                return int.TryParse(AS("pdfsignapp.commentDefaultSize"), out res) ? res : 14;
            }
        }

        /// <summary>
        /// appSettings - pdfsignapp.commentDefaultFont - default value for new comment form field. 
        /// </summary>
        public static string CommentDefaultFont
        {
            get => AS("pdfsignapp.commentDefaultFont") ?? "Arial";
        }

        /// <summary>
        /// appSettings - pdfsignapp.placeholder.keywords - ';' separated patterns of signature
        /// placeholders, the first group naming the field; by default an ID number between ##.
        /// </summary>
        public static List<string> PlaceholderKeywords
        {
            get => (AS("pdfsignapp.placeholder.keywords") ?? "##.{0,3}?([0-9]{1,10}).{0,3}##").Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// appSettings - pdfsignapp.placeholder.prefixes - ';' separated starts of placeholders; "##" by default.
        /// </summary>
        public static List<string> PlaceholderPrefixes
        {
            get => (AS("pdfsignapp.placeholder.prefixes") ?? "##").Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// appSettings - pdfsignapp.placeholder.suffixes - ';' separated ends of placeholders; "##" by default.
        /// </summary>
        public static List<string> PlaceholderSuffixes
        {
            get => (AS("pdfsignapp.placeholder.suffixes") ?? "##").Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList();
        }
    }
}
