namespace Quatetec.Encryption
{
    /// <summary>
    /// Result of keychain operations. The values 0, 2 and 3 are those of EncryptedContainer.Open().
    /// </summary>
    public enum ResultCode
    {
        RESULT_SUCCESS = 0,
        RESULT_ERROR = 1,
        RESULT_FILE_NOT_FOUND = 2,
        RESULT_PASSWORD_WRONG = 3
    }
}
