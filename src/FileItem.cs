/*
 * Holds an id, a name and a path as settable strings.
 */
namespace KantanBroadcast;

public sealed class FileItem { public string id { get; set; } public string name { get; set; } public string path { get; set; } }
