/*
 * Outcome codes: Ok is -1, and Timeout follows Error as 4.
 */
namespace Quatetec.Cloud
{
    // Enumeration
    // ===========

    public enum Result
    {
        Ok = -1,

        Canceled = 0,

        FirstUser = 1,

        None = 2,

        Error = 3,

        Timeout
    }
}
