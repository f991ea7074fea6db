/*
 * Builds minimal prepared bots and play sessions, passing null for the arguments these tests do
 * not read. The first test checks what a session summary keeps of the settings and the last bot
 * step. The second checks that asking for a new build leaves the prepared bot it came from
 * untouched.
 */
using ElmFullstack.PersistentProcess;
using Pine;
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BotLab.Client.Tests;

public class PlaySessionTests
{
    /// <summary>
    /// The build task is already complete and holds null, so a test can tell the original task
    /// apart from one that a new build produces.
    /// </summary>
    static PreparedBot Bot(Func<PersistentProcessWithHistoryOnFileFromElm019Code> buildProcess) =>
        new(true, null, null, "bot-id", null, buildProcess, Task.FromResult<PersistentProcessWithHistoryOnFileFromElm019Code>(null));

    static PlaySession Session(string initialBotSettings, PlaySession.BotStepReport lastBotStep) =>
        new(
            new PreparedPlaySession(
                Bot(null), initialBotSettings, ImmutableList<UserInterface.KeyboardKeyName>.Empty, TimeSpan.FromHours(1),
                null, null, [], null, null, null),
            "custom name",
            "online-session",
            lastBotStep,
            new PlaySessionFinishReason.UserStoppedFinishReason());

    [Fact]
    public void Summary_gives_the_settings_only_as_a_short_hash()
    {
        var summary = PlaySessionSummary.SummaryRecordFromSession(
            Session("secret settings", new PlaySession.BotStepReport(1234, "status")));

        // The summary keeps the first six lowercase hex digits of the SHA-256 of the UTF-8
        // settings text.
        Assert.Equal(
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("secret settings")))[..6],
            summary.initialBotSettingsHash);
        // The record's ToString prints every member, so the raw settings text appears in none of
        // them.
        Assert.DoesNotContain("secret", summary.ToString());
        Assert.Equal(new PlaySessionSummary.BotStepReport(1234, "status"), summary.lastBotStep);
        Assert.Equal(ClientProgram.ClientVersionId, summary.botlabClientVersion);
        Assert.Equal("bot-id", summary.botId);

        // Without settings or a last step, the summary holds null for both.
        var summaryWithoutSettingsAndStep = PlaySessionSummary.SummaryRecordFromSession(Session(null, null));

        Assert.Null(summaryWithoutSettingsAndStep.initialBotSettingsHash);
        Assert.Null(summaryWithoutSettingsAndStep.lastBotStep);
    }

    [Fact]
    public async Task WithNewBuildProcess_starts_a_new_build_and_leaves_the_original()
    {
        var buildCount = 0;

        var original = Bot(() => { ++buildCount; return new PersistentProcessWithHistoryOnFileFromElm019Code(); });

        var rebuilt = original.WithNewBuildProcess();

        // The rebuilt bot's task runs the delegate and yields the new process, and the delegate
        // runs exactly once.
        Assert.NotNull(await rebuilt.buildProcessTask);
        Assert.Equal(1, buildCount);
        // The original still yields the null it was built with, and the bot id carries over to the
        // copy.
        Assert.Null(await original.buildProcessTask);
        Assert.Equal(original.botId, rebuilt.botId);
    }
}
