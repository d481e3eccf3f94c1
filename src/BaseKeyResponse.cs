namespace Galbelix.Utilities.KeyService.Shared.Models
{
    /// <summary>
    /// Base of the key responses: whether the call succeeded and, if not, why.
    /// </summary>
    public record BaseKeyResponse(bool Success, string ErrorText);
}
