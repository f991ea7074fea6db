using Pine;
using Pine.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

/// <summary>
/// An event from the environment to the bot; this part of the program only passes it on.
/// </summary>
public record AgentEvent;

public record OpenWindowRequestStruct(Maybe<WindowType> windowType);

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record WindowType
{
    public record WebBrowserWindow(WebBrowserWindowParameters Parameters)
        : WindowType;
}

/// <summary>
/// Nothing leaves each setting at the web view's default.
/// </summary>
public record WebBrowserWindowParameters(
    Maybe<string> userDataFolder,
    Maybe<string> language,
    Maybe<bool> isInPrivateModeEnabled);

public record OpenWindowSuccess(
    string windowId,
    string osProcessId);

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record MethodOnWindow
{
    public record CloseWindowMethod
        : MethodOnWindow;

    public record ChromeDevToolsProtocolRuntimeEvaluateMethod(ChromeDevToolsProtocolRuntimeEvaluateParams Params)
        : MethodOnWindow;

    public record ReadFromWindowMethod(ReadFromWindowMethodStruct Params)
        : MethodOnWindow;
}

public record ChromeDevToolsProtocolRuntimeEvaluateParams(
    string expression,
    bool awaitPromise);

/// <summary>
/// Regions of the window's client area, in pixels from its top left corner.
/// </summary>
public record ReadFromWindowMethodStruct(
    IReadOnlyList<Rect2dStruct> regions);

public record Rect2dStruct(int x, int y, int width, int height);

/// <summary>
/// A region as read, cut to the client area, with its pixels as 0xRRGGBB row by row.
/// </summary>
public record WindowRegionPixels(
    Rect2dStruct region,
    int[][] pixelsRows);

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record InvokeMethodOnWindowError
{
    public record WindowNotFoundError(WindowNotFoundErrorStruct Error)
        : InvokeMethodOnWindowError;

    public record WindowNotFoundErrorStruct(IReadOnlyList<string> openWindowsIds);
}

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record InvokeMethodOnWindowResult
{
    public record InvokeMethodOnWindowResultWithoutValue
        : InvokeMethodOnWindowResult;

    public record ChromeDevToolsProtocolRuntimeEvaluateMethodResult(
        Result<string, ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess> Result)
        : InvokeMethodOnWindowResult;

    public record ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess(string returnValueJsonSerialized);

    public record ReadFromWindowMethodResult(
        int ClientAreaWidth,
        int ClientAreaHeight,
        IReadOnlyList<WindowRegionPixels> Regions)
        : InvokeMethodOnWindowResult;
}
