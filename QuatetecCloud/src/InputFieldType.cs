/*
 * Kinds of input fields, such as text, password or boolean.
 */
namespace Quatetec.Cloud
{
    public enum InputFieldType
    {
        Text,
        Username,
        Password,
        Url,
        Email,
        Bool
    }
}
