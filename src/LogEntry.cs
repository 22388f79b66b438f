/*
 * Turns raw text lines into log records ready for display in an Avalonia view. FromRaw splits an
 * optional leading time tag and bridge tag off the message, then DetectKind picks a category from
 * keywords in the remaining text. That category drives the short label, accent brush and row
 * background. Entries cannot change once built.
 */
using Avalonia.Media;
using System.Text.RegularExpressions;

namespace EthernetBridgeConnector;

public sealed class LogEntry
{
    public LogEntry(string time, string bridge, string message, LogKind kind)
    {
        Time = time;
        Bridge = bridge;
        Message = message;
        Kind = kind;
    }

    public string Time { get; }

    public string Bridge { get; }

    public string Message { get; }

    public LogKind Kind { get; }

    /// <summary>
    /// Any kind outside the four named arms, including Info, shows as "INFO".
    /// </summary>
    public string KindLabel =>
        Kind switch
        {
            LogKind.Ok => "OK",
            LogKind.Gsm => "GSM",
            LogKind.Client => "NET",
            LogKind.Error => "ERR",
            _ => "INFO"
        };

    /// <summary>
    /// Each read builds a new brush from a hex literal.
    /// </summary>
    public IBrush KindBrush =>
        Kind switch
        {
            LogKind.Ok => new SolidColorBrush(Color.Parse("#1D4ED8")),
            LogKind.Gsm => new SolidColorBrush(Color.Parse("#0369A1")),
            LogKind.Client => new SolidColorBrush(Color.Parse("#1E40AF")),
            LogKind.Error => new SolidColorBrush(Color.Parse("#B91C1C")),
            _ => new SolidColorBrush(Color.Parse("#64748B"))
        };

    public IBrush RowBrush =>
        Kind switch
        {
            LogKind.Error => new SolidColorBrush(Color.Parse("#FEF2F2")),
            LogKind.Gsm => new SolidColorBrush(Color.Parse("#F0F9FF")),
            LogKind.Ok => new SolidColorBrush(Color.Parse("#EFF6FF")),
            LogKind.Client => new SolidColorBrush(Color.Parse("#F8FBFF")),
            _ => new SolidColorBrush(Color.Parse("#FFFFFF"))
        };

    public static LogEntry FromRaw(string rawLine)
    {
        // A line without a recognizable time tag gets the local clock time at parse.
        var time = DateTime.Now.ToString("HH:mm:ss");
        var bridge = "";
        var message = rawLine;

        var timedMatch = Regex.Match(rawLine, @"^\[([^\]]+)\]\s*(.*)$", RegexOptions.Singleline);
        if (timedMatch.Success)
        {
            var first = timedMatch.Groups[1].Value;
            var rest = timedMatch.Groups[2].Value;
            // A bracketed token counts as a time only if it has a colon and at most eight
            // characters, so "12:03:44" qualifies while "COM3" or "10:00:00.123" becomes the
            // bridge name.
            if (first.Contains(':') && first.Length <= 8)
            {
                time = first;
                // After a time tag, a second bracketed token is the bridge: "[12:03:44] [COM3] SMS
                // sent" gives bridge "COM3" and message "SMS sent".
                var bridgeMatch = Regex.Match(rest, @"^\[([^\]]+)\]\s*(.*)$", RegexOptions.Singleline);
                if (bridgeMatch.Success)
                {
                    bridge = bridgeMatch.Groups[1].Value;
                    message = bridgeMatch.Groups[2].Value;
                }
                else
                {
                    message = rest;
                }
            }
            else
            {
                bridge = first;
                message = rest;
            }
        }

        return new LogEntry(time, bridge, message, DetectKind(message));
    }

    /// <summary>
    /// The checks are case-insensitive substring tests and the first hit wins, so "modem connect
    /// failed" is Error rather than Gsm or Client.
    /// </summary>
    private static LogKind DetectKind(string message)
    {
        var lower = message.ToLowerInvariant();
        if (lower.Contains("error") || lower.Contains("fail") || lower.Contains("exception"))
        {
            return LogKind.Error;
        }

        if (lower.Contains("sms") || lower.Contains("at+") || lower.Contains("cmgs") || lower.Contains("modem"))
        {
            return LogKind.Gsm;
        }

        if (lower.Contains("client") || lower.Contains("tcp") || lower.Contains("connect") || lower.Contains("listen"))
        {
            return LogKind.Client;
        }

        if (lower.Contains("start") || lower.Contains("ready") || lower.Contains("added") || lower.Contains("ok"))
        {
            return LogKind.Ok;
        }

        return LogKind.Info;
    }
}

public enum LogKind
{
    Info,
    Ok,
    Gsm,
    Client,
    Error
}
