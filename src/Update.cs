/*
 * Small records: a changed path with prior existence, and a progress message with its percent.
 */
namespace DraleNo;

public record Change(string Path, bool Existed);

public record UpdateProgress(string Message, int Percent);
