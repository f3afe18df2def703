namespace SmartTermModel
{
    /// <summary>
    /// Event type ids stored in TerminaisEventosVeiculos.IDTipoEvento; the denials share the ids
    /// that card reads log (22, 23, 28).
    /// </summary>
    public enum TipoMarcacaoVeiculo
    {
        DESCONHECIDO = 1,
        Inativo = 2,
        AcessoNegado_AntipassBack = 22,
        AcessoNegado_AntipassBackSaida = 23,
        AcessoNegado_SemPermissao = 28
    }
}
