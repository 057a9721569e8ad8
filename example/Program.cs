using System;
using PkiCache.Core;

namespace PkiCache.Example
{
    /// <summary>
    /// A calling tool's part: checks a reported fingerprint and, when it is not approved, shows the
    /// prompt and records the decision given on the command line in place of a dialog.
    /// </summary>
    public static class Program
    {
        #region constants

        private const string PROGRAM_NAME = "PkiCache example";
        #endregion

        #region public methods

        public static int Main(string[] args)
        {
            PkiService service = new PkiService((args.Length >= 1) ? args[0] : "");
            string decision = (args.Length >= 4) ? args[3] : "";
            if (decision != "accept" && decision != "cache" && decision != "reject")
            {
                Console.WriteLine("usage: dotnet run --project example -- FOLDER FINGERPRINT ADDRESS accept|cache|reject [NOTE]");
                Console.WriteLine(service.GetFingerprintHelpMessage(PROGRAM_NAME));
                return 1;
            }

            string fingerprint = args[1];
            string ipAddress = args[2];
            if (service.IsApprovedFingerprint(fingerprint, ipAddress))
            {
                Console.WriteLine("approved");
                return 0;
            }
            Console.WriteLine(service.GetFingerprintMessage(fingerprint, ipAddress, PROGRAM_NAME));
            string note = (args.Length >= 5) ? args[4] : "";
            Console.WriteLine(service.ProcessFingerprint(fingerprint, ipAddress, decision != "reject", decision == "cache", new PkiParentProcessDetails(PROGRAM_NAME, note)));
            return 0;
        }
        #endregion
    }
}
