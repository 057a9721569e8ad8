/*
 * Holds the name of a launching program and an optional message that fingerprint processing
 * attaches to rejection results.
 */
namespace PkiCache.Core
{
    public class PkiParentProcessDetails
    {
        #region constructors

        public PkiParentProcessDetails(string name, string message = "")
        {
            Name = name;
            Message = message;
        }

        #endregion

        #region accessible properties

        public string Name { get; set; }

        public string Message { get; set; }

        #endregion
    }
}
