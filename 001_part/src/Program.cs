using System;

/// <summary>
/// Starts the capture service, runs it until Enter (or the end of input), then stops it.
/// </summary>
internal static class Program
{
	private static int Main()
	{
		if (!PacketCaptureService.StartCapture2())
		{
			return 1;
		}
		Console.ReadLine();
		PacketCaptureService.StopCapture2();
		return 0;
	}
}
