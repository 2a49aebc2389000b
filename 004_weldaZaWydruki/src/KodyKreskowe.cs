using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace weldaZa.Wydruki;

/// <summary>
/// Kod EAN-13 (znacznik ~E, oraz ~e z kodem 12- lub 13-cyfrowym). Do 12 cyfr dopisywana jest
/// cyfra kontrolna, kod 13-cyfrowy przyjmowany jest z własną (błędna cyfra kontrolna = wyjątek).
/// </summary>
public class Ean13
{
	private readonly string kod;
	private readonly Font czcionka;
	private readonly int wysokosc;
	private readonly int skala;

	/// <param name="czcionka">Czcionka cyfr pod kreskami; null = same kreski.</param>
	/// <param name="skala">Szerokość najwęższej kreski w punktach.</param>
	public Ean13(string kod, Font czcionka, int wysokosc, int skala)
	{
		this.kod = kod;
		this.czcionka = czcionka;
		this.wysokosc = wysokosc;
		this.skala = skala;
	}

	public Image Paint() => KodyKreskowe.Rysuj(BarcodeFormat.EAN_13, kod, skala, wysokosc, null, czcionka);
}

/// <summary>Kod Code 128 (znacznik ~e z kodem innej długości niż 12 i 13); zestaw znaków dobierany samoczynnie.</summary>
public static class Code128Rendering
{
	/// <param name="gruboscKreski">Szerokość najwęższej kreski w punktach.</param>
	/// <param name="strefaCiszy">Dodaje po 10 modułów pustego pola z obu stron.</param>
	public static Image MakeBarcodeImage(string dane, int gruboscKreski, bool strefaCiszy)
		=> KodyKreskowe.Rysuj(BarcodeFormat.CODE_128, dane, gruboscKreski, 50 * gruboscKreski, strefaCiszy ? 20 : 0, null);
}

internal static class KodyKreskowe
{
	/// <summary>
	/// Rysuje kod tak, by każdy moduł miał dokładnie modul punktów: najpierw szerokość kodu w
	/// modułach (z marginesem), potem obraz o tej szerokości razy modul.
	/// </summary>
	internal static Bitmap Rysuj(BarcodeFormat format, string dane, int modul, int wysokosc, int? margines, Font czcionka)
	{
		var opcje = new EncodingOptions { Width = 1, Height = wysokosc, PureBarcode = czcionka == null };
		if (margines != null)
			opcje.Margin = margines.Value;
		var pisarz = new BarcodeWriter { Format = format, Options = opcje };
		if (czcionka != null)
			pisarz.Renderer = new BitmapRenderer { TextFont = czcionka };
		opcje.Width = pisarz.Encode(dane).Width * modul;
		return pisarz.Write(dane);
	}
}
