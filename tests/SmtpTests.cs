/*
 * Sends ESmtpMail messages to a real SMTP server run as a child process on loopback, shared by the
 * test class through an xUnit class fixture. The fixture starts a python script with a temp folder
 * and reads the listening port from its first output line. It later finds a received message by
 * the GB2312 base64 Subject header. The tests check headers, body parts, the order of commands in
 * Logs, password masking, and the error message from each failure path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using AlleNex.Utility;
using Xunit;

namespace AlleNex.Utility.Tests
{
	// Debian's aiosmtpd on 127.0.0.1 (smtp_peer.py), one for the class.
	public sealed class SmtpPeer : IDisposable
	{
		/// <summary>
		/// The peer writes one .eml file per message here, and the folder is deleted on Dispose.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		readonly Process peer;

		public SmtpPeer()
		{
			Directory.CreateDirectory(Folder);
			ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "smtp_peer.py " + Folder);
			start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			peer = Process.Start(start);
			// ReadLine blocks until the script prints its port. The server is therefore listening
			// before any test runs.
			Port = int.Parse(peer.StandardOutput.ReadLine());
		}

		// the message the peer received for this subject, with its envelope lines first (written before its 250 reply)
		public string Received(string subject)
		{
			// Builds the exact header the mail is expected to write, with no space after the
			// colon. Subjects carry a GUID, so the match stays unique among messages from other
			// tests.
			string header = "Subject:=?GB2312?B?" + Convert.ToBase64String(Encoding.GetEncoding("GB2312").GetBytes(subject)) + "?=";
			foreach (string file in Directory.GetFiles(Folder, "*.eml"))
			{
				string text = File.ReadAllText(file);
				if (text.Contains(header))
					return text;
			}
			return null;
		}

		public void Dispose()
		{
			// Closing stdin tells the script to stop. If it has not exited after 5 seconds, it is
			// killed.
			peer.StandardInput.Close();
			if (!peer.WaitForExit(5000))
				peer.Kill();
			Directory.Delete(Folder, true);
		}
	}

	public class SmtpTests : IClassFixture<SmtpPeer>
	{
		readonly SmtpPeer peer;

		public SmtpTests(SmtpPeer peer)
		{
			this.peer = peer;
		}

		ESmtpMail Mail(string subject)
		{
			ESmtpMail mail = new ESmtpMail();
			mail.From = "sender@example.com";
			mail.Subject = subject;
			mail.Body = "正文";
			return mail;
		}

		/// <summary>
		/// Captures the base64 body of one part, allowing line breaks inside it because long bodies
		/// are wrapped, and decodes it as GB2312.
		/// </summary>
		static string Part(string message, string type)
		{
			Match m = Regex.Match(message, "Content-Type: " + type + ";\r\n charset=\"gb2312\"\r\nContent-Transfer-Encoding: base64\r\n\r\n([A-Za-z0-9+/=\r\n]+)");
			Assert.True(m.Success, type);
			return Encoding.GetEncoding("GB2312").GetString(Convert.FromBase64String(m.Groups[1].Value));
		}

		[Fact]
		public void SendsAuthenticatedMultipartMail()
		{
			ESmtpMail mail = Mail("通知 " + Guid.NewGuid());
			mail.FromName = "Sender";
			mail.ReplyTo = "reply@example.com";
			mail.Priority = "high";
			mail.HtmlBody = "<p>" + new StringBuilder().Insert(0, "正文 html ", 100) + "</p>"; // 1000 bytes: one base64 line would pass the line limit
			Assert.True(mail.AddRecipient(new string[] { "a@example.com", "b@example.com" }));
			Assert.True(mail.AddRecipientBCC("hidden@example.com"));

			// The server string has the form user:password@host:port. Logs is added to the
			// assertion message to show the session when sending fails.
			Assert.True(mail.Send("user:secret@127.0.0.1:" + peer.Port), mail.ErrorMessage + mail.Logs);

			string message = peer.Received(mail.Subject);
			Assert.NotNull(message);
			// The peer adds these two lines. The BCC address is in the envelope recipients but in
			// no header below.
			Assert.Contains("X-Peer-Auth: True\r\nX-Peer-Rcpt: a@example.com,b@example.com,hidden@example.com\r\n", message);
			// The first recipient becomes To with its address as the name, the second becomes CC,
			// and ReplyTo follows From.
			Assert.Contains("From:Sender<sender@example.com>\r\nReply-To: reply@example.com\r\nTo:a@example.com<a@example.com>\r\nCC:<b@example.com>\r\n", message);
			// Priority "high" is expected to become X-Priority 1.
			Assert.Contains("X-Priority:1\r\n", message);
			Assert.Contains("Content-Type: multipart/alternative;", message);
			Assert.Equal("正文", Part(message, "text/plain"));
			Assert.Equal(mail.HtmlBody, Part(message, "text/html"));

			Assert.StartsWith("220 ", mail.Logs);
			// With an account, the session uses EHLO, reads the 250 lines, then sends AUTH LOGIN.
			Assert.Matches("^EHLO 127.0.0.1\r\n(250-.*\r\n)*250 .*\r\nAUTH LOGIN\r\n334 ", mail.Logs.Substring(mail.Logs.IndexOf("EHLO")));
			// The password line is logged as asterisks. Neither the plain password nor its base64
			// form may appear.
			Assert.Contains("\r\n******\r\n235 ", mail.Logs);
			Assert.DoesNotContain("secret", mail.Logs);
			Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")), mail.Logs);
			Assert.Contains("\r\nQUIT\r\n221 ", mail.Logs);
		}

		[Fact]
		public void SendsPlainTextByHeloWithoutAccount()
		{
			string subject = "plain " + Guid.NewGuid();
			ESmtpMail mail = Mail("");
			// This Send overload sets the sender, recipient, display name, subject and body
			// itself, which is why Mail was given an empty subject.
			Assert.True(mail.Send("127.0.0.1:" + peer.Port, "sender@example.com", "Sender", "", "to@example.com", "收件人", subject, "text only"), mail.ErrorMessage);

			string message = peer.Received(subject);
			Assert.Contains("X-Peer-Auth: False\r\n", message);
			Assert.Contains("To:收件人<to@example.com>\r\n", message);
			Assert.DoesNotContain("multipart", message);
			Assert.Equal("text only", Part(message, "text/plain"));
			// Without an account, the session uses HELO and never sends AUTH.
			Assert.Contains("HELO 127.0.0.1\r\n250 ", mail.Logs);
			Assert.DoesNotContain("AUTH", mail.Logs);
		}

		[Fact]
		public void FailuresReturnFalseWithTheirMessage()
		{
			ESmtpMail mail = Mail("wrong password");
			mail.AddRecipient("a@example.com");
			// A 535 reply ends the session before MAIL FROM, and the same object can then send
			// successfully.
			Assert.False(mail.Send("user:wrong@127.0.0.1:" + peer.Port));
			Assert.StartsWith("535 ", mail.ErrorMessage);
			Assert.DoesNotContain("MAIL FROM", mail.Logs);
			Assert.True(mail.Send("user:secret@127.0.0.1:" + peer.Port), mail.ErrorMessage); // the same mail again

			mail = Mail("refused");
			mail.AddRecipient("refused@example.com");
			// A 550 at the recipient step stops the session before DATA.
			Assert.False(mail.Send("user:secret@127.0.0.1:" + peer.Port));
			Assert.StartsWith("550", mail.ErrorMessage);
			Assert.DoesNotContain("DATA", mail.Logs);

			mail = Mail("nobody");
			Assert.False(mail.Send("127.0.0.1:" + peer.Port));
			Assert.Equal("收件人列表不能为空", mail.ErrorMessage);

			mail = Mail("no server");
			mail.AddRecipient("a@example.com");
			Assert.False(mail.Send(""));
			Assert.Equal("必须指定SMTP服务器", mail.ErrorMessage);

			mail = Mail("eleven");
			// Ten recipients are accepted, and the eleventh returns false with its own message.
			for (int i = 0; i < 10; i++)
				Assert.True(mail.AddRecipient(i + "@example.com"));
			Assert.False(mail.AddRecipient("10@example.com"));
			Assert.Equal("收件人过多", mail.ErrorMessage);

			// Stopping the listener leaves a port that refuses connections. The error names the
			// exception, and Logs stays empty because no greeting was read.
			System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			closed.Start();
			int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			mail = Mail("refused connection");
			mail.AddRecipient("a@example.com");
			Assert.False(mail.Send("127.0.0.1:" + port));
			Assert.Contains("SocketException", mail.ErrorMessage);
			Assert.Equal("", mail.Logs);
		}
	}
}
