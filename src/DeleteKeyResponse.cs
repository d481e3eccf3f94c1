/*
 * Record for the result of a key deletion; it passes its success flag and error text to
 * BaseKeyResponse.
 */
namespace Galbelix.Utilities.KeyService.Shared.Models
{
    public record DeleteKeyResponse(bool Success, string ErrorText) : BaseKeyResponse(Success, ErrorText);
}
