/*
 * Keeps an in-memory table mapping public key fingerprints to the IP addresses each is approved
 * for. The table is seeded with built-in entries valid for any address, then with pairs read from
 * a cache file. Callers check a pair with IsApprovedFingerprint and report the user's decision
 * with ProcessFingerprint, which can cache an accepted pair in memory and append it to the cache
 * file, then logs the outcome. The cache and log files share one program-data folder resolved on
 * first use, and the log is rotated after each entry once it grows too large. The launching
 * program name set by ProcessFingerprint stays in the instance and labels later log messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace PkiCache.Core
{
    public class PkiService
    {
        #region member variables

        /// <summary>
        /// Text form of IPAddress.Any; an address list that holds it approves its fingerprint for
        /// any IP address.
        /// </summary>
        private string _wildcardAddress = IPAddress.Any.ToString(); 
        /// <summary>
        /// Name of the tool from the most recent ProcessFingerprint call that supplied details;
        /// empty until then.
        /// </summary>
        private string _launchingProgram = ""; 
        /// <summary>
        /// One list shared by every built-in fingerprint; because it holds the wildcard,
        /// AddToApprovedFingerprints never appends to it, so the shared entries cannot drift apart.
        /// </summary>
        private List<string> _sharedAddresses;
        /// <summary>
        /// Keys are exact fingerprint strings compared case-sensitively by the default comparer; no
        /// code here ever removes a key or an address.
        /// </summary>
        private Dictionary<string, List<string>> _approvedFingerprints;
        /// <summary>
        /// Stays null until set by the constructor or by the ProgramDataObtanix getter.
        /// </summary>
        private string _programDataObtanix;
        #endregion

        #region constants

        private const string AUTHENTICATED = "authenticated";
        private const string REJECTED = "rejected";
        private const string FINGERPRINT = "communications fingerprint";
        private const string FINGERPRINT_PAIR = "communications fingerprint IPAddress pair";
        private const uint MAX_FILE_BYTES = 10485760; // that's 10 megs
        #endregion

        #region constructors

        /// <summary>
        /// An empty or null folder argument falls back to the Obtanix folder under the common
        /// application data folder, resolved lazily.
        /// </summary>
        public PkiService(string programDataObtanix = "")
        {
            // Leaving the field null lets ProgramDataObtanix choose the default folder the first
            // time a path is needed.
            if (!string.IsNullOrEmpty(programDataObtanix))
            {
                _programDataObtanix = programDataObtanix;
            }
            // The shared list must exist before the table that references it is built.
            _sharedAddresses = new List<string> { _wildcardAddress };
            _approvedFingerprints = new Dictionary<string, List<string>>()
            {
                {"ssh-dss 1024 d6:8d:0a:6b:b0:be:28:d4:60:b9:79:49:27:70:d3:4e", _sharedAddresses },
                {"ssh-rsa 1024 81:6d:97:d7:b4:b8:37:9e:ca:32:39:e4:4f:fd:3f:4f", _sharedAddresses },
                {"ssh-rsa 2048 13:01:fe:ad:4f:a3:b9:7c:f1:db:e1:c6:17:71:fb:2a", _sharedAddresses }
            };
            // Runs last so file entries merge into the built-in ones; the loader passes fromFile
            // true, so nothing it reads is written back.
            LoadFingerprintsFromFile();
        }
        #endregion

        #region public methods

        /// <summary>
        /// True when the fingerprint is known and its list holds either the wildcard or this exact
        /// address; the fingerprint must not be null, since a dictionary lookup throws on a null
        /// key.
        /// </summary>
        public bool IsApprovedFingerprint(string fingerprint, string ipAddress)
        {
            return IsPreviouslyApprovedFingerprint(fingerprint, ipAddress);
        }

        public string ProcessFingerprint(string fingerprint, string ipAddress, bool approved, bool cache, PkiParentProcessDetails parentProcessDetails)
        {
            string result = "";
            bool isCached = false;
            string parentProcessMessage = "";

            // The name is stored in a field, so it also labels log entries from later calls that
            // pass no details.
            if (parentProcessDetails != null)
            {
                _launchingProgram = parentProcessDetails.Name;
                parentProcessMessage = parentProcessDetails.Message;
            }
            if (approved)
            {
                if (cache)
                {
                    // Cache also returns true when the pair was already approved, so the message
                    // then reads "with caching" even though no new line was written.
                    isCached = Cache(fingerprint, ipAddress);
                }
                result = FormatAcceptedMessage(fingerprint, ipAddress, isCached);
            }
            else
            {
                result = FormatRejectedMessage(fingerprint, ipAddress);
                // The parent message is appended directly, with no separator added between it and
                // the rejection text.
                if (!string.IsNullOrEmpty(parentProcessMessage))
                {
                    result += parentProcessMessage;
                }
            }

            // Both outcomes are logged; LogEvent handles its own file errors, so the result is
            // returned even when logging fails.
            LogEvent(result);

            return result;
        }

        public string GetFingerprintMessage(string fingerprint, string ipAddress, string programName)
        {
            return "The public key fingerprint reported from \"" + ipAddress + "\" is not recognized" + GetProgramInfo(programName) + ".  Please verify that the following fingerprint matches your expectations for \"" + ipAddress + "\":\r\n\r\n" + fingerprint;
        }

        public string GetFingerprintHelpMessage(string programName)
        {
            // With no program name the sentence switches to a passive phrase, so the help text
            // still reads correctly.
            string extra = (!string.IsNullOrEmpty(programName)) ? programName + " will remember the fingerprint string" : "the fingerprint string will be remembered";
            // The path shown in the text is only an example; the actual folder comes from
            // ProgramDataObtanix.
            return "The unrecognized key fingerprint dialog is displayed when a Obtanix tool attempts to connect a session to a secure control with a security fingerprint that is not yet recognized for that IP Address.  The dialog will display a string like the following:\n\n\"The public key fingerprint of this device is not recognized for this IP Address.  Please verify that the following fingerprint matches your expectations for the device.\"\n\nAn unrecognized fingerprint could indicate that a device is spoofing a Obtanix device in order to trick you into entering secret account credentials.  To prevent this, you should examine the provided string and verify that it matches an expected value (e.g., one that was provided by the person who configured security on the device).  If not, select the Reject button.\n\nAfter verifying that the shown string is indeed an approved security fingerprint string, you may select the \"I trust this key fingerprint\" checkbox.  This will enable the Accept button, which will allow the session to finish connecting.  Furthermore, it will enable and show the \"Cache PKI fingerprint for subsequent use by all Obtanix tools\" checkbox.  If this second checkbox is checked before the Accept button is pressed, " + extra + " for future automatic approval by all participating Obtanix tools.\n\nLocation of Cache:\nThe cached fingerprints are stored in the file \"PKI.Cache\" in the ProgramData folder under Obtanix (e.g. \"C:\\ProgramData\\Obtanix\\PKI.Cache\").  This folder also contains a log file of various verification events (\"PKI.log\").";
        }

        private string GetProgramInfo(string programName)
        {
            string result = "";

            if (!string.IsNullOrEmpty(programName))
            {
                // The leading space lets the phrase follow the preceding word directly; an empty
                // name adds nothing.
                result = " by " + programName;
            }
            return result;
        }
        #endregion

        #region computed properties

        private string ProgramDataObtanix
        {
            get
            {
                // The resolved folder is stored in the field, so the system lookup runs only on
                // the first access per instance.
                if (string.IsNullOrEmpty(_programDataObtanix))
                {
                    try
                    {
                        _programDataObtanix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obtanix");
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Couldn't find grandparent folder for " + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + ": " + e.Message);
                        // Fixed fallback used when resolving the system folder throws.
                        _programDataObtanix = "C:\\ProgramData\\Obtanix";
                    }
                }
                return _programDataObtanix;
            }
        }

        private string TheUser
        {
            get
            {
                // Falls back to a generic subject so log sentences still begin with a noun.
                if (!string.IsNullOrEmpty(Environment.UserName))
                {
                    return Environment.UserName;
                }
                else
                {
                    return "The user";
                }
            }
        }
        private string LogFilePath
        {
            get
            {
                // Both paths are rebuilt from the same folder on every access, so the log and
                // cache files always sit side by side.
                return Path.Combine(ProgramDataObtanix, "PKI.log");
            }
        }
        private string CacheFilePath
        {
            get
            {
                return Path.Combine(ProgramDataObtanix, "PKI.Cache");
            }
        }
        private string UsingClause
        {
            get
            {
                // Yields " using Tool" or nothing; it is placed just before the colon in log and
                // result messages.
                if (!string.IsNullOrEmpty(_launchingProgram))
                {
                    return " using " + _launchingProgram;
                }
                else
                {
                    return "";
                }
            }
        }

        #endregion

        #region non-public methods

        /// <summary>
        /// Merges pairs from the cache file into the table without throwing; failures are reported
        /// through LogEvent.
        /// </summary>
        void LoadFingerprintsFromFile()
        {
            try
            {
                // A missing cache file leaves only the built-in entries.
                if (File.Exists(CacheFilePath))
                {
                    // An exception while reading or parsing stops the loop, but pairs added before
                    // it stay in memory.
                    string[] lines = File.ReadAllLines(CacheFilePath);
                    string fingerprint;
                    string ipAddress;
                    foreach (var line in lines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            // Lines use the comma-and-tab layout written by AddFingerprintToFile;
                            // trimming removes the tabs, the date field is ignored, and lines with
                            // fewer than two fields are skipped.
                            string[] splits = line.Split(',');
                            if (splits.Length >= 2)
                            {
                                fingerprint = splits[0].Trim();
                                ipAddress = splits[1].Trim();
                                AddToApprovedFingerprints(fingerprint, ipAddress, true);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogEvent("Failed to read " + CacheFilePath + ": " + e.Message);
            }
        }

        private bool IsPreviouslyApprovedFingerprint(string fingerprint, string ipAddress)
        {
            return (_approvedFingerprints.ContainsKey(fingerprint) && (_approvedFingerprints[fingerprint].Contains(_wildcardAddress) || _approvedFingerprints[fingerprint].Contains(ipAddress)));
        }

        /// <summary>
        /// Appends to the cache file only for new pairs not from the file, so reloading never
        /// duplicates lines. An address already covered by the wildcard entry is not added.
        /// Returns false only when the append to the cache file failed.
        /// </summary>
        private bool AddToApprovedFingerprints(string fingerprint, string ipAddress, bool fromFile = false)
        {
            bool isModifiedFile = false;

            if (!_approvedFingerprints.ContainsKey(fingerprint))
            {
                // A new fingerprint gets its own list, never the shared built-in one.
                _approvedFingerprints.Add(fingerprint, new List<string> { ipAddress });
                isModifiedFile = !fromFile;
            }
            else if (!(_approvedFingerprints[fingerprint].Contains(_wildcardAddress) || _approvedFingerprints[fingerprint].Contains(ipAddress)))
            {
                _approvedFingerprints[fingerprint].Add(ipAddress);
                isModifiedFile = !fromFile;
            }
            if (isModifiedFile)
            {
                // Only this path touches the file; duplicate pairs and loaded pairs return true
                // without writing.
                return AddFingerprintToFile(fingerprint, ipAddress, DateTime.Now);
            }
            return true;
        }

        private bool AddFingerprintToFile(string fingerprint, string ipAddress, DateTime timeStamp)
        {
            try
            {
                // Comma-and-tab separators let LoadFingerprintsFromFile split on commas and trim;
                // the short date uses the current culture and is never read back.
                File.AppendAllText(CacheFilePath, fingerprint + ",\t" + ipAddress + ",\t" + timeStamp.ToShortDateString() + Environment.NewLine);
                LogEvent(TheUser + " saved the following " + FINGERPRINT + ", IPAddress pair to \"" + CacheFilePath + "\"" + UsingClause + ": (" + fingerprint + ", " + ipAddress + ")");
                return true;
            }
            catch (Exception e)
            {
                // The failure is logged rather than thrown, and the false result reaches
                // ProcessFingerprint, which reports the pair as "without caching".
                LogEvent(TheUser + " failed to write the " + FINGERPRINT + ", IPAddress pair (\"" + fingerprint + "\", " + ipAddress + ") to \"" + CacheFilePath + "\"" + UsingClause + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends one timestamped line to the log file without throwing, then checks whether the
        /// log needs rotating.
        /// </summary>
        private void LogEvent(string entry)
        {
            try
            {
                // Each entry is prefixed with the local time in current-culture format;
                // AppendAllText creates the log file if it is absent.
                File.AppendAllText(LogFilePath, DateTime.Now.ToString() + ": " + entry + System.Environment.NewLine);
            }
            catch (Exception e)
            {
                // Logging failures go only to trace output, so callers never receive an exception
                // from here.
                Trace.WriteLine("Failed to log \"" + entry + "\": " + e.Message);
            }
            // Runs after every entry, even a failed one, so the size check follows each append
            // attempt.
            ManageLogFile();
        }

        /// <summary>
        /// Returns true when nothing was added because the pair was already approved, and false
        /// when the write to the cache file failed; the pair stays approved in memory either way.
        /// </summary>
        private bool Cache(string fingerprint, string ipAddress)
        {
            try
            {
                // The try covers exceptions thrown by AddToApprovedFingerprints itself, such as a
                // null fingerprint key; file errors are already handled inside
                // AddFingerprintToFile.
                return AddToApprovedFingerprints(fingerprint, ipAddress, false);
            }
            catch (Exception e)
            {
                LogEvent("Failed to cache the " + FINGERPRINT + " \"" + fingerprint + "\": " + e.Message);
                return false;
            }
        }

        private void ManageLogFile()
        {
            // Move the log file to a backup once it has grown over MAX_FILE_BYTES
            try
            {
                if (File.Exists(LogFilePath))
                {
                    FileInfo info = new FileInfo(LogFilePath);
                    // MAX_FILE_BYTES is 10 × 1024 × 1024. Only one backup is kept, so any previous
                    // .bak is deleted before the move, and the next LogEvent starts a new log
                    // file.
                    if (info.Length > MAX_FILE_BYTES)
                    {
                        string backupLogFilePath = LogFilePath + ".bak";
                        if (File.Exists(backupLogFilePath))
                        {
                            File.Delete(backupLogFilePath);
                        }
                        File.Move(LogFilePath, backupLogFilePath);
                    }
                }
            }
            catch (Exception e)
            {
                // Rotation errors are only traced, and the log keeps growing until a later check
                // succeeds.
                Trace.WriteLine(e.Message);
            }
        }

        private string FormatAcceptedMessage(string fingerprint, string ipAddress, bool cache)
        {
			string phrase = (cache) ? " (with caching)" : " (without caching)";
            return TheUser + " " + AUTHENTICATED + " the following " + FINGERPRINT_PAIR + phrase + UsingClause + ": (" + fingerprint + ", " + ipAddress + ")";
        }

        private string FormatRejectedMessage(string fingerprint, string ipAddress)
        {
            // Same shape as the accepted message but with no caching phrase, since a rejected pair
            // is never cached.
            return TheUser + " " + REJECTED + " the following " + FINGERPRINT_PAIR + UsingClause + ": (" + fingerprint + ", " + ipAddress + ")";
        }
        #endregion
    }
}
