/*
 * Tests for PkiService, each run against its own empty temporary folder, that check the service's
 * approvals, the result strings it returns, its cache file and its log. Most tests create a
 * service on _folder, call ProcessFingerprint or IsApprovedFingerprint, and then read PKI.Cache or
 * PKI.log directly through CachePath and LogPath. A second service on the same folder shows that
 * approvals persist through the cache file rather than in memory. Dispose deletes the folder after
 * every test.
 */
using System;
using System.IO;
using PkiCache.Core;
using Xunit;

namespace PkiCache.Core.Tests
{
    /// <summary>
    /// Each test gets a new temporary folder of its own for PKI.Cache and PKI.log.
    /// </summary>
    public class PkiServiceTests : IDisposable
    {
        #region member variables

        /// <summary>
        /// xUnit creates a new class instance for each test, so this initializer gives every test a
        /// fresh folder; the Guid keeps tests that run in parallel apart.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PkiCacheTests", Guid.NewGuid().ToString())).FullName;
        #endregion

        #region constants

        /// <summary>
        /// BUILT_IN is approved with no cache file present, so the service must already know it.
        /// </summary>
        private const string BUILT_IN = "ssh-rsa 2048 13:01:fe:ad:4f:a3:b9:7c:f1:db:e1:c6:17:71:fb:2a";
        private const string FINGERPRINT = "ssh-ed25519 256 aa:bb:cc:dd";
        /// <summary>
        /// Two addresses are used so the tests can show that a cached approval holds for one exact
        /// fingerprint and address pair.
        /// </summary>
        private const string IP_ADDRESS = "127.0.0.2";
        private const string OTHER_IP_ADDRESS = "127.0.0.3";
        #endregion

        #region public methods

        public void Dispose()
        {
            // The recursive delete also removes PKI.Cache, PKI.log and PKI.log.bak.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void BuiltInFingerprintsAreApprovedForEveryAddressAndOthersAreNot()
        {
            PkiService service = new PkiService(_folder);

            Assert.True(service.IsApprovedFingerprint(BUILT_IN, IP_ADDRESS));
            Assert.True(service.IsApprovedFingerprint(BUILT_IN, OTHER_IP_ADDRESS));
            Assert.False(service.IsApprovedFingerprint(FINGERPRINT, IP_ADDRESS));
        }

        [Fact]
        public void AcceptWithCachingApprovesThePairHereAndInLaterServicesOnly()
        {
            PkiService service = new PkiService(_folder);

            // The two flags mean accept and cache, which is how Program maps "cache".
            string result = service.ProcessFingerprint(FINGERPRINT, IP_ADDRESS, true, true, new PkiParentProcessDetails("Tool"));

            Assert.Equal(Environment.UserName + " authenticated the following communications fingerprint IPAddress pair (with caching) using Tool: (" + FINGERPRINT + ", " + IP_ADDRESS + ")", result);
            Assert.True(service.IsApprovedFingerprint(FINGERPRINT, IP_ADDRESS));
            // Each cache line starts with the fingerprint and the address, each followed by a
            // comma and a tab; anything after that is not checked here.
            Assert.StartsWith(FINGERPRINT + ",\t" + IP_ADDRESS + ",\t", File.ReadAllText(CachePath));
            // This service reads only the file, so its approval proves the pair was saved.
            PkiService later = new PkiService(_folder);
            Assert.True(later.IsApprovedFingerprint(FINGERPRINT, IP_ADDRESS));
            Assert.False(later.IsApprovedFingerprint(FINGERPRINT, OTHER_IP_ADDRESS));
        }

        [Fact]
        public void AcceptWithoutCachingWritesNoCache()
        {
            PkiService service = new PkiService(_folder);

            string result = service.ProcessFingerprint(FINGERPRINT, IP_ADDRESS, true, false, new PkiParentProcessDetails("Tool"));

            Assert.Equal(Environment.UserName + " authenticated the following communications fingerprint IPAddress pair (without caching) using Tool: (" + FINGERPRINT + ", " + IP_ADDRESS + ")", result);
            Assert.False(File.Exists(CachePath));
        }

        [Fact]
        public void AcceptWithCachingOnAFolderThatCannotBeWrittenSaysWithoutCaching()
        {
            // The "missing" subfolder is never created, so saving the cache fails; the service
            // still returns a result and reports it as without caching.
            PkiService service = new PkiService(Path.Combine(_folder, "missing"));

            string result = service.ProcessFingerprint(FINGERPRINT, IP_ADDRESS, true, true, new PkiParentProcessDetails("Tool"));

            Assert.Contains("(without caching) using Tool", result);
        }

        [Fact]
        public void RejectAppendsTheNoteAndKeepsAnEarlierApproval()
        {
            PkiService service = new PkiService(_folder);
            service.ProcessFingerprint(FINGERPRINT, IP_ADDRESS, true, true, new PkiParentProcessDetails("Tool"));
            string cached = File.ReadAllText(CachePath);

            // The note is appended right after the closing parenthesis, so its leading space is
            // what separates it in the expected text.
            string result = service.ProcessFingerprint(FINGERPRINT, IP_ADDRESS, false, true, new PkiParentProcessDetails("Tool", " Not expected."));

            Assert.Equal(Environment.UserName + " rejected the following communications fingerprint IPAddress pair using Tool: (" + FINGERPRINT + ", " + IP_ADDRESS + ") Not expected.", result);
            Assert.True(service.IsApprovedFingerprint(FINGERPRINT, IP_ADDRESS));
            // A rejection leaves an earlier cached approval and the file unchanged.
            Assert.Equal(cached, File.ReadAllText(CachePath));
        }

        [Fact]
        public void FingerprintMessageNamesTheAddressProgramAndFingerprint()
        {
            string message = new PkiService(_folder).GetFingerprintMessage(FINGERPRINT, IP_ADDRESS, "Tool");

            Assert.StartsWith("The public key fingerprint reported from \"" + IP_ADDRESS + "\" is not recognized by Tool.", message);
            Assert.EndsWith("\r\n\r\n" + FINGERPRINT, message);
        }

        [Fact]
        public void HelpMessageNamesTheProgramWhenGiven()
        {
            PkiService service = new PkiService(_folder);

            Assert.Contains("Tool will remember the fingerprint string", service.GetFingerprintHelpMessage("Tool"));
            // An empty program name switches the help text to wording that names no program.
            Assert.Contains("the fingerprint string will be remembered", service.GetFingerprintHelpMessage(""));
        }

        [Fact]
        public void CacheFileSkipsBlankAndCommalessLinesAndTrimsFields()
        {
            // The file holds a blank line, a line with no comma, and a padded line with a third
            // field. Only the padded line counts: after trimming it matches OTHER_IP_ADDRESS, so
            // that address is approved and IP_ADDRESS is not.
            File.WriteAllText(CachePath, "\n" + FINGERPRINT + " " + IP_ADDRESS + "\n  " + FINGERPRINT + " ,\t" + OTHER_IP_ADDRESS + " ,\t1/1/2026\n");

            PkiService service = new PkiService(_folder);

            Assert.True(service.IsApprovedFingerprint(FINGERPRINT, OTHER_IP_ADDRESS));
            Assert.False(service.IsApprovedFingerprint(FINGERPRINT, IP_ADDRESS));
        }

        [Fact]
        public void EventsAreLoggedAndTheLogRollsOverPastMaxFileBytes()
        {
            PkiService service = new PkiService(_folder);
            service.ProcessFingerprint(FINGERPRINT, IP_ADDRESS, true, true, new PkiParentProcessDetails("Tool"));
            string log = File.ReadAllText(LogPath);
            Assert.Contains(Environment.UserName + " saved the following communications fingerprint, IPAddress pair to \"" + CachePath + "\" using Tool: (" + FINGERPRINT + ", " + IP_ADDRESS + ")", log);
            Assert.Contains("(with caching) using Tool", log);

            // Appending 10485760 bytes puts the log past the service's size limit. The next event
            // is still written, and then the log is renamed to PKI.log.bak, which is why PKI.log
            // is gone and the .bak holds the rejection.
            File.AppendAllText(LogPath, new string('x', 10485760));
            // Null details are accepted.
            service.ProcessFingerprint(FINGERPRINT, OTHER_IP_ADDRESS, false, false, null);

            Assert.False(File.Exists(LogPath));
            Assert.Contains("rejected the following", File.ReadAllText(LogPath + ".bak"));
            service.ProcessFingerprint(FINGERPRINT, OTHER_IP_ADDRESS, false, false, null);
            // The next event starts a new PKI.log that holds only that one short entry.
            Assert.True(new FileInfo(LogPath).Length < 1000);
        }
        #endregion

        #region computed properties

        private string CachePath
        {
            get
            {
                return Path.Combine(_folder, "PKI.Cache");
            }
        }

        private string LogPath
        {
            get
            {
                return Path.Combine(_folder, "PKI.log");
            }
        }
        #endregion
    }
}
