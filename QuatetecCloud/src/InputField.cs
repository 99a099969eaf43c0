/*
 * Describes one input field by id, label resource id and type; the constructor stores its
 * mandatory flag inverted as IsOptional and its predefined content as DefaultValue.
 */
namespace Quatetec.Cloud;

public class InputField
{
    public string         Id { get; set; }
    public string         LabelResourceId { get; set; }
    public InputFieldType Type { get; set; }

    public bool    IsOptional   { get; set; }
    public string  DefaultValue { get; set; }

    public InputField(string id, string labelResourceId, InputFieldType type, bool isMandatory = true, string predefinedContent = null)
    {
        Id              = id;
        LabelResourceId = labelResourceId;
        Type            = type;
        IsOptional      = !isMandatory;
        DefaultValue    = predefinedContent;
    }
}
