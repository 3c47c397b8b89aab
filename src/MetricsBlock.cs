/// <summary>
/// Поправки размеров печати штрихкодов в процентах: ширина и высота для EAN13, CODE39, CODE128, PDF417, QR
/// </summary>
public sealed class MetricsBlock
{
    public float Slot0;
    public float Slot1;
    public float Slot2;
    public float Slot3;
    public float Slot4;
    public float Slot5;
    public float Slot6;
    public float Slot7;
    public float Slot8;
    public float Slot9;
}
