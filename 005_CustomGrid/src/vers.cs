namespace CustomGrid
{
     public static class vers
     {
          /// <summary>
          /// Wersja projektu kontatkt CustomGrid.vers.wersja
          /// </summary>
          public static int wersja
          {
               // Returns a fixed build number, separate from the form's "1.0" string.
               get { return 160; }
          }
     }
}
