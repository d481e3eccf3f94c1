/*
 * Checks the two XML paths of Functions and the JSON form of the key records. Get_ModelFromString
 * throws on malformed XML, while Convert_XmlToClass returns null instead. Convert_ClassToXml
 * writes the runtime type even when it is called with object.
 */
using System.Text.Json;

namespace Galbelix.Utilities.KeyService.Shared.Models.Tests
{
    public class ModelTests
    {
        private readonly Door door = new Door { Id = Guid.NewGuid(), Name = "Front", DoorType = "Main" };

        [Fact]
        public void ModelXml_RoundTripsDoor_MalformedThrows()
        {
            var back = (Door)Functions.Get_ModelFromString(typeof(Door), Functions.Get_StringFromModel(typeof(Door), door))!;

            Assert.Equal((door.Id, door.Name, door.DoorType), (back.Id, back.Name, back.DoorType));
            // The Door element is never closed, so the XML is malformed.
            Assert.Throws<InvalidOperationException>(() => Functions.Get_ModelFromString(typeof(Door), "<Door>"));
        }

        [Fact]
        public void ClassXml_RoundTripsDoorByRuntimeType_MalformedGivesNull()
        {
            string xml = Functions.Convert_ClassToXml(door);
            var back = Functions.Convert_XmlToClass<Door>(xml)!;

            Assert.Equal((door.Id, door.Name, door.DoorType), (back.Id, back.Name, back.DoorType));
            Assert.StartsWith("<?xml", xml, StringComparison.Ordinal);
            Assert.Contains("<Door", Functions.Convert_ClassToXml<object>(door));
            Assert.Null(Functions.Convert_XmlToClass<Door>("<Door>"));
        }

        [Fact]
        public void KeyContracts_SurviveJson()
        {
            BaseKeyResponse response = new DeleteKeyResponse(false, "not found");
            // The null argument checks that a null member also survives the round trip.
            var key = new Key(DateTime.UtcNow, "K1", null, new DateTime(2027, 1, 1));

            // Records compare by value, so equality means every member came back unchanged.
            Assert.Equal(response, JsonSerializer.Deserialize<DeleteKeyResponse>(JsonSerializer.Serialize(response)));
            Assert.Equal(key, JsonSerializer.Deserialize<Key>(JsonSerializer.Serialize(key)));
        }
    }
}
