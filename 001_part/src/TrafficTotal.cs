/// <summary>
/// One host's summed count for the row and column that SummarizeTotals requested.
/// </summary>
internal sealed class TrafficTotal
{
    public int Column;
    public int Row;
    public long Total;
    public string Host;

    public TrafficTotal()
    {
        Column = Row = 0;
        Host = string.Empty;
        Total = 0;
    }
}
