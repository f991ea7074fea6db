// Stand-in for the parts of the Pine library that this program calls; no registry serves Pine.
// Result and Maybe do their real work; the file-store, cache and engine settings only hold what
// they are given.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Pine;

[JsonConverter(typeof(Json.JsonConverterForChoiceType))]
public abstract record Result<ErrT, OkT>
{
    public record Err(ErrT Value) : Result<ErrT, OkT>;

    public record Ok(OkT Value) : Result<ErrT, OkT>;

    static public Result<ErrT, OkT> err(ErrT err) => new Err(err);

    static public Result<ErrT, OkT> ok(OkT ok) => new Ok(ok);

    public T Unpack<T>(Func<ErrT, T> fromErr, Func<OkT, T> fromOk) =>
        this switch
        {
            Err err => fromErr(err.Value),
            Ok ok => fromOk(ok.Value),
            _ => throw new NotImplementedException(GetType().Name),
        };

    public Result<ErrT, MappedOkT> Map<MappedOkT>(Func<OkT, MappedOkT> map) =>
        Unpack(Result<ErrT, MappedOkT>.err, ok => Result<ErrT, MappedOkT>.ok(map(ok)));

    public Task<Result<ErrT, NewOkT>> AndThenAsync<NewOkT>(Func<OkT, Task<Result<ErrT, NewOkT>>> andThen) =>
        Unpack(err => Task.FromResult(Result<ErrT, NewOkT>.err(err)), andThen);
}

[JsonConverter(typeof(Json.JsonConverterForChoiceType))]
public abstract record Maybe<JustT>
{
    public record Nothing : Maybe<JustT>;

    public record Just(JustT Value) : Maybe<JustT>;

    public Maybe<MappedT> Map<MappedT>(Func<JustT, MappedT> map) =>
        this is Just just ? new Maybe<MappedT>.Just(map(just.Value)) : new Maybe<MappedT>.Nothing();

    public JustT WithDefault(JustT defaultIfNothing) =>
        this is Just just ? just.Value : defaultIfNothing;
}

/// <summary>
/// A file (blob) or a folder (tree) whose children are named.
/// </summary>
public abstract record TreeNodeWithStringPath
{
    public record BlobNode(ReadOnlyMemory<byte> Bytes) : TreeNodeWithStringPath;

    public record TreeNode(IImmutableList<(string name, TreeNodeWithStringPath component)> Elements) : TreeNodeWithStringPath;

    /// <summary>
    /// Every blob below this node, with the names on the way to it.
    /// </summary>
    public IEnumerable<(IImmutableList<string> path, ReadOnlyMemory<byte> blobContent)> EnumerateBlobsTransitive() =>
        this switch
        {
            BlobNode blob => [(ImmutableList<string>.Empty, blob.Bytes)],
            TreeNode tree =>
                tree.Elements.SelectMany(element =>
                    element.component.EnumerateBlobsTransitive()
                    .Select(blob => ((IImmutableList<string>)blob.path.Insert(0, element.name), blob.blobContent))),
            _ => throw new NotImplementedException(GetType().Name),
        };
}

static public class CommonConversion
{
    static public byte[] HashSHA256(ReadOnlyMemory<byte> input) => SHA256.HashData(input.Span);

    static public string StringBase16(ReadOnlyMemory<byte> bytes) => Convert.ToHexStringLower(bytes.Span);
}

public interface IFileStore;

public record FileStoreFromSystemIOFile(string directoryPath) : IFileStore;

public record CacheByFileName(IFileStore fileStore);

static public class LoadFromGitHubOrGitLab
{
    static public CacheByFileName RepositoryFilesPartialForCommitCacheDefault { get; set; }
}

static public class JsEngineFromJavaScriptEngineSwitcher
{
    static public int? OverrideJsEngineSettingsMaxStackSize { get; set; }
}
