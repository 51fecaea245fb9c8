/*
 * Job kinds: copy a whole tree or a list of files.
 */
namespace CopyMoveTool.Services;

public enum CopyJobMode { FullTree, FileList }
