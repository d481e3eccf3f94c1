/*
 * Mutable door model holding an identifier, a name and a door type string.
 */
using System;

namespace Galbelix.Utilities.KeyService.Shared.Models
{
    public class Door
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DoorType { get; set; }
    }
}
