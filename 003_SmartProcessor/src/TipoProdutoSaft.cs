namespace SmartProcessor
{
    /// <summary>
    /// SAF-T product type (TiposTitulo.ClassificacaoSaft or Tipo), stored as one character.
    /// </summary>
    public enum TipoProdutoSaft
    {
        Produto = 'P',
        Servico = 'S'
    }
}
