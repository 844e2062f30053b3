namespace Garvavel.Revit2024.UI;

/// <summary>
/// What the member filled into the licensing-problem form: the cause's stable tag, the text
/// sent as the message (the cause's label, or the member's own words for "other"), and the
/// optional reply address (null when left blank).
/// </summary>
public sealed class LicenseIssueInput
{
    public LicenseIssueInput(string category, string message, string? email)
    {
        Category = category;
        Message = message;
        Email = email;
    }

    public string Category { get; }
    public string Message { get; }
    public string? Email { get; }
}
