/// <summary>
/// Поправки размеров печати штрихкодов в процентах: ширина и высота для EAN13, CODE39, CODE128, PDF417, QR
/// </summary>
public sealed class MetricsBlock
{
    public float Ean13Width;
    public float Ean13Height;
    public float Code39Width;
    public float Code39Height;
    public float Code128Width;
    public float Code128Height;
    public float Pdf417Width;
    public float Pdf417Height;
    public float QrWidth;
    public float QrHeight;
}
