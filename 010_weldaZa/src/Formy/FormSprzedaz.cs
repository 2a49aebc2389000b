namespace weldaZa.Formy;

/// <summary>Tryb operacji kasowej.</summary>
public enum TrybKasy { WplataWyplata, Przedplata, ZwrotPrzedplaty, Doplata }

/// <summary>Wariant zestawienia sprzedaży usług.</summary>
public enum WariantSprzedazy { Dokumenty, Uslugi, Grupy, Szczegolowy, FormyWgDni, Zaplaty }
