/*
 * Checks that a LinkMessage written with PhoneJsonContext uses camelCase names, writes enums as
 * strings and leaves out unset properties, and that the JSON reads back to an equal message.
 */
using System.Text.Json;
using VelvoRix.Phone.Contracts;

namespace VelvoRix.Tests.Contracts;

public sealed class PhoneWireTests
{
    [Fact]
    public void LinkMessageTravelsInWebNamesWithEnumsAsStringsAndNoNulls()
    {
        var message = new LinkMessage(LinkTypes.Call)
        {
            Call = new CallDto("c1", true, "89001234567", new DateTime(2025, 3, 1, 10, 0, 0), CallState.Talking, true, 42),
        };

        var json = JsonSerializer.Serialize(message, PhoneJsonContext.Default.LinkMessage);

        // The type comes out as lowercase "call" while State keeps its member name "Talking"; the
        // start time has no offset because the DateTime was built with unspecified kind.
        Assert.Equal(
            """{"type":"call","call":{"id":"c1","incoming":true,"number":"89001234567","started":"2025-03-01T10:00:00","state":"Talking","answered":true,"seconds":42}}""",
            json);
        Assert.Equal(message, JsonSerializer.Deserialize(json, PhoneJsonContext.Default.LinkMessage));
    }
}
