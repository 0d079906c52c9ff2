namespace Zaldalor.Archive
{
    /// <summary>The archive formats of 7-Zip's -t switch; _7Z stands for "7z".</summary>
    public enum ArchiveType
    {
        ZIP,
        GZIP,
        _7Z,
        TAR
    }
}
