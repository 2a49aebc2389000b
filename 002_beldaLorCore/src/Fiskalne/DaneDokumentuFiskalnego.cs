namespace beldaLor.Core.Fiskalne;

/// Nagłówek paragonu fiskalnego: numer dokumentu, forma płatności, NIP nabywcy,
/// pozycje oraz opcjonalna nazwa formy.
public sealed record DaneParagonu(
    string NumerDokumentu,
    string FormaPlatnosci,
    string Nip,
    IReadOnlyList<PozycjaFiskalna> Pozycje,
    string NazwaFormy = "");

/// Nagłówek faktury fiskalnej: numer, dwie linie nazwy nabywcy, kod z miastem, ulica,
/// NIP, forma płatności, pozycje oraz opcjonalna nazwa formy.
public sealed record DaneFakturyFiskalnej(
    string Numer,
    string Nazwa,
    string Nazwa2,
    string KodMiasto,
    string Ulica,
    string Nip,
    string FormaPlatnosci,
    IReadOnlyList<PozycjaFiskalna> Pozycje,
    string NazwaFormy = "");
