using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Identifies this machine by the SHA-1 of the name, processor count and system it reports.
/// </summary>
internal sealed class MachineIdProvider
{
	public string GetMachineId()
	{
		string machine = Environment.MachineName + Environment.ProcessorCount + Environment.OSVersion;
		using (SHA1 sha = SHA1.Create())
		{
			return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", string.Empty);
		}
	}
}
