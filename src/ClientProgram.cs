using Pine;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace BotLab.Client;

static public class ClientProgram
{
    static public string ClientVersionId => "2026-12-13";

    /// <summary>
    /// Every cache of the program lives below this one directory in the user's local application data.
    /// </summary>
    static public string CacheDirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "botlab-client", "cache");

    static public string ElmMakeHomeDirectoryPath => Path.Combine(CacheDirectoryPath, "elm-make-home");

    static public IFileStore ElmMakeResultCacheFileStoreDefault =>
        new FileStoreFromSystemIOFile(Path.Combine(CacheDirectoryPath, "elm-make-result"));

    /// <summary>
    /// Each instance's ClientHttpApi takes the first free port of this range, so instances on one
    /// machine find each other by probing it.
    /// </summary>
    static public IReadOnlyList<int> HttpPortRange => Enumerable.Range(47_310, 10).ToImmutableList();

    /// <summary>
    /// Beside the executable, as bots/web-browser-user-data is.
    /// </summary>
    static public string BundledBotsDirectoryPath =>
        Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "bots", "bundled");

    /// <summary>
    /// One tree for each subfolder, in order of the folder names; none when the folder is missing.
    /// </summary>
    static public IReadOnlyList<TreeNodeWithStringPath> LoadBundledBots(string directoryPath) =>
        Directory.Exists(directoryPath)
        ?
        Directory.GetDirectories(directoryPath).Order().Select(LoadTreeFromDirectory).ToImmutableList()
        :
        ImmutableList<TreeNodeWithStringPath>.Empty;

    static public TreeNodeWithStringPath LoadTreeFromDirectory(string directoryPath) =>
        new TreeNodeWithStringPath.TreeNode(
            Directory.GetFiles(directoryPath)
            .Select(filePath => (Path.GetFileName(filePath), (TreeNodeWithStringPath)new TreeNodeWithStringPath.BlobNode(File.ReadAllBytes(filePath))))
            .Concat(Directory.GetDirectories(directoryPath).Select(subdirectoryPath => (Path.GetFileName(subdirectoryPath), LoadTreeFromDirectory(subdirectoryPath))))
            .OrderBy(element => element.Item1, StringComparer.Ordinal)
            .ToImmutableList());
}
