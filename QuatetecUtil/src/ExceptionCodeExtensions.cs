using System;

namespace Quatetec.Util
{
  // Lets a thrown exception carry a stable, language-independent "context code"
  // (e.g. "upload.failed", "download.blocked") for the one catch point to read,
  // instead of retrofitting a new exception subclass at every throw site.
  // Stored in the exception's Data dictionary so it survives as-is when the
  // exception is rethrown.
  public static class ExceptionCodeExtensions
  {
    /// <summary>
    /// This key is shared inside Exception.Data, so other code using "code" would collide.
    /// </summary>
    private const string CodeKey = "code";

    // Tags the exception with a code and returns it, so it can be used inline:
    //   throw new Exception("msg").WithCode("upload.failed");
    public static T WithCode<T>(this T ex, string code) where T : Exception
    {
      // A null exception is returned as is, with no code set.
      if (ex != null)
        ex.Data[CodeKey] = code;
      return ex;
    }

    // Returns the exception's code, or null when none was set.
    public static string GetCode(this Exception ex)
    {
      // This is null when the key is missing or the value is not a string.
      return ex?.Data[CodeKey] as string;
    }
  }
}
