// Stand-in for the parts of the ElmFullstack library that this program names; no registry serves
// it. These members only hold what they are given.
using Pine;

namespace ElmFullstack
{
    static public class Elm019Binaries
    {
        static public string overrideElmMakeHomeDirectory { get; set; }

        static public IFileStore elmMakeResultCacheFileStoreDefault { get; set; }
    }
}

namespace ElmFullstack.PersistentProcess
{
    /// <summary>
    /// A bot's built program; this program only passes it on.
    /// </summary>
    public class PersistentProcessWithHistoryOnFileFromElm019Code;
}
