/*
 * Supplies the built-in contents of the print templates (*.wzr) and chooses a template file name
 * for a document symbol. The constants name the template files. Lista pairs each name with its
 * default text in a new case-insensitive dictionary. WzorDlaSymbolu turns a symbol into an
 * upper-case file name through NazwaDlaSymbolu and keeps that name only if
 * UstawieniaWydrukow.ZnajdzWzor finds it; otherwise it falls back to "dokument.wzr". Each template
 * text is written with "\n" and converted once, at static initialization, to CRLF line endings.
 * WzorProForma is built from WzorFakturyVat by text replacement, so it depends on static field
 * initializers running in declaration order and on the VAT text keeping both replaced phrases word
 * for word.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace weldaZa.Wydruki;

// Domyslne tresci wzorow wydrukow (*.wzr), wg nazwy pliku wzoru.
public static class WzoryDomyslne
{
  /// <summary>
  /// General sales document template. It is also the fallback returned by WzorDlaSymbolu whenever a
  /// symbol-specific template cannot be used. In Lista it maps to WzorDokumentu. Renaming it
  /// changes both the fallback and the Lista key at once, because both refer to this constant.
  /// </summary>
  public const string Dokument = "dokument.wzr";
  /// <summary>
  /// Key in Lista for WzorListyDokumentow. Its stem is lower-case, and NazwaDlaSymbolu always
  /// upper-cases the symbol part, so WzorDlaSymbolu can never return this exact name. A symbol of
  /// "dokumenty" would produce "DOKUMENTY.wzr", which differs in ordinal comparison.
  /// </summary>
  public const string ListaDokumentow = "dokumenty.wzr";
  /// <summary>
  /// The upper-case stem matches what NazwaDlaSymbolu produces. For example, the symbol " fv " is
  /// trimmed and upper-cased to "FV.wzr", which equals this constant exactly. So WzorDlaSymbolu can
  /// select this file for the FV symbol once ZnajdzWzor finds it.
  /// </summary>
  public const string FakturaVat = "FV.wzr";
  /// <summary>
  /// Same pattern as FakturaVat: the symbol "pa" or "PA" becomes "PA.wzr" in NazwaDlaSymbolu,
  /// matching this name. In Lista it maps to WzorParagonu.
  /// </summary>
  public const string Paragon = "PA.wzr";
  /// <summary>
  /// The symbol "FK", in any letter case, becomes "FK.wzr" and matches this name. In Lista it maps
  /// to WzorKorekty.
  /// </summary>
  public const string FakturaKorygujaca = "FK.wzr";
  /// <summary>
  /// One name serves the cash document template for both directions, since WzorDokumentuKasowego
  /// takes its title from a data field rather than fixed text. The symbols "KW" and "KP" would
  /// produce "KW.wzr" and "KP.wzr" in NazwaDlaSymbolu, not this name. So WzorDlaSymbolu never
  /// returns it.
  /// </summary>
  public const string DokumentKasowy = "kasowy.wzr";
  /// <summary>
  /// Key in Lista for WzorRaportuKasowego. Like the other lower-case names, it is never produced by
  /// NazwaDlaSymbolu, so WzorDlaSymbolu cannot return it.
  /// </summary>
  public const string RaportKasowy = "raportkasowy.wzr";
  /// <summary>
  /// The symbol "PF" becomes "PF.wzr" and matches this name. Its default text, WzorProForma, is the
  /// VAT invoice text with two phrases replaced.
  /// </summary>
  public const string ProForma = "PF.wzr";
  /// <summary>
  /// Key in Lista for WzorKartyZakwaterowania. Its lower-case stem keeps it out of reach of
  /// WzorDlaSymbolu, just as with the list and cash names.
  /// </summary>
  public const string KartaZakwaterowania = "karta.wzr";

  // Wzor dla symbolu dokumentu, gdy istnieje; w przeciwnym razie wzor ogolny.
  public static string WzorDlaSymbolu(string symbol)
  {
    // Null becomes an empty string, so the later checks need no null test. Surrounding spaces are
    // dropped: "  FV " becomes "FV".
    symbol = (symbol ?? "").Trim();
    // An empty symbol skips straight to the fallback. A symbol holding any character that
    // Path.GetInvalidFileNameChars reports for the current platform is also rejected. "/" is in
    // that set on every platform, so "K/W" gives "dokument.wzr". This keeps the symbol from
    // putting directory parts or illegal characters into the name passed to ZnajdzWzor.
    if (symbol.Length > 0 && symbol.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
    {
      // NazwaDlaSymbolu trims again, which changes nothing here, and then upper-cases with the
      // invariant culture: "fk" becomes "FK.wzr".
      string nazwa = NazwaDlaSymbolu(symbol);
      // Only whether the lookup returns null matters. The value it finds is not kept, and this
      // method returns a file name, not template content.
      if (UstawieniaWydrukow.ZnajdzWzor(nazwa) != null)
      {
        // The returned name is the upper-case form built above, so a caller gets "FV.wzr" even if
        // the symbol was passed as "fv".
        return nazwa;
      }
    }
    // Reached in three cases: the symbol was null or blank, it held an invalid file-name
    // character, or ZnajdzWzor returned null for the built name.
    return Dokument;
  }

  /// <summary>
  /// Builds the file name without checking for invalid characters; WzorDlaSymbolu runs that check
  /// before calling it. A null or blank symbol yields just ".wzr".
  /// </summary>
  public static string NazwaDlaSymbolu(string symbol)
  {
    // ToUpperInvariant gives the same result whatever the current culture is. Only the symbol part
    // is upper-cased, and the ".wzr" extension stays lower-case, so "pf " becomes "PF.wzr".
    return (symbol ?? "").Trim().ToUpperInvariant() + ".wzr";
  }

  /// <summary>
  /// Builds a new dictionary on every call, so a caller can add or remove entries without affecting
  /// later calls. It holds nine entries, keyed by the file-name constants, with the default
  /// template texts as values. By the time this runs, all the static template fields have been
  /// initialized.
  /// </summary>
  public static Dictionary<string, string> Lista()
  {
    // Keys are compared ordinally, ignoring case, so "fv.wzr" finds the FakturaVat entry. Because
    // of this, the nine keys must stay distinct even when letter case is ignored. The collection
    // initializer calls Add, which throws on a duplicate key, so a name clashing with another
    // would make every call fail.
    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { Dokument, WzorDokumentu },
      { ListaDokumentow, WzorListyDokumentow },
      { FakturaVat, WzorFakturyVat },
      { Paragon, WzorParagonu },
      { FakturaKorygujaca, WzorKorekty },
      { DokumentKasowy, WzorDokumentuKasowego },
      { RaportKasowy, WzorRaportuKasowego },
      { ProForma, WzorProForma },
      { KartaZakwaterowania, WzorKartyZakwaterowania }
    };
  }

  // Dokument sprzedazy.
  public static readonly string WzorDokumentu = (
    "~FCourier New,9,0~F                                                                       Strona: ~page\n"
    + "{nazwa1|60}\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "{nazwa4|60}\n"
    + "NIP: {nip|20}\n"
    + "~r\n"
    + "  ~FCourier New,14,1~F[d|typ_nazwa] nr [d|numer]~FCourier New,9,0~F\n"
    + "\n"
    + "  Data wystawienia: [d|data_s|10]    Termin płatności: [d|termin_s|10]    Forma płatności: [d|forma|20]\n"
    + "                                                                                                    ~R\n"
    + "  Nabywca nr [d|kod|7]\n"
    + "  [d|kto|60]\n"
    + "  [d|kto1|60]\n"
    + "  [d|ulica|40]\n"
    + "  [d|kodpocz|6] [d|miasto|40]\n"
    + "  NIP: [d|nip|20]\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "Lp. Symbol Nazwa                              Ilość J.m.       Cena Upust%     Wartość VAT\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "~NEX[#4|p|grupa][#1][#2]~l3 [p|ind_typ|6] [p|opis|30] [p|ilosc|9|3] [p|jm|4] [p|cena|10|2] [p|upust|6|2] [p|wartosc|11|2] [p|vat|3][+1|p|wartosc]\n"
    + "[#3]----------------------------------------------------------------------------------------------------\n"
    + "                                                       Razem wartość pozycji: {#1|11|2*}\n"
    + "~END\n"
    + "\n"
    + "Wartości brutto wg stawek VAT:  A: [d|bra|10|2]   B: [d|brb|10|2]   C: [d|brc|10|2]   D: [d|brd|10|2]\n"
    + "                                0: [d|br0|10|2]   Z: [d|brz|10|2]\n"
    + "~r\n"
    + "  ~FCourier New,11,1~FRazem do zapłaty: [d|kwota|12|2] zł~FCourier New,9,0~F\n"
    + "  Zapłacono: [d|zaplata|12|2] zł          Pozostało do zapłaty: [d|dozaplaty|12|2] zł\n"
    + "                                                                                                    ~R\n"
    + "\n"
    + "\n"
    + "\n"
    + "     ------------------------------                          ------------------------------\n"
    + "       podpis osoby upoważnionej                               podpis osoby upoważnionej\n"
    + "            do odbioru                                             do wystawienia\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Lista dokumentow w okresie.
  public static readonly string WzorListyDokumentow = (
    "~FCourier New,8,0~F                                                                                  Strona: ~page\n"
    + "~FCourier New,11,1~F{nazwa1|60}~FCourier New,8,0~F\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "\n"
    + "~FCourier New,11,1~FZestawienie dokumentów sprzedaży~FCourier New,8,0~F          wydruk: {$data}  {$pracownik}\n"
    + "Okres: {$okres}\n"
    + "Warunek: {$filtr}\n"
    + "~N----------------------------------------------------------------------------------------------------------------\n"
    + "  Lp. Typ Numer              Data       Płatnik                               Kwota    Zapłacono   Do zapłaty F\n"
    + "----------------------------------------------------------------------------------------------------------------~N\n"
    + "~NEX[#4|d|grupa][#1][#2]~L5 [d|typ|3] [d|numer|18] [d|data_s|10] [d|platnik|32] [d|kwota|12|2] [d|zaplata|12|2] [d|dozaplaty|12|2] [d|spzaplaty|1][+1|d|kwota][+2|d|zaplata][+3|d|dozaplaty]\n"
    + "[#3]----------------------------------------------------------------------------------------------------------------\n"
    + "                                                           Razem: {#1|12|2*} {#2|12|2*} {#3|12|2*}\n"
    + "~END\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Faktura VAT.
  public static readonly string WzorFakturyVat = (
    "~FCourier New,9,0~F                                                                       Strona: ~page\n"
    + "{nazwa1|60}                    Data: [d|data_s|10]\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "{nazwa4|60}\n"
    + "NIP: {nip|20}\n"
    + "~r\n"
    + "  ~FCourier New,14,1~FFAKTURA VAT nr [d|numer]~FCourier New,9,0~F                                 ORYGINAŁ / KOPIA\n"
    + "\n"
    + "  Data wystawienia: [d|data_s|10]    Data sprzedaży: [d|datasp_s|10]\n"
    + "                                                                                                    ~R\n"
    + "  Nabywca nr [d|kod|7]\n"
    + "  [d|kto|60]\n"
    + "  [d|kto1|60]\n"
    + "  [d|ulica|40]\n"
    + "  [d|kodpocz|6] [d|miasto|40]\n"
    + "  NIP: [d|nip|20]\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "Lp. Symbol Nazwa                              Ilość J.m.  Cena brutto Upust%  Wartość br. VAT\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "~NEX[#4|p|grupa][#1][#2]~l3 [p|ind_typ|6] [p|opis|30] [p|ilosc|9|2] [p|jm|4] [p|cena|11|2] [p|upust|6|2] [p|wartosc|12|2] [p|vat|3][+1|p|wartosc]\n"
    + "[#3]----------------------------------------------------------------------------------------------------\n"
    + "                                                            Razem wartość pozycji: {#1|12|2*}\n"
    + "~END\n"
    + "\n"
    + "                                       Stawka        Netto          VAT       Brutto\n"
    + "                                       [d|st_a|6] [d|nt_a|12|2] [d|vt_a|12|2] [d|bra|12|2]\n"
    + "                                       [d|st_b|6] [d|nt_b|12|2] [d|vt_b|12|2] [d|brb|12|2]\n"
    + "                                       [d|st_c|6] [d|nt_c|12|2] [d|vt_c|12|2] [d|brc|12|2]\n"
    + "                                       [d|st_d|6] [d|nt_d|12|2] [d|vt_d|12|2] [d|brd|12|2]\n"
    + "                                       [d|st_0|6] [d|nt_0|12|2] [d|vt_0|12|2] [d|br0|12|2]\n"
    + "                                       [d|st_z|6] [d|nt_z|12|2] [d|vt_z|12|2] [d|brz|12|2]\n"
    + "                                       ---------------------------------------------\n"
    + "                                       Razem: [d|netto|12|2] [d|podatek|12|2] [d|kwota|12|2]\n"
    + "~r\n"
    + "  ~FCourier New,11,1~FRazem do zapłaty: [d|kwota|12|2] zł~FCourier New,9,0~F\n"
    + "  Słownie: [d|slownie|90]\n"
    + "  Zapłacono: [d|zaplata|12|2] zł          Pozostało do zapłaty: [d|dozaplaty|12|2] zł\n"
    + "  Forma płatności: [d|forma|20]   Termin płatności: [d|termin_s|10]\n"
    + "  Wpłaty: [d|wplaty|90]\n"
    + "                                                                                                    ~R\n"
    + "  [d|dopisy1|90]\n"
    + "  [d|dopisy2|90]\n"
    + "\n"
    + "\n"
    + "     ------------------------------                          ------------------------------\n"
    + "       podpis osoby upoważnionej                               podpis osoby upoważnionej\n"
    + "            do odbioru                                             do wystawienia\n"
    + "       {$odbierajacy}                                                {$pracownik}\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Paragon.
  public static readonly string WzorParagonu = (
    "~FCourier New,9,0~F                                                                       Strona: ~page\n"
    + "{nazwa1|60}                    Data: [d|data_s|10]\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "{nazwa4|60}\n"
    + "NIP: {nip|20}\n"
    + "~r\n"
    + "  ~FCourier New,14,1~F[d|typ_nazwa] nr [d|numer]~FCourier New,9,0~F\n"
    + "\n"
    + "  Data: [d|data_s|10] [d|czas|5]\n"
    + "                                                                                                    ~R\n"
    + "  Płatnik: [d|kto|40] [d|kto1|30]\n"
    + "  [d|kodpocz|6] [d|miasto|30] [d|ulica|40]\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "Lp. Symbol Nazwa                              Ilość J.m.  Cena brutto Upust%  Wartość br. VAT\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "~NEX[#4|p|grupa][#1][#2]~l3 [p|ind_typ|6] [p|opis|30] [p|ilosc|9|2] [p|jm|4] [p|cena|11|2] [p|upust|6|2] [p|wartosc|12|2] [p|vat|3][+1|p|wartosc]\n"
    + "[#3]----------------------------------------------------------------------------------------------------\n"
    + "                                                            Razem wartość pozycji: {#1|12|2*}\n"
    + "~END\n"
    + "\n"
    + "Wartości brutto wg stawek VAT:  [d|st_a|6] [d|bra|10|2]   [d|st_b|6] [d|brb|10|2]   [d|st_c|6] [d|brc|10|2]   [d|st_0|6] [d|br0|10|2]\n"
    + "~r\n"
    + "  ~FCourier New,11,1~FRazem do zapłaty: [d|kwota|12|2] zł~FCourier New,9,0~F\n"
    + "  Słownie: [d|slownie|90]\n"
    + "  Zapłacono: [d|zaplata|12|2] zł          Pozostało do zapłaty: [d|dozaplaty|12|2] zł\n"
    + "  Forma płatności: [d|forma|20]   Termin płatności: [d|termin_s|10]\n"
    + "  Wpłaty: [d|wplaty|90]\n"
    + "                                                                                                    ~R\n"
    + "  [d|dopisy1|90]\n"
    + "  [d|dopisy2|90]\n"
    + "\n"
    + "\n"
    + "     ------------------------------                          ------------------------------\n"
    + "       podpis osoby upoważnionej                               podpis osoby upoważnionej\n"
    + "            do odbioru                                             do wystawienia\n"
    + "       {$odbierajacy}                                                {$pracownik}\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Faktura korygujaca.
  public static readonly string WzorKorekty = (
    "~FCourier New,9,0~F                                                                       Strona: ~page\n"
    + "{nazwa1|60}                    Data: [d|data_s|10]\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "{nazwa4|60}\n"
    + "NIP: {nip|20}\n"
    + "~r\n"
    + "  ~FCourier New,14,1~FFAKTURA KORYGUJĄCA nr [d|numer]~FCourier New,9,0~F\n"
    + "\n"
    + "  Data wystawienia: [d|data_s|10]    Data sprzedaży: [d|datasp_s|10]\n"
    + "  Dotyczy dokumentu: [d|nrorig|20] z dnia [d|dataorig_s|10]\n"
    + "                                                                                                    ~R\n"
    + "  Nabywca nr [d|kod|7]\n"
    + "  [d|kto|60]\n"
    + "  [d|kto1|60]\n"
    + "  [d|ulica|40]\n"
    + "  [d|kodpocz|6] [d|miasto|40]\n"
    + "  NIP: [d|nip|20]\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "Lp. Symbol Nazwa                              Ilość J.m.  Cena brutto Upust%  Wartość br. VAT\n"
    + "----------------------------------------------------------------------------------------------------\n"
    + "~NEX[#4|p|grupa][#1][#2]~l3 [p|ind_typ|6] [p|opis|30] [p|ilosc|9|2] [p|jm|4] [p|cena|11|2] [p|upust|6|2] [p|wartosc|12|2] [p|vat|3][+1|p|wartosc]\n"
    + "[#3]----------------------------------------------------------------------------------------------------\n"
    + "                                                            Razem wartość pozycji: {#1|12|2*}\n"
    + "~END\n"
    + "\n"
    + "                                       Stawka        Netto          VAT       Brutto\n"
    + "                                       [d|st_a|6] [d|nt_a|12|2] [d|vt_a|12|2] [d|bra|12|2]\n"
    + "                                       [d|st_b|6] [d|nt_b|12|2] [d|vt_b|12|2] [d|brb|12|2]\n"
    + "                                       [d|st_c|6] [d|nt_c|12|2] [d|vt_c|12|2] [d|brc|12|2]\n"
    + "                                       [d|st_d|6] [d|nt_d|12|2] [d|vt_d|12|2] [d|brd|12|2]\n"
    + "                                       [d|st_0|6] [d|nt_0|12|2] [d|vt_0|12|2] [d|br0|12|2]\n"
    + "                                       [d|st_z|6] [d|nt_z|12|2] [d|vt_z|12|2] [d|brz|12|2]\n"
    + "                                       ---------------------------------------------\n"
    + "                                       Razem: [d|netto|12|2] [d|podatek|12|2] [d|kwota|12|2]\n"
    + "~r\n"
    + "  ~FCourier New,11,1~FRazem do zapłaty: [d|kwota|12|2] zł~FCourier New,9,0~F\n"
    + "  Słownie: [d|slownie|90]\n"
    + "  Zapłacono: [d|zaplata|12|2] zł          Pozostało do zapłaty: [d|dozaplaty|12|2] zł\n"
    + "  Forma płatności: [d|forma|20]   Termin płatności: [d|termin_s|10]\n"
    + "  Wpłaty: [d|wplaty|90]\n"
    + "                                                                                                    ~R\n"
    + "  [d|dopisy1|90]\n"
    + "  [d|dopisy2|90]\n"
    + "\n"
    + "\n"
    + "     ------------------------------                          ------------------------------\n"
    + "       podpis osoby upoważnionej                               podpis osoby upoważnionej\n"
    + "            do odbioru                                             do wystawienia\n"
    + "       {$odbierajacy}                                                {$pracownik}\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Dokument kasowy (KW/KP).
  public static readonly string WzorDokumentuKasowego = (
    "~FCourier New,9,0~F                                                                       Strona: ~page\n"
    + "{nazwa1|60}\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "NIP: {nip|20}\n"
    + "~r\n"
    + "  ~FCourier New,14,1~F[d|tytul] [d|nr]~FCourier New,9,0~F\n"
    + "  Data: [d|data_s|10]          Raport kasowy nr [d|nrrap|6]   poz. [d|nrpoz|6]\n"
    + "                                                                                                    ~R\n"
    + "  [d|kierunek|14] [d|kontrahent|60]\n"
    + "                 [d|adres|70]\n"
    + "                 Kontrahent nr [d|kod|7]   NIP: [d|nip|20]\n"
    + "\n"
    + "  Tytułem:       [d|tresc|70]\n"
    + "  Dokument:      [d|dokument|30]\n"
    + "  Forma płatności: [d|forma|30]\n"
    + "~r\n"
    + "  ~FCourier New,12,1~FKwota: [d|kwota|12|2] zł~FCourier New,9,0~F\n"
    + "  Słownie: [d|slownie|90]\n"
    + "                                                                                                    ~R\n"
    + "\n"
    + "\n"
    + "\n"
    + "     ------------------------------                          ------------------------------\n"
    + "          [d|podpis1|25]                                         [d|podpis2|25]\n"
    + "                                                                   {$pracownik}\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Raport kasowy.
  public static readonly string WzorRaportuKasowego = (
    "~FCourier New,8,0~F                                                                                  Strona: ~page\n"
    + "~FCourier New,11,1~F{nazwa1|60}~FCourier New,8,0~F\n"
    + "{nazwa2|60}\n"
    + "\n"
    + "~FCourier New,11,1~FRAPORT KASOWY nr {$nrrap}~FCourier New,8,0~F            wydruk: {$data}  {$pracownik}\n"
    + "Okres: {$okres}\n"
    + "~N----------------------------------------------------------------------------------------------------------------\n"
    + "Poz. Dokument   Data       Kontrahent                     Tytułem                          Przychód     Rozchód\n"
    + "----------------------------------------------------------------------------------------------------------------~N\n"
    + "~NEX[#4|d|grupa][#1][#2][d|nrpoz|4] [d|nr|10] [d|data_s|10] [d|kontrahent|30] [d|tresc|30] [d|przychod|11|2] [d|rozchod|11|2][+1|d|przychod][+2|d|rozchod]\n"
    + "[#3]----------------------------------------------------------------------------------------------------------------\n"
    + "                                                                       Obroty razem: {#1|11|2*} {#2|11|2*}\n"
    + "~END\n"
    + "\n"
    + "                                           Stan poprzedni:  {$stanpoprzedni}\n"
    + "                                           Przychód (KP: {$kp}):   {$przychod}\n"
    + "                                           Rozchód  (KW: {$kw}):   {$rozchod}\n"
    + "                                           Stan obecny:     {$stanobecny}\n"
    + "\n"
    + "\n"
    + "\n"
    + "     ------------------------------                          ------------------------------\n"
    + "            sporządził                                              sprawdził\n"
    + "[#]").ReplaceLineEndings("\r\n");

  // Faktura pro-forma — tresc faktury VAT z innym tytulem.
  public static readonly string WzorProForma = WzorFakturyVat
      .Replace("FAKTURA VAT nr", "FAKTURA PRO-FORMA nr")
      .Replace("ORYGINAŁ / KOPIA", "dokument nie jest fakturą VAT");

  // Karta zakwaterowania.
  public static readonly string WzorKartyZakwaterowania = (
    "~FCourier New,10,0~F\n"
    + "{nazwa1|60}\n"
    + "{nazwa2|60}\n"
    + "{nazwa3|60}\n"
    + "\n"
    + "~r\n"
    + "  ~FCourier New,14,1~FKARTA ZAKWATEROWANIA~FCourier New,10,0~F                     nr rezerwacji [d|id|8]\n"
    + "                                                                                    ~R\n"
    + "\n"
    + "  Pokój nr:           ~FCourier New,12,1~F[d|pokoj|8]~FCourier New,10,0~F\n"
    + "  Przyjazd:           [d|przyjazd|10]  godz. [d|godzina|5]\n"
    + "  Wyjazd:             [d|wyjazd|10]      liczba dób: [d|doby|4]\n"
    + "  Śniadanie:          [d|sniadanie|3]\n"
    + "\n"
    + "  Nazwisko i imię:    [d|nazwisko|60]\n"
    + "  Data urodzenia:     [d|datau|10]    Miejsce urodzenia: [d|miejsceu|30]\n"
    + "  Adres:              [d|ulica|50]\n"
    + "                      [d|kodpocz|6] [d|miasto|40]\n"
    + "  Państwo:            [d|panstwo|40]\n"
    + "  Dokument tożsamości:[d|dowod|20]\n"
    + "  Telefon:            [d|telefon|30]   e-mail: [d|mail|40]\n"
    + "\n"
    + "  Płatnik:            [d|platnik|60]\n"
    + "  Cena za dobę:       [d|cena|20]\n"
    + "\n"
    + "  Uwagi: [d|info|80]\n"
    + "\n"
    + "\n"
    + "  Wyrażam zgodę na przetwarzanie moich danych osobowych w celu realizacji usługi hotelowej.\n"
    + "  Zobowiązuję się do przestrzegania regulaminu hotelu.\n"
    + "\n"
    + "\n"
    + "\n"
    + "                                                          ------------------------------\n"
    + "                                                                  podpis gościa\n"
    + "                                                          {$pracownik}  {$data}\n"
    + "[#]").ReplaceLineEndings("\r\n");

}
