namespace weldaZa.Core.Logika
{
    /// <summary>Tryb rachunku gościa.</summary>
    public enum TrybRachunku
    {
        /// <summary>Szybki paragon.</summary>
        SzybkiParagon = 0,
        /// <summary>Rachunek za usługi.</summary>
        ZaUslugi = 1,
        /// <summary>Rachunek za pokój.</summary>
        ZaPokoj = 2,
        /// <summary>Rachunek z usługami pokoju.</summary>
        ZUslugPokoju = 4
    }
}
