/*
 * Checks that choice types are written as an object with one property, the case name, whose value
 * is the array of the case's fields. It also checks that reading that JSON back gives an equal
 * record, which works because the cases are records that compare by value. The last test shows
 * which malformed inputs the reader turns into a JsonException.
 */
using BotLab.Client.BotInterface;
using Pine;
using System.Text.Json;
using Xunit;

namespace BotLab.Client.Tests;

public class ChoiceTypeJsonTests
{
    [Fact]
    public void Choice_types_survive_a_round_trip_as_case_name_and_fields()
    {
        FromHostRequest request = new FromHostRequest.TestEventOnMainBranchRequest(new AgentEvent());

        // The case has one field, so its AgentEvent, serialized as {}, is the only element of the
        // array.
        Assert.Equal("""{"TestEventOnMainBranchRequest":[{}]}""", JsonSerializer.Serialize(request));
        Assert.Equal(request, JsonSerializer.Deserialize<FromHostRequest>(JsonSerializer.Serialize(request)));

        PlaySessionFinishReason withoutField = new PlaySessionFinishReason.UserStoppedFinishReason();
        PlaySessionFinishReason withField = new PlaySessionFinishReason.RuntimeExceptionFinishReason("crash");

        // A case without fields still gets its array, only empty, so the reader always finds the
        // StartArray it requires.
        Assert.Equal("""{"UserStoppedFinishReason":[]}""", JsonSerializer.Serialize(withoutField));
        Assert.Equal("""{"RuntimeExceptionFinishReason":["crash"]}""", JsonSerializer.Serialize(withField));
        Assert.Equal(withoutField, JsonSerializer.Deserialize<PlaySessionFinishReason>("""{"UserStoppedFinishReason":[]}"""));
        Assert.Equal(withField, JsonSerializer.Deserialize<PlaySessionFinishReason>("""{"RuntimeExceptionFinishReason":["crash"]}"""));
    }

    [Fact]
    public void Generic_choice_types_take_their_cases_from_the_type_arguments()
    {
        var request = new OpenWindowRequestStruct(
            new Maybe<WindowType>.Just(
                new WindowType.WebBrowserWindow(
                    new WebBrowserWindowParameters(new Maybe<string>.Just("profile"), new Maybe<string>.Nothing(), new Maybe<bool>.Just(true)))));

        var json = JsonSerializer.Serialize(request);

        // For Maybe<string> the nested Just and Nothing are open generic definitions; the
        // converter closes them with the type arguments of the closed choice type (string here,
        // bool for the third member) before matching them by name.
        Assert.Contains("""{"userDataFolder":{"Just":["profile"]},"language":{"Nothing":[]},"isInPrivateModeEnabled":{"Just":[true]}}""", json);
        Assert.Equal(request.windowType, JsonSerializer.Deserialize<OpenWindowRequestStruct>(json).windowType);

        // Err is the case read back, and its field is a string, not the int of Ok.
        Assert.Equal(
            Result<string, int>.err("failed"),
            JsonSerializer.Deserialize<Result<string, int>>(JsonSerializer.Serialize(Result<string, int>.err("failed"))));
    }

    [Fact]
    public void An_unknown_case_or_a_wrong_field_count_is_refused()
    {
        // "NoSuchReason" is not among the case names the converter collected, so the dictionary
        // lookup fails.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<PlaySessionFinishReason>("""{"NoSuchReason":[]}"""));
        // The case takes one field, so after "a" the reader finds "b" instead of the closing
        // bracket.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<PlaySessionFinishReason>("""{"RuntimeExceptionFinishReason":["a","b"]}"""));
        // A JSON array where the object should start fails the first check, before any case name
        // is read.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<PlaySessionFinishReason>("""["UserStoppedFinishReason"]"""));
    }
}
