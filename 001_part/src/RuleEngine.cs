/*
 * Carries out the actions a quota can trigger: fetch a URL, run a program and capture its standard
 * output, or send a mail through SMTP. Each method catches any exception and returns its message,
 * so the caller always gets a string it can log, whether the action worked or not.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;

/// <summary>
/// The quota actions. Each returns the text to log: the answer, the output, or the error.
/// </summary>
internal static class RuleEngine
{
	public static string OpenUrl(string url)
	{
		try
		{
			using (WebClient client = new WebClient())
			{
				return client.DownloadString(url);
			}
		}
		catch (Exception ex)
		{
			return ex.Message;
		}
	}

	public static string RunCommand(string command, string arguments)
	{
		try
		{
			ProcessStartInfo info = new ProcessStartInfo(command, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				// Reading to the end before WaitForExit drains the redirected pipe, so a child
				// that writes a lot cannot block on a full buffer while this thread waits for it
				// to exit.
				process.WaitForExit();
				return output;
			}
		}
		catch (Exception ex)
		{
			return ex.Message;
		}
	}

	public static string SendMail(string to, string subject, string body, string from, string host, string port, string user, string password)
	{
		try
		{
			// int.Parse throws on an empty or non-numeric port, and the catch below returns that
			// message.
			using (SmtpClient client = new SmtpClient(host, int.Parse(port)))
			using (MailMessage message = new MailMessage(from, to, subject, body))
			{
				// Credentials are set only when a user is given; with an empty user the mail goes
				// out unauthenticated.
				if (user != string.Empty)
				{
					client.Credentials = new NetworkCredential(user, password);
				}
				client.Send(message);
			}
			return "Mail sent to " + to;
		}
		catch (Exception ex)
		{
			return ex.Message;
		}
	}
}
