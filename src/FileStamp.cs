/*
 * Record of a file's volume, id, three times, size and attributes.
 */
namespace DraleNo;

internal sealed record FileStamp(ulong Volume, string Id, long Created, long Written, long Changed, long Size, uint Attributes);
