using System.Text;
using static JalriRel.Services.Astm.AstmConstants;

namespace JalriRel.Services.Astm;

/// <summary>Bas niveau ASTM E1381 : trames STX FN texte ETB|ETX C1 C2 CR LF.</summary>
public static class E1381
{
    public const int MaxText = 240;

    /// <summary>Une trame par enregistrement (terminé par CR), découpée en trames intermédiaires au-delà de 240 caractères ; FN 1..7 puis 0.</summary>
    public static List<byte[]> BuildFrames(string message)
    {
        var frames = new List<byte[]>();
        var fn = 1;
        foreach (var record in message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var text = record + "\r";
            for (var i = 0; i < text.Length; i += MaxText)
            {
                frames.Add(Frame(fn, text.Substring(i, Math.Min(MaxText, text.Length - i)), i + MaxText >= text.Length));
                fn = (fn + 1) % 8;
            }
        }
        return frames;
    }

    public static byte[] Frame(int fn, string text, bool last)
    {
        var bytes = new List<byte> { STX };
        bytes.AddRange(Encoding.UTF8.GetBytes($"{fn}{text}"));
        bytes.Add(last ? ETX : ETB);
        bytes.AddRange(Encoding.ASCII.GetBytes(Checksum(bytes, 1, bytes.Count - 1)));
        bytes.Add(CR);
        bytes.Add(LF);
        return bytes.ToArray();
    }

    /// <summary>Somme des octets de FN à ETB/ETX inclus, modulo 256, en deux chiffres hexadécimaux majuscules.</summary>
    public static string Checksum(IReadOnlyList<byte> bytes, int from, int to)
    {
        var sum = 0;
        for (var i = from; i <= to; i++)
            sum += bytes[i];
        return (sum % 256).ToString("X2");
    }

    /// <summary>Lit une trame reçue ; faux si mal formée ou si la somme de contrôle ne correspond pas.</summary>
    public static bool TryParse(byte[] frame, out int fn, out string text, out bool last)
    {
        var end = frame.Length - 5;
        fn = frame.Length > 1 ? frame[1] - '0' : -1;
        text = string.Empty;
        last = end > 1 && frame[end] == ETX;
        if (end < 2 || frame[0] != STX || (frame[end] != ETX && frame[end] != ETB))
            return false;
        text = Encoding.UTF8.GetString(frame, 2, end - 2);
        return string.Equals(Encoding.ASCII.GetString(frame, end + 1, 2), Checksum(frame, 1, end), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Texte lisible d'octets émis ou reçus, caractères de contrôle nommés.</summary>
    public static string Describe(byte[] data)
    {
        var sb = new StringBuilder();
        foreach (var ch in Encoding.UTF8.GetString(data))
            sb.Append(ch >= ' ' ? ch.ToString() : "<" + (ch switch
            {
                (char)STX => "STX", (char)ETX => "ETX", (char)EOT => "EOT", (char)ENQ => "ENQ", (char)ACK => "ACK",
                (char)LF => "LF", (char)CR => "CR", (char)NAK => "NAK", (char)ETB => "ETB", _ => ((int)ch).ToString("X2")
            }) + ">");
        return sb.ToString();
    }
}
