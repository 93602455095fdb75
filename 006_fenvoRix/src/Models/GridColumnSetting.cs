/*
 * Stores one grid column's layout as plain values (position, alignment code, format, size)
 * together with its database column name and numeric type.
 */
namespace FinansWpf.Models
{
    public sealed class GridColumnSetting
    {
        public string Name { get; set; } = "";
        public int Position { get; set; }
        public int Alignment { get; set; }
        public string Format { get; set; } = "";
        public double Size { get; set; }
        public string DbName { get; set; } = "";
        public int DbType { get; set; }
    }
}
