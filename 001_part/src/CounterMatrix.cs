using System.Text;

internal sealed class CounterMatrix
{
    /// <summary>
    /// Row 0 is source and row 1 is destination; the columns are the protocol codes that
    /// PacketCaptureProcessor assigns.
    /// </summary>
    public long[,] Counts; // [source/destination, protocol type]

    public CounterMatrix()
    {
        Counts = new long[2, 5];
    }

    public override string ToString()
    {
        StringBuilder strBuilder = new StringBuilder();

        strBuilder.Append("SRC\t\t");
        strBuilder.Append("ARP:" + Counts[0, 0]);
        strBuilder.Append("\tTCP:" + Counts[0, 1]);
        strBuilder.Append("\tUDP:" + Counts[0, 2]);
        strBuilder.Append("\tOTHER:" + Counts[0, 3]);
        strBuilder.Append("\tIGMP:" + Counts[0, 4]);

        strBuilder.AppendLine();

        strBuilder.Append("DEST\t\t");
        strBuilder.Append("ARP:" + Counts[1, 0]);
        strBuilder.Append("\tTCP:" + Counts[1, 1]);
        strBuilder.Append("\tUDP:" + Counts[1, 2]);
        strBuilder.Append("\tOTHER:" + Counts[1, 3]);
        strBuilder.Append("\tIGMP:" + Counts[1, 4]);

        return strBuilder.ToString();
    }
}
