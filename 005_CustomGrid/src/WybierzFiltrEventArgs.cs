using System;

namespace CustomGrid
{
  /// <summary>
  /// Argumenty przekazywane wraz ze zdarzeniem kliknięcia przycisku filtra w Toolbarze
  /// </summary>
  public class WybierzFiltrEventArgs : EventArgs
  {
    public string Filtr { get; set; }
    /// <summary>
    /// The grid column the filter button belongs to.
    /// </summary>
    public Kolumna Kolumna { get; set; }
  }
}
