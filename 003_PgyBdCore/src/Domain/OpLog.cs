/*
 * Plain data for one operation-log entry; its severity enum values 0 to 3 fit the integer level
 * column.
 */
namespace PgyBd.Core.Domain;

public enum OpLevel { Info = 0, Ok = 1, Warn = 2, Err = 3 }

public sealed class OpLog
{
    public long Id { get; set; }
    public string Category { get; set; } = "";
    public OpLevel Level { get; set; }
    public string? Target { get; set; }
    public string Message { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
