/// <summary>
/// The licence check. Its secret is not part of this project, so it refuses every key: the
/// reports are then written in their encrypted form.
/// </summary>
internal sealed class KeyEnvelope
{
	private Logger _log;

	public KeyEnvelope(byte[] key, byte[] iv, byte[] crc, Logger log)
	{
		_log = log;
	}

	public bool ar(string key, string name, int mode)
	{
		_log.Write("Licence key refused for " + name + " (mode " + mode + ")", StringTable.gf(1247165086));
		return false;
	}
}
