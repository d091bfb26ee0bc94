using System.Text;

namespace JalriRel.Hl7;

/// <summary>Encadrement MLLP : VT message FS CR.</summary>
public static class Mllp
{
    public const byte VT = 0x0B, FS = 0x1C, CR = 0x0D;

    public static byte[] Wrap(string message) => [VT, .. Encoding.UTF8.GetBytes(message), FS, CR];
}

/// <summary>Accumule les octets reçus d'une lecture à l'autre et rend les messages complets.</summary>
public sealed class MllpReader
{
    private readonly List<byte> _buffer = new();

    public List<(string Message, int ByteCount)> Feed(byte[] data, int count)
    {
        _buffer.AddRange(data.Take(count));
        var messages = new List<(string, int)>();
        while (true)
        {
            var start = _buffer.IndexOf(Mllp.VT);
            if (start < 0) { _buffer.Clear(); break; }
            var end = _buffer.IndexOf(Mllp.FS, start);
            // FS doit être suivi de CR : sinon on attend la lecture suivante.
            if (end < 0 || end + 1 >= _buffer.Count) break;
            var body = _buffer.GetRange(start + 1, end - start - 1).ToArray();
            var consumed = _buffer[end + 1] == Mllp.CR ? end + 2 : end + 1;
            messages.Add((Encoding.UTF8.GetString(body), consumed - start));
            _buffer.RemoveRange(0, consumed);
        }
        return messages;
    }
}
