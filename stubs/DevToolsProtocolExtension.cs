// Stand-in for the WebView2 DevTools protocol extension, which no registry serves here: only
// Runtime.evaluate, sent through WebView2's own CallDevToolsProtocolMethodAsync.
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core.DevToolsProtocolExtension;

static public class DevToolsProtocolHelperExtension
{
    static public DevToolsProtocolHelper GetDevToolsProtocolHelper(this CoreWebView2 coreWebView2) =>
        new(new Runtime(coreWebView2));
}

public record DevToolsProtocolHelper(Runtime Runtime);

public class Runtime(CoreWebView2 coreWebView2)
{
    /// <summary>
    /// The protocol's answer: the evaluated value as a remote object, and exceptionDetails when the script threw.
    /// </summary>
    public record EvaluateReturn(JsonElement result, JsonElement? exceptionDetails);

    public async Task<EvaluateReturn> EvaluateAsync(string expression, bool returnByValue, bool awaitPromise) =>
        JsonSerializer.Deserialize<EvaluateReturn>(
            await coreWebView2.CallDevToolsProtocolMethodAsync(
                "Runtime.evaluate",
                JsonSerializer.Serialize(new { expression, returnByValue, awaitPromise })));
}
