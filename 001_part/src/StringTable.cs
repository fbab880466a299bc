/// <summary>
/// The service's hidden strings stay hidden: each number stands for itself, so every setting key,
/// file name and log text the code builds from one is that number's digits.
/// </summary>
internal static class StringTable
{
	public static string gf(int number)
	{
		return number.ToString();
	}
}
