namespace SmartTermModel
{
    /// <summary>
    /// What a print job carries.
    /// </summary>
    public enum CommandType
    {
        Titulos,
        Documento,
        FechoCaixa
    }
}
