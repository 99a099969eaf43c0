/*
 * States of an OAuth flow, from temporary credentials through authorization to disposal.
 */
namespace Quatetec.Cloud
{
    public enum OAuthState
    {
        Null,
        RequestingTemporaryCredentials,
        TemporaryCredentials,
        RequestingToken,
        Authorized,
        Disposed
    }
}
