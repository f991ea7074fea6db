/*
 * Turns a play session into a small serializable summary for reporting. SummaryRecordFromSession
 * reads the session's bot, initial settings, names, last bot step and finish reason, and reduces
 * the settings text to a short hash. The last step is copied into a local record type.
 * LogBatchWriteReport is a separate record describing one written log batch.
 */
using Microsoft.AspNetCore.Http;
using McMaster.Extensions.CommandLineUtils;
using System;
using System.Text;
using System.Collections.Immutable;
using Pine;
using Pine.Json;
using Microsoft.AspNetCore;
using Microsoft.Extensions.Hosting;

namespace BotLab.Client;

public record LogBatchWriteReport(
    int entriesCount,
    DateTimeOffset writeTime,
    int lengthInBytes,
    TimeSpan durationWithLock,
    TimeSpan durationWithoutLock);

public class PlaySessionSummary
{
    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256, renders them as base16 and keeps the first 6
    /// characters; a null settings string gives a null hash instead of throwing.
    /// </summary>
    static public string BotSettingsHashForReport(string settingsString) =>
        settingsString is null
        ?
        null
        :
        CommonConversion.StringBase16(CommonConversion.HashSHA256(Encoding.UTF8.GetBytes(settingsString))).Substring(0, 6);

    static public SummaryRecord SummaryRecordFromSession(PlaySession playSession) =>
        new SummaryRecord(
            botlabClientVersion: ClientProgram.ClientVersionId,
            botId: playSession.PreparedSession.bot.botId,
            initialBotSettingsHash: BotSettingsHashForReport(playSession.PreparedSession.initialBotSettings),
            sessionCustomName: playSession.sessionCustomName,
            onlineSessionId: playSession.OnlineSessionId,
            lastBotStep: CompileBotStepReport(playSession.LastBotStep),
            finishReason: playSession.FinishReason);

    /// <summary>
    /// A session with no last step yields null; otherwise only the age in milliseconds and the
    /// status text are carried over.
    /// </summary>
    static private BotStepReport CompileBotStepReport(PlaySession.BotStepReport botStepReport) =>
        botStepReport == null
        ?
        null
        :
        new(
            botStepReport.sessionAgeMilliseconds,
            botStepReport.statusTextFromBot);

    public record SummaryRecord(
        string botlabClientVersion,
        string botId,
        string initialBotSettingsHash,
        string sessionCustomName,
        string onlineSessionId,
        BotStepReport lastBotStep,
        PlaySessionFinishReason finishReason);

    public record BotStepReport(
        long sessionAgeMilliseconds,
        string statusTextFromBot);
}
