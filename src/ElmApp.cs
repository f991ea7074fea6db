using Pine;
using System;
using System.IO;

namespace BotLab.Client;

static public class ElmApp
{
    /// <summary>
    /// The Elm frontend is not part of this code, so the plain page frontend.html, embedded in the
    /// assembly, stands in for its build.
    /// </summary>
    static public readonly Lazy<Result<string, string>> FrontendHtml = new(() =>
    {
        using var stream = typeof(ElmApp).Assembly.GetManifestResourceStream("frontend.html");

        return
            stream is null
            ?
            Result<string, string>.err("Found no resource frontend.html in " + typeof(ElmApp).Assembly.GetName().Name)
            :
            Result<string, string>.ok(new StreamReader(stream).ReadToEnd());
    });
}
