// A stand-in for the SMTP server cyrelor sends mail through, used by cyrelor's tests and local runs.
// netDumbster receives the mail on 127.0.0.1; every message is written as raw MIME to
// <data>/mail/<UTC arrival time>-<sequence>.eml, so names sort by arrival. Like a real mail server
// it puts a Received: trace line on top, and a Bcc: line naming the envelope recipients that are not
// in To/Cc (so a test can see them). netDumbster advertises "AUTH PLAIN" and accepts any AUTH
// command, so clients may log in with any user name and password.
using System.Globalization;
using System.Net;
using System.Text;
using netDumbster.smtp;

namespace StandIns;

public static class SmtpStandIn
{
    private static long _sequence;

    public static SimpleSmtpServer Start(int port, string mailDir)
    {
        Directory.CreateDirectory(mailDir);
        var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
        server.MessageReceived += (_, e) =>
        {
            var name = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss.fffffff'Z'", CultureInfo.InvariantCulture)
                       + "-" + Interlocked.Increment(ref _sequence).ToString("D6") + ".eml";
            var temp = Path.Combine(mailDir, "." + name + ".tmp");
            var m = e.Message;
            var trace = $"Received: from [{m.RemoteIPAddress}] by cyrelor-standin with SMTP; {DateTimeOffset.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)} +0000\r\n";
            if (m.BccAddresses.Length > 0) trace += $"Bcc: {string.Join(", ", m.BccAddresses.Select(a => a.Address))}\r\n";
            File.WriteAllText(temp, trace + Unstuff(WithoutOwnTrace(m.Data)), new UTF8Encoding(false));
            File.Move(temp, Path.Combine(mailDir, name));
            server.ClearReceivedEmail(); // the files are the record; don't keep messages in memory too
        };
        return server;
    }

    /// <summary>netDumbster starts the data with two lines of its own ("Received: from (...)" and
    /// a local date); a proper Received: line replaces them.</summary>
    private static string WithoutOwnTrace(string data)
    {
        if (!data.StartsWith("Received: from (")) return data;
        var end = data.IndexOf("\r\n", data.IndexOf("\r\n", StringComparison.Ordinal) + 2, StringComparison.Ordinal);
        return end < 0 ? data : data[(end + 2)..];
    }

    /// <summary>netDumbster keeps the SMTP dot-stuffing (RFC 5321 4.5.2); undo it.</summary>
    private static string Unstuff(string data) =>
        string.Join("\r\n", data.Split("\r\n").Select(line => line.StartsWith("..") ? line[1..] : line));
}
