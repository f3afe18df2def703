namespace SmartProcessor
{
    /// <summary>
    /// TiposTitulo.TipoLotacao, stored as one character.
    /// </summary>
    public enum TipoLotacao
    {
        Publico = 'P',
        Clientes = 'C'
    }
}
