/*
 * Property-only data classes with no behaviour. Several property names match columns used in SQL
 * elsewhere, such as IDDepartamento and IDEntidade in the Funcionarios insert. Every property
 * holds its type's default until set: ints start at 0, bools at false, and strings and arrays at
 * null.
 */
using System;

namespace SmartTermModel
{
    public class ACentroCusto
    {
        public int IDCentroCusto { get; set; }
        public string CentroCusto { get; set; }
        public string Descricao { get; set; }
        public bool Ativo { get; set; }
    }

    public class ALocal
    {
        public int IDLocais { get; set; }
        public int IDLocaisPai { get; set; }
        public string Local { get; set; }
        public string Descricao { get; set; }
        public bool Ativo { get; set; }
        public string DescricaoProjecto { get; set; }
    }

    public class AToque
    {
        public int IDToque { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// One string per weekday plus Feriado; nothing here fixes their format.
        /// </summary>
        public string Segunda { get; set; }
        public string Terca { get; set; }
        public string Quarta { get; set; }
        public string Quinta { get; set; }
        public string Sexta { get; set; }
        public string Sabado { get; set; }
        public string Domingo { get; set; }
        public string Feriado { get; set; }
    }

    public class ATerminalPerfil
    {
        public int IDTerminalPerfil { get; set; }
        public string Nome { get; set; }
        public int PerfilAcesso { get; set; }
        /// <summary>
        /// Three repeated groups of start day, end day, start time and end time. All are nullable,
        /// so any group can be left unset, while PerfilAcesso is a plain int.
        /// </summary>
        public int? DiaInicial1 { get; set; }
        public int? DiaFinal1 { get; set; }
        public DateTime? HoraInicial1 { get; set; }
        public DateTime? HoraFinal1 { get; set; }
        public int? DiaInicial2 { get; set; }
        public int? DiaFinal2 { get; set; }
        public DateTime? HoraInicial2 { get; set; }
        public DateTime? HoraFinal2 { get; set; }
        public int? DiaInicial3 { get; set; }
        public int? DiaFinal3 { get; set; }
        public DateTime? HoraInicial3 { get; set; }
        public DateTime? HoraFinal3 { get; set; }
        public string Portas { get; set; }
    }

    public class ATerminalPerfilAcessoLivre
    {
        public int IDTerminalPerfilAcessoLivre { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Inicio and Fim are full DateTime values, paired with one bool per weekday and one for
        /// Feriado.
        /// </summary>
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool Segunda { get; set; }
        public bool Terca { get; set; }
        public bool Quarta { get; set; }
        public bool Quinta { get; set; }
        public bool Sexta { get; set; }
        public bool Sabado { get; set; }
        public bool Domingo { get; set; }
        public bool Feriado { get; set; }
    }

    public class AZonaAcesso
    {
        public int IDZonaAcesso { get; set; }
        public string Nome { get; set; }
        public string Descricao { get; set; }
        public int IDEntidade { get; set; }
        /// <summary>
        /// Each bool flag is paired with the DateTime after it: IgnorarMarcacoesRepetidas with
        /// IgnorarMarcacoesRepetidasTempo, and MaximoPermitido with MaximoPermitidoTempo.
        /// </summary>
        public bool IgnorarMarcacoesRepetidas { get; set; }
        public DateTime IgnorarMarcacoesRepetidasTempo { get; set; }
        public bool MaximoPermitido { get; set; }
        public DateTime MaximoPermitidoTempo { get; set; }
        /// <summary>
        /// Both capacities are plain ints, so 0 cannot be told apart from a value never set.
        /// </summary>
        public int LotacaoMaxima { get; set; }
        public int LotacaoVisitantes { get; set; }
    }

    public class AZonasAcessoLotacao
    {
        public int IDZonaAcesso { get; set; }
        public int Lotacao { get; set; }
        public int Entradas { get; set; }
    }

    public class AUtilizador
    {
        public int IDPerfil { get; set; }
        public string Nome { get; set; }
        public string Password { get; set; }
    }

    public class APerfilTerminais
    {
        public int IDPerfil { get; set; }
        public int IDTerminal { get; set; }
        public int IDTerminalRondas { get; set; }
    }

    public class AEntidade
    {
        public int IDEntidade { get; set; }
        public string Nome { get; set; }
    }

    public class AClientesCategorias
    {
        public int IDClienteCategoria { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
    }

    public class ACliente
    {
        /// <summary>
        /// IDCliente is a string, unlike the int ids in the other classes.
        /// </summary>
        public string IDCliente { get; set; }
        public string Numero { get; set; }
        public string Nome { get; set; }
        public int IDClienteCategoria { get; set; }
    }

    public class ADepartamento
    {
        public int IDDepartamento { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public int IDDepartamentoPai { get; set; }
        public int IDEntidade { get; set; }
    }

    public class AFuncionario
    {
        public int IDFuncionario { get; set; }
        public string Numero { get; set; }
        public string Nome { get; set; }
        public int IDDepartamento { get; set; }
        public int IDEntidade { get; set; }
        /// <summary>
        /// Cartao and CartaoAlternativo are strings, while AMarcacaoAcesso carries the card as a
        /// long.
        /// </summary>
        public string Cartao { get; set; }
        public string CartaoAlternativo { get; set; }
        /// <summary>
        /// Raw bytes, with no length or format enforced here.
        /// </summary>
        public byte[] btTemplate { get; set; }
    }

    public class ACodigoServico
    {
        /// <summary>
        /// Unlike most classes in this file, these members use type-prefixed names; bAdicionar is a
        /// plain bool carried with each code.
        /// </summary>
        public int nIDCodigoServico { get; set; }
        public string strCodigo { get; set; }
        public string strDescricao { get; set; }
        public string strIDUtilizador { get; set; }
        public bool bAdicionar { get; set; }
    }

    public class ACodigoTarefa
    {
        public int nIDCodigoTarefa { get; set; }
        public string strCodigo { get; set; }
        public string strDescricao { get; set; }
        public string strIDUtilizador { get; set; }
        public string strCartao { get; set; }
        public bool bAdicionar { get; set; }
    }

    public class ALPRVeiculo
    {
        /// <summary>
        /// AHost.Processar takes the plate as a bare string and does not use this class.
        /// </summary>
        public int nIDVeiculo { get; set; }
        public string strMatricula { get; set; }
        public string strDescricao { get; set; }
        public int nIDEntidade { get; set; }
    }
}
