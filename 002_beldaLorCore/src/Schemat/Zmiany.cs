namespace beldaLor.Core.Schemat;

/// <summary>Rodzaj zmiany struktury bazy.</summary>
public enum RodzajZmiany
{
    /// <summary>Nowa tabela.</summary>
    Tabela,

    /// <summary>Nowa kolumna w tabeli.</summary>
    Kolumna,

    /// <summary>Nowy indeks.</summary>
    Indeks,

    /// <summary>Klucz obcy.</summary>
    KluczObcy,

    /// <summary>Rozszerzenie kolumny.</summary>
    Rozszerzenie,
}

/// <summary>
/// Jedna zmiana struktury bazy: rodzaj, tabela, nazwa obiektu, opis i polecenie SQL.
/// </summary>
public sealed record ZmianaStruktury(RodzajZmiany Rodzaj, string Tabela, string Nazwa, string Opis, string Sql)
{
    /// <summary>
    /// Lists and logs show the human-readable description, not the SQL.
    /// </summary>
    public override string ToString() => Opis;
}
