using System;
using System.Collections.Generic;

namespace beldaLor.Core.Fiskalne;

/// <summary>Wymiana ramek z drukarką fiskalną.</summary>
public interface IKanalFiskalny : IDisposable
{
    /// <summary>Opis kanału.</summary>
    string Opis { get; }

    /// <summary>Wysyła ramkę do drukarki.</summary>
    void Wyslij(byte[] ramka);

    /// <summary>Następna ramka odpowiedzi (STX…ETX) albo null po upływie czasu.</summary>
    byte[] Odbierz(TimeSpan czas);

    /// <summary>Zrywa sesję z drukarką, żeby uzgodnić stan.</summary>
    bool Odnow();
}

/// <summary>Błąd pracy z drukarką fiskalną.</summary>
public sealed class FiskalnaException : Exception
{
    /// <summary>
    /// wykonany tells the caller that the receipt is known to be closed even though the
    /// operation failed.
    /// </summary>
    public FiskalnaException(string message, bool wykonany = false, Exception? innerException = null)
        : base(message, innerException) => ParagonZamkniety = wykonany;

    public bool ParagonZamkniety { get; }
}

/// <summary>Kanał oparty na strumieniu bajtów – składa ramki STX…ETX z odczytanych fragmentów.</summary>
public abstract class KanalStrumieniowy : IKanalFiskalny
{
    /// <summary>
    /// Holds the bytes left over after a returned frame, which may include the start of the next
    /// frame.
    /// </summary>
    private readonly List<byte> _zaleglosc = new();

    public abstract string Opis { get; }
    public abstract void Wyslij(byte[] ramka);
    public virtual bool Odnow() => false;

    /// <summary>
    /// Assembles one STX…ETX frame from bytes collected across reads; a partial frame stays
    /// buffered for the next call. Returns null only when no complete frame is buffered and the
    /// deadline has passed.
    /// </summary>
    public byte[]? Odbierz(TimeSpan czas)
    {
        var koniec = DateTime.UtcNow + czas;
        byte[] bufor = new byte[512];
        while (true)
        {
            // The buffer is checked before the clock, so a frame already buffered is returned even
            // after the deadline. With a zero time span no read happens at all.
            int start = _zaleglosc.IndexOf(PosnetRamka.Stx);
            if (start >= 0)
            {
                int end = _zaleglosc.IndexOf(PosnetRamka.Etx, start);
                if (end > start)
                {
                    byte[] gotowa = _zaleglosc.GetRange(start, end - start + 1).ToArray();
                    // Removing from index 0 also drops any noise bytes that came before STX.
                    _zaleglosc.RemoveRange(0, end + 1);
                    return gotowa;
                }
            }
            else
            {
                // Without an STX nothing buffered can begin a frame, so those bytes are dropped.
                _zaleglosc.Clear();
            }
            if (DateTime.UtcNow >= koniec)
            {
                return null;
            }
            // Bytes are only appended here; framing happens on the next pass of the loop.
            int n = Czytaj(bufor);
            for (int i = 0; i < n; i++)
            {
                _zaleglosc.Add(bufor[i]);
            }
        }
    }

    protected void WyczyscZaleglosci() => _zaleglosc.Clear();
    protected abstract int Czytaj(byte[] bufor);
    public abstract void Dispose();
}
