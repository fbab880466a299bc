using System;
using System.Text;

/// <summary>
/// One host's traffic of the day: a CounterMatrix per time bin of binMinutes minutes, row 0 for
/// what the host sent and row 1 for what it received, one column per protocol code.
/// </summary>
internal sealed class HostTally
{
	public string HostName;
	private int _binMinutes;
	private CounterMatrix[] _rounds;

	public HostTally(int binMinutes)
	{
		_binMinutes = binMinutes;
		_rounds = new CounterMatrix[(1440 + binMinutes - 1) / binMinutes];
		Clear();
	}

	public void AddToArray(PacketRecord packet)
	{
		int row = (packet.SourceName == HostName) ? 0 : 1;
		_rounds[(int)packet.Timestamp.TimeOfDay.TotalMinutes / _binMinutes].Counts[row, packet.ProtocolCode] += packet.Length;
	}

	public int GetRoundsCount()
	{
		return _rounds.Length;
	}

	public CounterMatrix GetRound(int index)
	{
		return _rounds[index];
	}

	public void Clear()
	{
		for (int i = 0; i < _rounds.Length; i++)
		{
			_rounds[i] = new CounterMatrix();
		}
	}

	/// <summary>
	/// The lines 003_parsercmd reads, one per bin and direction with traffic, each ended by CRLF:
	/// host, output or input, the bin's start HH:mm, then ARP, TCP, UDP, ICMP and IGMP bytes.
	/// </summary>
	public override string ToString()
	{
		StringBuilder text = new StringBuilder();
		for (int i = 0; i < _rounds.Length; i++)
		{
			long[,] c = _rounds[i].Counts;
			for (int row = 0; row < 2; row++)
			{
				if (c[row, 0] + c[row, 1] + c[row, 2] + c[row, 3] + c[row, 4] != 0)
				{
					text.Append(HostName + "\t" + ((row == 0) ? "output" : "input") + "\t" + DateTime.Today.AddMinutes(i * _binMinutes).ToString("HH:mm")
						+ "\tARP:" + c[row, 0] + "\tTCP:" + c[row, 1] + "\tUDP:" + c[row, 2] + "\tICMP:" + c[row, 3] + "\tIGMP:" + c[row, 4] + "\r\n");
				}
			}
		}
		return text.ToString();
	}
}
