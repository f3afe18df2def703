/*
 * Holds one sale line (a ticket, product or other title) with its quantity, unit price, percentage
 * discounts and VAT rate, and derives its money totals on demand. GetTitulo builds a line from an
 * AEmissorLinha, stamping the current date and time, and Copy duplicates an existing line. The
 * values ValorBruto, ValorDesconto, ValorIva and ValorLiquido are recomputed on every read from
 * the same backing fields, so nothing is cached and any change to quantity, price, discounts or
 * rate shows up immediately.
 */
using System;
using System.Collections.Generic;
using static SmartProcessor.APos;

namespace SmartProcessor
{
    // Classe que representa um título - este objeto é utilizado pelo Processador e pela view
    public class ATitulo
    {
        #region Campos

        /// <summary>
        /// Backing fields for the rounding setters below; Copy and GetTitulo assign them directly,
        /// so values set that way are not rounded to two places.
        /// </summary>
        private decimal dValorUnitario;
        private decimal dDescontoComercial;
        private decimal dDescontoFinanceiro;

        #endregion

        #region Propriedades

        public DateTime? dtData { get; set; }
        public TimeSpan? tsHora { get; set; }
        public int nIDTarifa { get; set; }
        public int nIDTarifaLinha { get; set; }
        /// <summary>
        /// Quantity; ValorBruto multiplies the unit price by it, so zero gives every total as zero.
        /// </summary>
        public int nSaldo { get; set; }
        public string strTarifa { get; set; }
        public string strTipoTitulo { get; set; }
        public TipoLotacao eTipoLotacao { get; set; }
        public TipoProdutoSaft eTipoProdutoSaft { get; set; }
        public int? nIDTaxaIva { get; set; }
        /// <summary>
        /// A percentage, not a fraction: ValorIva divides it by 100, so 23 means 23%.
        /// </summary>
        public decimal dTaxaIva { get; set; }
        public string strNumeroDesconto { get; set; }
        public string strTipoPagamento { get; set; }
        public int nNumImpressoes { get; set; }
        public bool bEliminado { get; set; }
        public bool bImprimirTitulo { get; set; }
        public bool bEmissaoChequePrenda { get; set; }
        public bool bEmissaoCarregamentoSaldo { get; set; }
        public bool bSemControloQuantidade { get; set; }
        public string strIDCliente { get; set; }
        public int? nIDClienteTarifaLinha { get; set; }
        public DateTime? dtDataHoraSessao { get; set; }
        public int? nIDTarifaSessao { get; set; }
        public bool? bComLotacao { get; set; }
        public int? nIDPais { get; set; }
        public bool bControlarQuantidadeZonaAcesso { get; set; }
        public bool? bComGuia { get; set; }
        public Cadeira obCadeira { get; set; }
        /// <summary>
        /// Copy and GetTitulo both assign this list by reference, so the new title shares the same
        /// list instance with its source.
        /// </summary>
        public List<Cadeira> listCadeira { get; set; }
        public bool bAlterarDescricao { get; set; }
        public bool bAlterarValor { get; set; }
        #endregion

        #region Métodos

        /// <summary>
        /// Field-by-field copy of every property and backing field, so the totals of the copy match
        /// the source; only the list reference is shared, not the list contents.
        /// </summary>
        public ATitulo Copy()
        {
            return new ATitulo
            {
                dtData = this.dtData,
                tsHora = this.tsHora,
                nIDTarifa = this.nIDTarifa,
                nIDTarifaLinha = this.nIDTarifaLinha,
                nSaldo = this.nSaldo,
                strTarifa = this.strTarifa,
                strTipoTitulo = this.strTipoTitulo,
                eTipoLotacao = this.eTipoLotacao,
                eTipoProdutoSaft = this.eTipoProdutoSaft,
                nIDTaxaIva = this.nIDTaxaIva,
                dTaxaIva = this.dTaxaIva,
                dValorUnitario = this.dValorUnitario,
                dDescontoComercial = this.dDescontoComercial,
                dDescontoFinanceiro = this.dDescontoFinanceiro,
                strNumeroDesconto = this.strNumeroDesconto,
                strTipoPagamento = this.strTipoPagamento,
                nNumImpressoes = this.nNumImpressoes,
                bEliminado = this.bEliminado,
                bImprimirTitulo = this.bImprimirTitulo,
                bEmissaoChequePrenda = this.bEmissaoChequePrenda,
                bEmissaoCarregamentoSaldo = this.bEmissaoCarregamentoSaldo,
                bSemControloQuantidade = this.bSemControloQuantidade,
                strIDCliente = this.strIDCliente,
                nIDClienteTarifaLinha = this.nIDClienteTarifaLinha,
                dtDataHoraSessao = this.dtDataHoraSessao,
                nIDTarifaSessao = this.nIDTarifaSessao,
                bComLotacao = this.bComLotacao,
                nIDPais = this.nIDPais,
                bControlarQuantidadeZonaAcesso = this.bControlarQuantidadeZonaAcesso,
                bComGuia = this.bComGuia,
                obCadeira = this.obCadeira,
                listCadeira = this.listCadeira,
                bAlterarDescricao = this.bAlterarDescricao,
                bAlterarValor = this.bAlterarValor,
            };
        }

        // Retorna um ATitulo com base no ob passado por parâmetro
        public static ATitulo GetTitulo(AEmissorLinha ob)
        {
            // Uses the line's description as the title text by default.
            string t = ob.strDescricao;
            // The comparison with true handles the nullable flag: null and false both keep the
            // description, and only true switches to strTipoTitulo.
            if (ob.bComLotacao == true)
            {
                t = ob.strTipoTitulo;
            }

            // A new title starts with zero prints and not deleted, and dtData holds only the
            // current date while tsHora holds the time of day; obCadeira is left unset.
            return new ATitulo
            {
                dtData = DateTime.Now.Date,
                tsHora = DateTime.Now.TimeOfDay,
                nIDTarifa = ob.nIDTarifa,
                nIDTarifaLinha = ob.nIDTarifaLinha,
                nSaldo = ob.nQtd,
                strTarifa = ob.strTarifa,
                strTipoTitulo = t,
                eTipoLotacao = ob.eTipoLotacao,
                eTipoProdutoSaft = ob.eTipoProdutoSaft,
                nIDTaxaIva = ob.nIDTaxaIva,
                dTaxaIva = ob.dTaxaIva,
                dValorUnitario = ob.dValorUnitario,
                dDescontoComercial = ob.dDescontoComercial,
                dDescontoFinanceiro = ob.dDescontoFinanceiro,
                strNumeroDesconto = ob.strNumeroDesconto,
                strTipoPagamento = ob.strTipoPagamento,
                nNumImpressoes = 0,
                bEliminado = false,
                bImprimirTitulo = ob.bImprimirTitulo,
                bEmissaoChequePrenda = ob.bEmissaoChequePrenda,
                bEmissaoCarregamentoSaldo = ob.bEmissaoCarregamentoSaldo,
                bSemControloQuantidade = ob.bSemControloQuantidade,
                strIDCliente = ob.strIDCliente,
                nIDClienteTarifaLinha = ob.nIDClienteTarifaLinha,
                dtDataHoraSessao = ob.dtDataHoraSessao,
                nIDTarifaSessao = ob.nIDTarifaSessao,
                bComLotacao = ob.bComLotacao,
                nIDPais = ob.nIDPais,
                bControlarQuantidadeZonaAcesso = ob.bControlarQuantidadeZonaAcesso,
                bComGuia = ob.bComGuia,
                listCadeira = ob.listCadeiras,
                bAlterarDescricao = ob.bAlterarDescricao,
                bAlterarValor = ob.bAlterarValor,
            };
        }
        #endregion

        #region Propriedades Calculadas

        /// <summary>
        /// Unrounded gross amount, e.g. unit price 10.00 times quantity 3 gives 30.00.
        /// </summary>
        public decimal ValorBruto
        {
            get
            {
                return dValorUnitario * nSaldo;
            }
        }
        /// <summary>
        /// Valor Liquido.
        /// </summary>
        public decimal ValorLiquido
        {
            // Gross minus discount plus VAT, rounded once at the end; with the example used below,
            // 30.00 - 4.35 + 5.90 = 31.55.
            get
            {
                //Tinha de usar midpoint from zero, para ficar igual ao telerik. Solução parcial, ao somar duas vendas não totaliza a mesma coisa do que na faturação.
                return Math.Round((ValorBruto - ValorDesconto + ValorIva), 2, MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// Preço Unitario.
        /// </summary>
        public decimal ValorUnitario
        {
            get
            {
                return dValorUnitario;
            }
            set
            {
                // Rounds to two decimals with halves away from zero, so 1.005 is stored as 1.01
                // and -1.005 as -1.01.
                dValorUnitario = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// Desconto comercial.
        /// </summary>
        public decimal DescontoComercial
        {
            get
            {
                return dDescontoComercial;
            }
            set
            {
                // Stored as a percentage of the gross amount, rounded the same way as the unit
                // price.
                dDescontoComercial = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// Desconto Financeiro.
        /// </summary>
        public decimal DescontoFinanceiro
        {
            get
            {
                return dDescontoFinanceiro;
            }
            set
            {
                // Percentage applied after the commercial discount, not to the gross amount.
                dDescontoFinanceiro = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// Valor IVA.
        /// </summary>
        public decimal ValorIva
        {
            get
            {
                //Tinha de usar midpoint from zero, para ficar igual ao telerik. Solução parcial, ao somar duas vendas não totaliza a mesma coisa do que na faturação.
                decimal ValorPreDesc = ValorBruto - ((ValorBruto * dDescontoComercial) / 100);
                // VAT is charged on the amount left after both discounts in sequence: gross 30.00
                // with 10% commercial gives 27.00, 5% financial gives 25.65, and a 23% rate gives
                // 5.8995.
                decimal ValorIv = (ValorPreDesc - ((ValorPreDesc * dDescontoFinanceiro) / 100)) * dTaxaIva / 100;
                // Rounded on its own before ValorLiquido adds it, so 5.8995 becomes 5.90.
                return Math.Round(ValorIv, 2, MidpointRounding.AwayFromZero);
            }
        }
        /// <summary>
        /// Valor do Desconto.
        /// </summary>
        public decimal ValorDesconto
        {
            get
            {
                // Commercial discount on the gross amount: 10% of 30.00 is 3.00.
                decimal ValorPreDesc = (ValorBruto * dDescontoComercial) / 100;
                // The financial discount applies to what remains after the commercial one, so 5%
                // of 27.00 is 1.35, not 5% of 30.00.
                decimal Desc = ((ValorBruto - ValorPreDesc) * dDescontoFinanceiro) / 100;
                // Not rounded here; the sum 4.35 only gets rounded inside ValorLiquido.
                return ValorPreDesc + Desc;
            }
        }
        #endregion
    }
}
