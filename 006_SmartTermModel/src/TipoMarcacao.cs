namespace SmartTermModel
{
    /// <summary>
    /// Direction a terminal records (Terminais.Marcacoes): 0 both, 1 entry, 2 exit.
    /// </summary>
    public enum TipoMarcacao
    {
        Ambos,
        Entrada,
        Saída
    }
}
