namespace Quatetec.Util
{
    /// <summary>
    /// Marks an asynchronous HTTP access (HttpClientAsyncWebAccess).
    /// </summary>
    public interface IAsyncWebAccess
    {
    }
}
