/*
 * Hands out an authorization code asynchronously, as a string, and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud
{
    public interface IAuthCodeProvider
    {
        Task<string> AwaitCode(CancellationToken cancellationToken);
    }
}
