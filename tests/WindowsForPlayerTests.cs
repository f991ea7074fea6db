/*
 * Provides a recording double for IWindowsForPlayer, which ClientHttpApiTests also uses, and tests
 * two pieces of the windows-for-player code. One is a branch that sends read-from-window calls to
 * a read handler and everything else to a default handler. The other cuts pixel regions out of a
 * window's client area, clamping them to its edges.
 */
using BotLab.Client.BotInterface;
using Pine;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BotLab.Client.Tests;

/// <summary>
/// Stands for the WPF panel: one window, "1", is open.
/// </summary>
public class WindowsForPlayerDouble : IWindowsForPlayer
{
    /// <summary>
    /// Every invocation is recorded in call order, including those for windows that are not open.
    /// </summary>
    public List<(string windowId, MethodOnWindow method)> InvokedMethods { get; } = new();

    public int CloseAllWindowsCount { get; private set; }

    /// <summary>
    /// The request is ignored; every call reports window "1" of process "123".
    /// </summary>
    public Task<Result<string, OpenWindowSuccess>> OpenWindow(OpenWindowRequestStruct openWindowRequest, CancellationToken cancellationToken) =>
        Task.FromResult(Result<string, OpenWindowSuccess>.ok(new OpenWindowSuccess("1", "123")));

    public Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> InvokeMethodOnWindow(
        string windowId, MethodOnWindow methodOnWindow, CancellationToken cancellationToken)
    {
        InvokedMethods.Add((windowId, methodOnWindow));

        // Only window id "1" succeeds; any other id gives a WindowNotFoundError that lists "1" as
        // the open window.
        return Task.FromResult(
            windowId == "1"
            ? Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.ok(new InvokeMethodOnWindowResult.InvokeMethodOnWindowResultWithoutValue())
            : Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.err(
                new InvokeMethodOnWindowError.WindowNotFoundError(new InvokeMethodOnWindowError.WindowNotFoundErrorStruct(["1"]))));
    }

    public void CloseAllWindows() => ++CloseAllWindowsCount;
}

public class WindowsForPlayerTests
{
    [Fact]
    public async Task Branch_sends_only_reads_from_window_to_the_read_handler()
    {
        var defaultHandler = new WindowsForPlayerDouble();
        var reads = new List<(string windowId, ReadFromWindowMethodStruct read)>();

        // The read handler records each read it gets and answers with an empty read result.
        var branch = new WindowsForPlayerBranchReadFromWindow(
            defaultHandler,
            (windowId, read, _) =>
            {
                reads.Add((windowId, read));
                return Task.FromResult(Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.ok(
                    new InvokeMethodOnWindowResult.ReadFromWindowMethodResult(0, 0, [])));
            });

        var readParams = new ReadFromWindowMethodStruct([new Rect2dStruct(0, 0, 1, 1)]);

        // Window "77" is not open in the default handler, yet the read still goes to the read
        // handler, so the branch routes by method kind and not by window.
        await branch.InvokeMethodOnWindow("77", new MethodOnWindow.ReadFromWindowMethod(readParams), CancellationToken.None);
        await branch.InvokeMethodOnWindow("1", new MethodOnWindow.CloseWindowMethod(), CancellationToken.None);
        await branch.OpenWindow(new OpenWindowRequestStruct(new Maybe<WindowType>.Nothing()), CancellationToken.None);
        branch.CloseAllWindows();

        // Exactly one read arrived, so the close, open and close-all calls did not reach the read
        // handler.
        Assert.Equal([("77", readParams)], reads);
        // The cast sets the tuple's element type to MethodOnWindow; the fresh CloseWindowMethod
        // equals the recorded one because records compare by value.
        Assert.Equal([("1", (MethodOnWindow)new MethodOnWindow.CloseWindowMethod())], defaultHandler.InvokedMethods);
        Assert.Equal(1, defaultHandler.CloseAllWindowsCount);
    }

    [Fact]
    public void Regions_are_cut_out_of_the_client_area_and_to_its_edge()
    {
        // A client area of 3 × 2 pixels; the highest byte is alpha and is dropped.
        int[] pixels = [unchecked((int)0xFF000001), 0x000002, 0x000003, 0x000011, 0x000012, 0x000013];

        // The pixels are row-major, three per row. Region (1,0,1,2) is column 1 of both rows,
        // giving 0x02 and 0x12. Region (-1,1,3,5) spans x from -1 to 1 and y from 1 to 5, clamped
        // to x 0..1 and y 1, which gives (0,1,2,1). Region (5,5,2,2) lies wholly outside and
        // shrinks to an empty rectangle at the corner (3,2).
        var regions = ReadFromWindowHandlerViaWinApi.CutRegions(
            pixels, 3, 2, [new Rect2dStruct(1, 0, 1, 2), new Rect2dStruct(-1, 1, 3, 5), new Rect2dStruct(5, 5, 2, 2)]);

        Assert.Equal(new Rect2dStruct(1, 0, 1, 2), regions[0].region);
        Assert.Equal([[0x02], [0x12]], regions[0].pixelsRows);

        Assert.Equal(new Rect2dStruct(0, 1, 2, 1), regions[1].region);
        Assert.Equal([[0x11, 0x12]], regions[1].pixelsRows);

        Assert.Equal(new Rect2dStruct(3, 2, 0, 0), regions[2].region);
        Assert.Empty(regions[2].pixelsRows);
    }
}
