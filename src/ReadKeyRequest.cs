/*
 * Request record with an optional encoder identifier that is null by default.
 */
namespace Galbelix.Utilities.KeyService.Shared.Models
{
    public record ReadKeyRequest(string? EncoderId = null);
}
