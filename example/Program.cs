/*
 * Serializes a Door to XML, prints it, reads it back and prints its fields. When a command-line
 * argument is given, it also sends the XML to that address and prints the status code, response
 * and error message.
 */
using Galbelix.Utilities.KeyService.Shared.Models;

// Makes the Token and Log folders and writes one log entry.
var functions = new Functions();
Error.WriteProtocol("Example", "Program", "Main", "Example started");

var door = new Door { Id = Guid.NewGuid(), Name = "Front door", DoorType = "Main" };
string xml = Functions.Get_StringFromModel(typeof(Door), door);
Console.WriteLine(xml);

var back = (Door)Functions.Get_ModelFromString(typeof(Door), xml)!;
Console.WriteLine($"Read back: {back.Id} {back.Name} {back.DoorType}");

if (args.Length > 0)
{
    APIResult result = await functions.Send_RequestAsync(args[0], "", xml);
    Console.WriteLine($"StatusCode: {result.StatusCode}");
    Console.WriteLine($"Response: {result.Response}");
    Console.WriteLine($"ErrorMessage: {result.ErrorMessage}");
}
