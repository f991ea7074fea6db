/*
 * Checks two helpers of the client program against the real file system and clock: loading bundled
 * bots from a temporary folder, which is deleted afterwards, and reading the machine-relative
 * time.
 */
using BotLab.Client.InterProcessCommunication;
using Pine;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BotLab.Client.Tests;

public class ClientProgramTests
{
    [Fact]
    public void Bundled_bots_are_loaded_one_tree_per_folder()
    {
        var directoryPath = Directory.CreateTempSubdirectory().FullName;

        try
        {
            // bot-b is created before bot-a, so the expected order below does not come from
            // creation order.
            Directory.CreateDirectory(Path.Combine(directoryPath, "bot-b", "src"));
            File.WriteAllText(Path.Combine(directoryPath, "bot-b", "src", "Bot.elm"), "module Bot");
            File.WriteAllText(Path.Combine(directoryPath, "bot-b", "elm.json"), "{}");
            Directory.CreateDirectory(Path.Combine(directoryPath, "bot-a"));
            File.WriteAllText(Path.Combine(directoryPath, "bot-a", "README.md"), "bot a");

            var bots = ClientProgram.LoadBundledBots(directoryPath);

            string Describe(TreeNodeWithStringPath tree) =>
                string.Join(", ", tree.EnumerateBlobsTransitive().Select(blob =>
                    string.Join("/", blob.path) + ": " + Encoding.UTF8.GetString(blob.blobContent.Span)));

            // Each folder gives one tree whose blob paths start below the bot folder; bot-a comes
            // first, and inside bot-b elm.json comes before src/Bot.elm.
            Assert.Equal(["README.md: bot a", "elm.json: {}, src/Bot.elm: module Bot"], bots.Select(Describe));

            // A folder that does not exist gives an empty sequence instead of an exception.
            Assert.Empty(ClientProgram.LoadBundledBots(Path.Combine(directoryPath, "missing")));
        }
        finally
        {
            Directory.Delete(directoryPath, recursive: true);
        }
    }

    [Fact]
    public void Machine_relative_time_advances_with_the_clock()
    {
        var before = MachineClock.GetMachineRelativeTime();

        Thread.Sleep(200);

        var elapsed = MachineClock.GetMachineRelativeTime() - before;

        // The lower bound sits one millisecond under the sleep and the upper bound leaves room for
        // a slow machine.
        Assert.InRange(elapsed.TotalMilliseconds, 199, 2000);
        // The time is kept in whole milliseconds: its ticks divide evenly by TicksPerMillisecond,
        // which is 10 000.
        Assert.Equal(0, before.Ticks % TimeSpan.TicksPerMillisecond);
    }
}
