using System;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Thrown when a cloud operation targets an item ID that no longer
    /// exists on the provider.
    /// </summary>
    public class CloudItemNotFoundException : System.Net.Http.HttpRequestException
    {
        public string ItemID { get; }

        public CloudItemNotFoundException(string itemID, string message, System.Exception innerException = null)
            : base(message, innerException)
        {
            ItemID = itemID;
        }
    }
}
