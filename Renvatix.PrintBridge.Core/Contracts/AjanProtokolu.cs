/*
 * Holds protocol version 2 and the command names. ImzaliKomut matches them exactly and
 * case-sensitively, and returns false for NonceAl and for any unknown name.
 */
namespace Renvatix.PrintBridge.Core.Contracts;

/// <summary>
/// Ajan protokol sözleşmesi: sürüm ve komut adları.
/// </summary>
public static class AjanProtokolu
{
    public const int Surum = 2;

    public const string NonceAl = "nonceAl";
    public const string ListPrinters = "listPrinters";
    public const string PrintDocument = "printDocument";
    public const string CalibrationSensor = "calibrationSensor";
    public const string CalibrationTestPrint = "calibrationTestPrint";
    public const string FontYukle = "fontYukle";

    /// <summary>Komutun imzalı gönderilmesi gerekip gerekmediği.</summary>
    public static bool ImzaliKomut(string komut) =>
        komut is ListPrinters or PrintDocument or CalibrationSensor or CalibrationTestPrint or FontYukle;
}
