namespace CustomGrid
{
     /// <summary>
     /// Układ tabel okna IForms (IForms.StylIForms2): Grid_0 – bez tabel, Grid_1 – tylko tabela główna, Grid_2 – obie tabele.
     /// </summary>
     public enum StylIForms
     {
          Grid_0,
          Grid_1,
          Grid_2
     }
}
