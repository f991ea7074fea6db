/*
 * Plain records of data for the frontend: the start arguments, an input focus scheduling summary,
 * and a local instance's contact info.
 */
using System.Collections.Generic;

namespace BotLab.Client.GUI.EventToElmApp;

/// <summary>
/// Holds the arguments without the executable path.
/// </summary>
public record StartArgumentsStruct(
    IReadOnlyList<string> commandLineArguments);

public record SessionInputFocusSchedulingReport(
    int InputFocusRequestCount,
    int InputFocusRequestSumWaitMilliseconds,
    IReadOnlyList<LocalBotLabInstanceContactInfo> OtherInstancesCompetingForInputFocus,
    LocalBotLabInstanceContactInfo OwnContactInfo);

public record LocalBotLabInstanceContactInfo(
    int ProcessId,
    int HttpPort,
    string VersionId);
