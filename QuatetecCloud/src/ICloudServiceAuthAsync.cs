/*
 * Connects a cloud service through an authentication UI, processes callback URLs, and disconnects.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud
{
    public interface ICloudServiceAuthAsync
    {
        // authentication
        Task<bool> ConnectAsync(ICloudServiceAuthUI authUI, CancellationToken cancellationToken);
        bool ProcessCallbackURL(string url);
        void Disconnect();
    }
}
