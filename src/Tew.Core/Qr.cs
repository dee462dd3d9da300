using QRCoder;

namespace Tew;

/// <summary>
/// A QR code as a matrix of modules, without the quiet zone: each client draws it its own way
/// and adds the quiet zone itself.
/// </summary>
public sealed class Qr
{
    private const int QuietZone = 4; // QRCoder's matrix carries one on every side
    private readonly QRCodeData _data;

    public enum Ecl { High = QRCodeGenerator.ECCLevel.H }

    private Qr(QRCodeData data) => _data = data;

    public static Qr Encode(string text, Ecl ecl) =>
        new(QRCodeGenerator.GenerateQrCode(text, (QRCodeGenerator.ECCLevel)ecl));

    /// <summary>Modules per side.</summary>
    public int Size => _data.ModuleMatrix.Count - 2 * QuietZone;

    public bool IsDark(int x, int y) => _data.ModuleMatrix[y + QuietZone][x + QuietZone];
}
