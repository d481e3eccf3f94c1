/*
 * Value-equality record of a key's UTC creation time, identifier and optional validity bounds.
 */
using System;

namespace Galbelix.Utilities.KeyService.Shared.Models
{  
    public record Key(DateTime CreatedAtUTC, string Identifier, DateTime? ValidFrom, DateTime? ValidUntil);   
}
