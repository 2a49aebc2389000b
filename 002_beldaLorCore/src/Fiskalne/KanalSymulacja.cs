using System;
using System.Collections.Generic;
using System.Globalization;

namespace beldaLor.Core.Fiskalne;

/// <summary>
/// Udaje drukarkę: te same ramki, ten sam CRC i token, te same kody błędów.
/// </summary>
public sealed class KanalSymulacja : IKanalFiskalny
{
    private readonly Queue<byte[]> _odpowiedzi = new();
    public List<string> Odebrane { get; } = [];

    /// <summary>Powtórzenie tego samego tokenu odsyła to samo – jak powtórzona ramka rozkazu.</summary>
    private readonly Dictionary<string, byte[]> _wgTokenu = new();
    public List<string> Tokeny { get; } = [];

    /// <summary>Rozkaz, na który symulacja odpowiada błędem.</summary>
    public string? BladDla { get; set; }

    /// <summary>Kod błędu odsyłany dla <see cref="BladDla"/>.</summary>
    public string KodBledu { get; set; } = "382";

    /// <summary>Rozkaz, dla którego jeden raz przepada odpowiedź – stan drukarki i tak się zmienia.</summary>
    public string? ZgubOdpowiedzDla { get; set; }

    /// <summary>Czy któryś test wysłał ramkę z niewłaściwą sumą kontrolną.</summary>
    public bool BledneCrc { get; private set; }

    /// <summary>Liczba zerwań sesji do odnowienia – testy sprawdzają, że stan był uzgadniany.</summary>
    public int Odnowien { get; private set; }

    public string Opis => "symulacja";

    private int _paragonow;
    private int _ostatni;
    private bool _otwarta;

    /// <summary>
    /// The reply is queued at once. A null reply from a lost response queues nothing.
    /// </summary>
    public void Wyslij(byte[] ramka) => Zapisz(Odpowiedz(ramka));

    private void Zapisz(byte[]? odp)
    {
        if (odp is not null)
        {
            _odpowiedzi.Enqueue(odp);
        }
    }

    public byte[]? Odpowiedz(byte[] ramka)
    {
        var o = PosnetRamka.Parsuj(ramka);
        // drukarka odsyła token taki, jaki przyszedł
        string T(string i) => o.Token is null ? i : PosnetRamka.ZTokenem(i, int.Parse(o.Token, CultureInfo.InvariantCulture));
        if (!o.CrcOk)
        {
            BledneCrc = true;
        }

        // rpt is not logged and does not change state. It returns the stored reply for that token,
        // or an ERR with er 13 when the token is unknown.
        if (o.Rozkaz == "rpt")
        {
            return o.Token is not null && _wgTokenu.TryGetValue(o.Token, out var b)
                ? b
                : PosnetRamka.Buduj(T(PosnetRamka.Tresc("ERR", ("er", "13"), ("cm", "rpt"))));
        }

        Odebrane.Add(o.Tekst);
        // An empty string keeps Tokeny aligned index for index with Odebrane.
        Tokeny.Add(o.Token ?? "");

        string tresc;
        if (BladDla is not null && o.Rozkaz == BladDla)
        {
            // An error reply has the form "command, tab, ?code, tab", with no mnemonic.
            tresc = o.Rozkaz + "\t?" + KodBledu + "\t";
        }
        else
        {
            tresc = o.Rozkaz switch
            {
                "rtcget" => PosnetRamka.Tresc("rtcget",
                    ("da", DateTime.Now.ToString("yyyy-MM-dd,HH:mm", CultureInfo.InvariantCulture))),
                "scnt" => PosnetRamka.Tresc("scnt", ("rd", "1"),
                    ("bn", _paragonow.ToString(CultureInfo.InvariantCulture)),
                    ("bt", _ostatni.ToString(CultureInfo.InvariantCulture))),
                "scomm" => PosnetRamka.Tresc("scomm", ("fs", "1"), ("tz", "0"),
                    ("ts", _otwarta ? "16" : "0"), // 0x10 = otwarty paragon fiskalny
                    ("hr", "1"),
                    ("nu", "ABC12345678")),
                "sdev" => PosnetRamka.Tresc("sdev", ("ds", "0"), ("cp", "1"), ("qe", "1"), ("pe", "0")),
                "sprn" => PosnetRamka.Tresc("sprn", ("pr", "0")),
                _ => PosnetRamka.Tresc(o.Rozkaz!),
            };
        }

        // stan wewnętrzny zmienia się dopiero po udanym rozkazie – nie po jego odrzuceniu
        if (BladDla is null || o.Rozkaz != BladDla)
        {
            // Any of the three init commands opens a transaction.
            if (o.Rozkaz is "trinit" or "trpackinit" or "trfvinit")
            {
                _otwarta = true;
            }

            if (o.Rozkaz == "prncancel")
            {
                _otwarta = false;
            }

            // trend only counts a receipt when one is open, so a repeated trend does not advance
            // the counters.
            if (o.Rozkaz == "trend" && _otwarta)
            {
                _otwarta = false;
                _paragonow++;
                _ostatni++;
            }
        }

        var odp = PosnetRamka.Buduj(T(tresc));
        if (o.Token is not null)
        {
            // The reply is cached before the lost-response check, so rpt can still recover a reply
            // that never arrived.
            _wgTokenu[o.Token] = odp;
        }

        // zgubiona odpowiedź – stan się zmienił, ale nic nie wraca
        if (ZgubOdpowiedzDla is not null && o.Rozkaz == ZgubOdpowiedzDla)
        {
            // This is a one-shot flag: only the first matching command loses its reply.
            ZgubOdpowiedzDla = null;
            return null;
        }
        return odp;
    }

    /// <summary>
    /// The simulation ignores the time span and returns null as soon as the queue is empty.
    /// </summary>
    public byte[]? Odbierz(TimeSpan czas)
        => _odpowiedzi.Count > 0 ? _odpowiedzi.Dequeue() : null;

    public bool Odnow()
    {
        Odnowien++;
        // Drops queued replies but keeps the receipt state and the token cache, as a real session
        // reset would.
        _odpowiedzi.Clear();
        return true;
    }

    public void Dispose()
    {
    }
}
