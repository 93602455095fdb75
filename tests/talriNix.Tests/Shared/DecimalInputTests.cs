/*
 * Checks that DecimalInput reads "1.234,56" as 1234.56, with dots grouping thousands, and "12,5"
 * as 12.5.
 */
using talriNix.Shared.Numbers;
using Xunit;

namespace talriNix.Tests.Shared;

public class DecimalInputTests
{
    [Fact]
    public void Reads_dot_grouped_thousands_with_a_decimal_comma_and_a_plain_decimal_comma()
    {
        Assert.True(DecimalInput.TryParse("1.234,56", out var grouped));
        Assert.Equal(1234.56m, grouped);
        Assert.True(DecimalInput.TryParse("12,5", out var plain));
        Assert.Equal(12.5m, plain);
    }
}
