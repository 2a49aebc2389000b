/*
 * Holds one dish key's id, index, name, level and X/Y position as an immutable record, built and
 * taken apart positionally through a matching constructor and Deconstruct.
 */
namespace beldaLor.Core.Repozytoria
{
    /// <summary>
    /// Pozycja klawisza potrawy (X, Y) na danym poziomie.
    /// </summary>
    public sealed record KlawiszAuto
    {
        public long IdPotrawy { get; init; }

        public string Indeks { get; init; }
        public string Nazwa { get; init; }
        public int Poziom { get; init; }
        public int X { get; init; }
        public int Y { get; init; }

        /// <summary>
        /// Parameters share the property names, so the this. prefix is what assigns the properties
        /// instead of each parameter to itself.
        /// </summary>
        public KlawiszAuto(long IdPotrawy, string Indeks, string Nazwa, int Poziom, int X, int Y) {
            this.IdPotrawy = IdPotrawy;
            this.Indeks = Indeks;
            this.Nazwa = Nazwa;
            this.Poziom = Poziom;
            this.X = X;
            this.Y = Y;
        }

        /// <summary>
        /// Out order matches the constructor, so var (id, indeks, nazwa, poziom, x, y) = klawisz
        /// unpacks fields in construction order.
        /// </summary>
        public void Deconstruct(out long IdPotrawy, out string Indeks, out string Nazwa, out int Poziom, out int X, out int Y) {
            IdPotrawy = this.IdPotrawy;
            Indeks = this.Indeks;
            Nazwa = this.Nazwa;
            Poziom = this.Poziom;
            X = this.X;
            Y = this.Y;
        }
    }
}
