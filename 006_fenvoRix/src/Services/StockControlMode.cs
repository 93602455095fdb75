/*
 * Three stock control modes: allow, warn, or block.
 */
using Microsoft.Data.SqlClient;
using FinansWpf.Models;

namespace FinansWpf.Services;

public enum StockControlMode
{
    Allow,
    Warn,
    Block
}
