namespace SmartProcessor
{
    /// <summary>
    /// Print layout of documents and tickets; travels as an int in the print JSON. The thermal
    /// names are the 80 mm roll under the names each builder tests for.
    /// </summary>
    public enum PrinterFormat
    {
        Formato80mm = 0,
        FormatoA4 = 1,
        Termica = Formato80mm,
        TermicoPortrait = Formato80mm,
        Red = Formato80mm,
        Thermal48 = Formato80mm
    }
}
