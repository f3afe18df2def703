/*
 * Holds the data for one emissor: its identity, address, a list of ATitulo entries and a sale
 * point, plus a flat AEmissorLinha record of per-line price, tax, discount and control fields.
 * GetTitulosByType picks out of Titulos the entries sharing a given ATitulo's keys, so callers can
 * handle each group together.
 */
using System;
using System.Collections.Generic;

namespace SmartProcessor
{
    public class AEmissor
    {
        public string strIDCliente { get; set; }
        public int? nNumero { get; set; }
        public string strNome { get; set; }
        public string strNIF { get; set; }
        public AMorada obMorada { get; set; }
        public List<ATitulo> Titulos { get; set; }        
        public string strObservacoes { get; set; }
        public string strIDDocumento { get; set; }
        public bool bFaturaPorTitulo { get; set; }
        public APos.PontoVenda obPontoVenda { get; set; }
        /// <summary>
        /// Returns a new list, empty when nothing matches; t itself is included when it is in
        /// Titulos. Titulos must be assigned first, since a null Titulos or t throws
        /// NullReferenceException.
        /// </summary>
        public List<ATitulo> GetTitulosByType(ATitulo t)
        {
            // When the given entry allows its value or description to be altered, ValorUnitario
            // and strTipoTitulo join the keys, so two entries on the same tariff line with unit
            // values 5 and 7 fall into separate groups.
            if (t.bAlterarDescricao || t.bAlterarValor)
                return Titulos.FindAll(x => x.nIDTarifaLinha == t.nIDTarifaLinha && x.DescontoComercial == t.DescontoComercial && x.strNumeroDesconto == t.strNumeroDesconto
                    && x.nIDClienteTarifaLinha == t.nIDClienteTarifaLinha && x.ValorUnitario == t.ValorUnitario && x.strTipoTitulo == t.strTipoTitulo);
            // Otherwise only tariff line, commercial discount, discount number and client tariff
            // line decide the group.
            return Titulos.FindAll(x => x.nIDTarifaLinha == t.nIDTarifaLinha && x.DescontoComercial == t.DescontoComercial && x.strNumeroDesconto == t.strNumeroDesconto
                    && x.nIDClienteTarifaLinha == t.nIDClienteTarifaLinha);
        }
    }
    public class AMorada
    {
        public int nIDZonaAcesso;
        public string strMorada;
        public string strLocalidade;
        public string strCodigoPostal;
        public string strPais;
    }
    /// <summary>
    /// Only public fields and no logic; nullable members such as nIDClienteTarifaLinha and
    /// bComLotacao may stay unset.
    /// </summary>
    public class AEmissorLinha
    {
        public int nIDTarifaLinha;
        public int nQtd;
        public string strDescricao;
        public decimal dValorUnitario;
        public decimal dValor;
        public decimal dDescontoComercial;
        public decimal dDescontoFinanceiro;
        public string strNumeroDesconto;
        public decimal dTotal;
        public string strTipoPagamento;
        public string strPontoVenda;
        public int nIDTaxaIva;
        public decimal dTaxaIva;
        public int nIDTarifa;
        public string strTarifa;
        public TipoProdutoSaft eTipoProdutoSaft;
        public TipoLotacao eTipoLotacao;
        public bool bFaturaPorTitulo;
        public bool bImprimirSempreFatura;
        public bool bImprimirTitulo;
        public bool bEmissaoChequePrenda;
        public bool bEmissaoCarregamentoSaldo;
        public bool bSemControloQuantidade;
        public string strIDCliente;
        public int? nIDClienteTarifaLinha;
        public DateTime? dtDataHoraSessao;
        public int? nIDTarifaSessao;
        public bool? bComLotacao;
        public int? nIDPais;
        public bool bControlarQuantidadeZonaAcesso;
        public bool? bComGuia;
        public List<APos.Cadeira> listCadeiras;
        public string strTipoTitulo;
        public bool bAlterarValor;
        public bool bAlterarDescricao;
    }
}
