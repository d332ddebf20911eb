/*
 * Pairs a column key with its width, stored as a double.
 */
namespace CalviVik.Manager.Models;

public class ColumnSetting
{
    public string Key { get; set; } = string.Empty;
    public double Width { get; set; }
}
