using BotLab.Client.BotInterface;
using Pine;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client;

/// <summary>
/// The windows a bot opens for the player, such as web browsers, and the methods it calls on them.
/// </summary>
public interface IWindowsForPlayer
{
    Task<Result<string, OpenWindowSuccess>> OpenWindow(
        OpenWindowRequestStruct openWindowRequest,
        CancellationToken cancellationToken);

    Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> InvokeMethodOnWindow(
        string windowId,
        MethodOnWindow methodOnWindow,
        CancellationToken cancellationToken);

    void CloseAllWindows();
}
