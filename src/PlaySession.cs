namespace BotLab.Client;

/// <summary>
/// A play session as far as its summary reads it. LastBotStep is null until the bot made a step.
/// </summary>
public record PlaySession(
    PreparedPlaySession PreparedSession,
    string sessionCustomName,
    string OnlineSessionId,
    PlaySession.BotStepReport LastBotStep,
    PlaySessionFinishReason FinishReason)
{
    public record BotStepReport(
        long sessionAgeMilliseconds,
        string statusTextFromBot);
}

// The types below are only named in this part of the program; what they hold lives elsewhere.

public record OnlineSessionRequestStruct
{
    public record StartOnlineSessionRequestStruct
    {
        public record AppSourceStructure;
    }
}

public record ProgramCodeModel
{
    public record ProgramPropertiesFromCode;
}

public record UserInterface
{
    public record KeyboardKeyName;
}

public record EnvironmentProgram;
