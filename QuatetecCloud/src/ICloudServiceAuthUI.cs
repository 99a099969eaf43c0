/*
 * UI hooks for authentication: opening a URL, and requesting credentials for given input fields
 * with an optional async validator.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quatetec.Cloud
{
    public interface ICloudServiceAuthUI
    {
        void OpenURL(string url);
        Task<Dictionary<string, string>> RequestCredentials(
            string titleResourceId,
            List<InputField> fields,
            System.Func<Dictionary<string, string>, Task<string>> validator = null);
    }
}
