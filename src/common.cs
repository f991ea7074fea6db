/*
 * Sends read-from-window calls to a supplied delegate and forwards every other window call
 * unchanged to an existing IWindowsForPlayer. It also declares records that gather what is needed
 * to run a bot. PreparedBot holds the bot's source, code tree, id and properties, plus a factory
 * for its persistent Elm process and a task running a build. PreparedPlaySession pairs a prepared
 * bot with the settings for one session.
 */
namespace BotLab.Client;

using System.Collections.Generic;
using System;
using BotLab.Client.BotInterface;
using ElmFullstack.PersistentProcess;
using Pine;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Text.Json.Serialization;

/// <summary>
/// Only ReadFromWindowMethod is intercepted; CloseAllWindows and OpenWindow pass straight to
/// defaultHandler.
/// </summary>
public class WindowsForPlayerBranchReadFromWindow : IWindowsForPlayer
{
    private readonly IWindowsForPlayer defaultHandler;

    /// <summary>
    /// Gets the window id, the unwrapped read parameters and the token, and its task is handed back
    /// to the caller as is.
    /// </summary>
    private readonly Func<
        string,
        BotInterface.ReadFromWindowMethodStruct,
        CancellationToken,
        Task<Result<BotInterface.InvokeMethodOnWindowError, BotInterface.InvokeMethodOnWindowResult>>>
        readFromWindowHandler;

    public WindowsForPlayerBranchReadFromWindow(
        IWindowsForPlayer defaultHandler,
        Func<
            string,
            BotInterface.ReadFromWindowMethodStruct,
            CancellationToken,
            Task<Result<BotInterface.InvokeMethodOnWindowError, BotInterface.InvokeMethodOnWindowResult>>>
            readFromWindowHandler)
    {
        this.defaultHandler = defaultHandler;
        this.readFromWindowHandler = readFromWindowHandler;
    }

    public void CloseAllWindows() =>
        defaultHandler.CloseAllWindows();

    /// <summary>
    /// A ReadFromWindowMethod case has its Params unwrapped for the delegate. Every other case goes
    /// to defaultHandler with the original arguments.
    /// </summary>
    public Task<Result<BotInterface.InvokeMethodOnWindowError, BotInterface.InvokeMethodOnWindowResult>>
        InvokeMethodOnWindow(
        string windowId,
        BotInterface.MethodOnWindow methodOnWindow,
        CancellationToken cancellationToken) =>
        methodOnWindow switch
        {
            BotInterface.MethodOnWindow.ReadFromWindowMethod readFromWindow =>
            readFromWindowHandler(windowId, readFromWindow.Params, cancellationToken),

            _ =>
            defaultHandler.InvokeMethodOnWindow(windowId, methodOnWindow, cancellationToken),
        };

    public Task<Result<String, BotInterface.OpenWindowSuccess>> OpenWindow(
        BotInterface.OpenWindowRequestStruct openWindowRequest,
        CancellationToken cancellationToken) =>
        defaultHandler.OpenWindow(openWindowRequest, cancellationToken);
}

public record PreparedBot(
    bool botSourceIsPublic,
    OnlineSessionRequestStruct.StartOnlineSessionRequestStruct.AppSourceStructure botSource,
    TreeNodeWithStringPath botCodeTree,
    string botId,
    ProgramCodeModel.ProgramPropertiesFromCode botProgramProperties,
    Func<PersistentProcessWithHistoryOnFileFromElm019Code> buildProcess,
    Task<PersistentProcessWithHistoryOnFileFromElm019Code> buildProcessTask)
{
    /// <summary>
    /// The with expression copies every other member, so the copy shares source, code tree and
    /// factory. Task.Run starts a fresh build on the thread pool at once, and the earlier task is
    /// neither cancelled nor awaited here.
    /// </summary>
    public PreparedBot WithNewBuildProcess() =>
        this with
        {
            buildProcessTask = Task.Run(buildProcess)
        };
}

/// <summary>
/// Process to run a bot, giving access to all configuration made for a specific play session.
/// </summary>
public record PreparedPlaySession(
    PreparedBot bot,
    string initialBotSettings,
    IReadOnlyList<UserInterface.KeyboardKeyName> pauseBotKeys,
    TimeSpan sessionLengthLimit,
    EnvironmentProgram environmentProgram,
    Func<ReadOnlyMemory<byte>, byte[]> getFileFromHashSHA256,
    IEnumerable<BotInterface.AgentEvent> initialAgentEvents,
    bool? detailedSessionRecording,
    string keyToStartOnlineSession,
    /// <summary>
    /// Re-write potential requests to the Botlab agent host in the browser application.
    /// </summary>
    Func<Func<string, string>, Func<string, string>> override_request_to_botlab_agent_host);
