using System.Data;

namespace IxvoLio.Abp.RepoDb;

/// <summary>
/// A field to build as a table column.
/// </summary>
public class DbField
{
    public string Name { get; set; } = default!;
    public SqlDbType SqlDbType { get; set; }
    public int? Size { get; set; }
    public byte? Scale { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsNullable { get; set; }
    public bool IsIndex { get; set; }
    public string? Description { get; set; }
}
