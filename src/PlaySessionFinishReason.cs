using System;
using System.Text.Json.Serialization;

namespace BotLab.Client;

/// <summary>
/// Describes the reason why a play-session was finished.
/// </summary>
[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record PlaySessionFinishReason
{
    /// <summary>
    /// The bot has completed its operation in response to the last user input.
    /// </summary>
    public record BotResponseFinishReason : PlaySessionFinishReason;

    /// <summary>
    /// The session was stopped in response to a user input.
    /// </summary>
    public record UserStoppedFinishReason : PlaySessionFinishReason;

    /// <summary>
    /// The configured maximum session length is reached.
    /// </summary>
    public record ConfiguredLengthLimitFinishReason : PlaySessionFinishReason;

    /// <summary>
    /// After saving the session to the backend, the bot responded that we have reached the session length limit of the current app or maximum session length.
    /// </summary>
    public record OfflineSessionLengthLimitFinishReason : PlaySessionFinishReason;

    /// <summary>
    /// Failed to continue an online session by requesting more bot steps.
    /// </summary>
    public record FailedToContinueOnlineSessionFinishReason
        (string Error) : PlaySessionFinishReason;

    /// <summary>
    /// The session is complete from the viewpoint of the simulator, meaning no more bot steps will be requested.
    /// For example, this is used when the predefined script ends.
    /// </summary>
    public record SimulationCompleteFinishReason : PlaySessionFinishReason;


    /// <summary>
    /// Exception in the bot program, in the host or in an external component.
    /// </summary>
    public record RuntimeExceptionFinishReason
        (string Error) : PlaySessionFinishReason;
}
