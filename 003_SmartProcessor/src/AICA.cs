namespace SmartProcessor
{
    using System.Xml.Serialization;
    using System.Data;
    using System.Data.SqlClient;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    public class AICA
    {
        public static byte[] Exportar(SqlConnection myConn, int nIDEntidade, int nProprietario, int nSala, string strUtilizador, string strPassword, List<string> lSessoes)
        {
            AICA.tagProprietario t_Proprietario = new AICA.tagProprietario();

            t_Proprietario.ProprietarioID = nProprietario;


            t_Proprietario.Sala = new AICA.tagSala()
            { 
                SalaID = nSala,
                Login = strUtilizador,
                Password = strPassword
            };

            t_Proprietario.Sala.Sessao = new List<AICA.tagSessao>();
            t_Proprietario.Sala.Filme = new List<AICA.tagFilme>();
            t_Proprietario.Sala.Desconto = new List<AICA.tagDesconto>();

            List<string> Filmes = new List<string>();
            foreach (string strSessao in lSessoes)    //para cada sessão; filme_sessao_lotacao_datasessao
            {
                var arrRow = strSessao.Split('_');
                var nIDFilme = arrRow[0];
                var nIDSessao = arrRow[1];
                var nLotacao = arrRow[2];
                var dtInicio = new DateTime(long.Parse(arrRow[3]));
                

                AICA.tagSessao t_Sessao = new AICA.tagSessao()
                {
                    SessaolD = long.Parse(nIDFilme + dtInicio.ToString("yyyyMMddHHmm")),
                    FilmeID = long.Parse(nIDFilme),
                    Data = dtInicio.Date,
                    Hora = dtInicio.ToString("HH:mm"),
                    Lotacao = long.Parse(nLotacao)
                    
                };
                
                if(!Filmes.Contains(nIDFilme))
                    Filmes.Add(nIDFilme);

                //carregar os Titulos da Sessão
                DataTable dtSessoes = new DataTable();
                SqlDataAdapter adpSessoes = new SqlDataAdapter(
                    @"SELECT        dbo.Titulos.Sequencia, dbo.Titulos.Code, dbo.Titulos.Fila, dbo.Titulos.Cadeira, dbo.Titulos.Valor, dbo.TiposTitulo.Desconto, dbo.TiposTitulo.Descricao, dbo.TiposTitulo.IDTipoTitulo, dbo.TaxasIva.TaxaIva
FROM            dbo.Titulos INNER JOIN
                         dbo.TarifasLinhas ON dbo.Titulos.IDTarifaLinha = dbo.TarifasLinhas.IDTarifaLinha INNER JOIN
                         dbo.TiposTitulo ON dbo.TarifasLinhas.IDTipoTitulo = dbo.TiposTitulo.IDTipoTitulo INNER JOIN
                         dbo.DocumentosLinhas ON dbo.Titulos.IDDocumentoLinha = dbo.DocumentosLinhas.IDDocumentoLinha INNER JOIN
                         dbo.TaxasIva ON dbo.DocumentosLinhas.IDTaxaIva = dbo.TaxasIva.IDTaxaIva
WHERE        (dbo.Titulos.IDTarifaSessao = @IDTarifaSessao) AND (dbo.Titulos.IDTarifa = @IDTarifa) AND (dbo.Titulos.DataSessao = @DataSessao) AND (dbo.Titulos.HoraSessao = @HoraSessao) AND (dbo.Titulos.Eliminado = 0)",
                    myConn);
      

                //filtro
                adpSessoes.SelectCommand.Parameters.AddWithValue("@IDTarifaSessao", nIDSessao);
                adpSessoes.SelectCommand.Parameters.AddWithValue("@IDTarifa", nIDFilme);
                adpSessoes.SelectCommand.Parameters.AddWithValue("@DataSessao", dtInicio.Date);
                adpSessoes.SelectCommand.Parameters.AddWithValue("@HoraSessao", new DateTime(1900,1,1).Add(dtInicio.TimeOfDay));

                adpSessoes.Fill(dtSessoes);

                if (dtSessoes.Rows.Count > 0)
                {
                    t_Sessao.Bilhete = new List<tagBilhete>();
                    foreach (DataRow dr in dtSessoes.Rows)
                    {    
                        var obBil = new tagBilhete()
                        {
                            BilheteID = long.Parse(dr["Sequencia"].ToString()),
                            DescontoID = dr["Desconto"] == DBNull.Value || Convert.ToDecimal(dr["Desconto"]) == 0 ? 0 : long.Parse(dr["IDTipoTitulo"].ToString()),
                            IVA = Convert.ToDecimal(dr["TaxaIva"]),
                            Preco = Convert.ToDecimal(dr["Valor"]),
                            Nome_Col = dr["Cadeira"] == DBNull.Value || dr["Cadeira"].ToString() == "" ? "----" : dr["Cadeira"].ToString(),
                            Nome_Lin = dr["Fila"] == DBNull.Value || dr["Fila"].ToString() == "" ? "----" : dr["Fila"].ToString()
                        };

                        if (obBil.DescontoID > 0 && t_Proprietario.Sala.Desconto.Count(x => x.DescontoID.Equals(obBil.DescontoID)) == 0)
                        {
                            t_Proprietario.Sala.Desconto.Add(new AICA.tagDesconto()
                            {
                                DescontoID = obBil.DescontoID,
                                NomeDesconto = dr["Descricao"].ToString(),
                                Desconto = Convert.ToDecimal(dr["Desconto"]),
                                TipoDesconto = tipodesconto.P
                            });
                        }

                        t_Sessao.Bilhete.Add(obBil);
                    }
                }
                t_Proprietario.Sala.Sessao.Add(t_Sessao);
            }
            //dados dos filmes
            DataTable dtFilmes = new DataTable();
            SqlDataAdapter adpFilmes = new SqlDataAdapter("SELECT dbo.Tarifas.IDTarifa, dbo.Tarifas.IGAC, dbo.Tarifas.Classificacao, dbo.Tarifas.Realizador, dbo.Tarifas.Produtor, dbo.Tarifas.Distribuidor, dbo.TarifasPaises.Origem, dbo.Tarifas.Descricao\r\nFROM dbo.Tarifas INNER JOIN dbo.TarifasPaises ON dbo.Tarifas.IDTarifa = dbo.TarifasPaises.IDTarifa WHERE dbo.Tarifas.IDTarifa IN (" + string.Join(",", Filmes.Select((f, i) => "@IDTarifa" + i)) + ")", myConn);
            for (int i = 0; i < Filmes.Count; i++)
                adpFilmes.SelectCommand.Parameters.AddWithValue("@IDTarifa" + i, long.Parse(Filmes[i]));

            adpFilmes.Fill(dtFilmes);
            foreach (string strFilmeID in Filmes)
            {
                DataRow[] rows = dtFilmes.Select("IDTarifa=" + long.Parse(strFilmeID).ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (rows.Length == 0)
                    continue;

                var obFilme = new tagFilme()
                {
                    FilmeID = long.Parse(strFilmeID),
                    Titulo = rows[0]["Descricao"].ToString(),
                    IGAC = rows[0]["IGAC"] == DBNull.Value ? "" : rows[0]["IGAC"].ToString(),
                    Classificacao = rows[0]["Classificacao"] == DBNull.Value ? AICA.classificacao.Maioresde18anos : (AICA.classificacao)Enum.Parse(typeof(AICA.classificacao), rows[0]["Classificacao"].ToString()),
                    Realizador = rows[0]["Realizador"] == DBNull.Value ? "" : rows[0]["Realizador"].ToString(),
                    Produtor = rows[0]["Produtor"] == DBNull.Value ? "" : rows[0]["Produtor"].ToString(),
                    Distribuidor = rows[0]["Distribuidor"] == DBNull.Value ? "" : rows[0]["Distribuidor"].ToString(),
                    Origem = new List<tagOrigem>()
                };
                foreach (DataRow row in rows)
                {
                    obFilme.Origem.Add(new tagOrigem()
                    {
                        Pais = (pais)Enum.Parse(typeof(pais), row["Origem"].ToString())
                    });
                }

                t_Proprietario.Sala.Filme.Add(obFilme);
            }

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            new XmlSerializer(typeof(AICA.tagProprietario)).Serialize(ms, t_Proprietario);
            return ms.ToArray();
        }
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        [System.Xml.Serialization.XmlRootAttribute("Proprietario", Namespace="urn:icam", IsNullable=false)]
        public class tagProprietario
        {
            
            private long proprietarioIDField;
            
            private tagSala salaField;

            [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public long ProprietarioID
            {
                get
                {
                    return this.proprietarioIDField;
                }
                set
                {
                    this.proprietarioIDField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public tagSala Sala
            {
                get
                {
                    return this.salaField;
                }
                set
                {
                    this.salaField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public class tagSala
        {
            
            private List<tagSessao> sessaoField;
            
            private List<tagFilme> filmeField;
            
            private List<tagDesconto> descontoField;
            
            private long salaIDField;
            
            private string loginField;
            
            private string passwordField;

            [System.Xml.Serialization.XmlElementAttribute("Sessao", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public List<tagSessao> Sessao
            {
                get
                {
                    return this.sessaoField;
                }
                set
                {
                    this.sessaoField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("Filme", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public List<tagFilme> Filme
            {
                get
                {
                    return this.filmeField;
                }
                set
                {
                    this.filmeField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("Desconto", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public List<tagDesconto> Desconto
            {
                get
                {
                    return this.descontoField;
                }
                set
                {
                    this.descontoField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long SalaID
            {
                get
                {
                    return this.salaIDField;
                }
                set
                {
                    this.salaIDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Login
            {
                get
                {
                    return this.loginField;
                }
                set
                {
                    this.loginField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Password
            {
                get
                {
                    return this.passwordField;
                }
                set
                {
                    this.passwordField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public class tagSessao
        {
            
            private List<tagBilhete> bilheteField;
            
            private long sessaolDField;
            
            private long filmeIDField;
            
            private System.DateTime dataField;
            
            private string horaField;
            
            private long lotacaoField;

            [System.Xml.Serialization.XmlElementAttribute("Bilhete", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public List<tagBilhete> Bilhete
            {
                get
                {
                    return this.bilheteField;
                }
                set
                {
                    this.bilheteField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long SessaolD
            {
                get
                {
                    return this.sessaolDField;
                }
                set
                {
                    this.sessaolDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long FilmeID
            {
                get
                {
                    return this.filmeIDField;
                }
                set
                {
                    this.filmeIDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute(DataType="date")]
            public System.DateTime Data
            {
                get
                {
                    return this.dataField;
                }
                set
                {
                    this.dataField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Hora
            {
                get
                {
                    return this.horaField;
                }
                set
                {
                    this.horaField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long Lotacao
            {
                get
                {
                    return this.lotacaoField;
                }
                set
                {
                    this.lotacaoField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public class tagBilhete
        {
            
            private long bilheteIDField;
            
            private string nome_ColField;
            
            private string nome_LinField;
            
            private decimal precoField;
            
            private long descontoIDField;
            
            private decimal iVAField;

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long BilheteID
            {
                get
                {
                    return this.bilheteIDField;
                }
                set
                {
                    this.bilheteIDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Nome_Col
            {
                get
                {
                    return this.nome_ColField;
                }
                set
                {
                    this.nome_ColField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Nome_Lin
            {
                get
                {
                    return this.nome_LinField;
                }
                set
                {
                    this.nome_LinField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal Preco
            {
                get
                {
                    return this.precoField;
                }
                set
                {
                    this.precoField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long DescontoID
            {
                get
                {
                    return this.descontoIDField;
                }
                set
                {
                    this.descontoIDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal IVA
            {
                get
                {
                    return this.iVAField;
                }
                set
                {
                    this.iVAField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public class tagDesconto
        {
            
            private long descontoIDField;
            
            private string nomeDescontoField;
            
            private decimal descontoField;
            
            private tipodesconto tipoDescontoField;

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long DescontoID
            {
                get
                {
                    return this.descontoIDField;
                }
                set
                {
                    this.descontoIDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string NomeDesconto
            {
                get
                {
                    return this.nomeDescontoField;
                }
                set
                {
                    this.nomeDescontoField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public decimal Desconto
            {
                get
                {
                    return this.descontoField;
                }
                set
                {
                    this.descontoField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public tipodesconto TipoDesconto
            {
                get
                {
                    return this.tipoDescontoField;
                }
                set
                {
                    this.tipoDescontoField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public class tagOrigem
        {
            
            private pais paisField;

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public pais Pais
            {
                get
                {
                    return this.paisField;
                }
                set
                {
                    this.paisField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public class tagFilme
        {
            
            private List<tagOrigem> origemField;
            
            private long filmeIDField;
            
            private string tituloField;
            
            private classificacao classificacaoField;
            
            private string realizadorField;
            
            private string produtorField;
            
            private string distribuidorField;
            
            private string iGACField;

            [System.Xml.Serialization.XmlElementAttribute("Origem", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public List<tagOrigem> Origem
            {
                get
                {
                    return this.origemField;
                }
                set
                {
                    this.origemField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public long FilmeID
            {
                get
                {
                    return this.filmeIDField;
                }
                set
                {
                    this.filmeIDField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Titulo
            {
                get
                {
                    return this.tituloField;
                }
                set
                {
                    this.tituloField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public classificacao Classificacao
            {
                get
                {
                    return this.classificacaoField;
                }
                set
                {
                    this.classificacaoField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Realizador
            {
                get
                {
                    return this.realizadorField;
                }
                set
                {
                    this.realizadorField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Produtor
            {
                get
                {
                    return this.produtorField;
                }
                set
                {
                    this.produtorField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string Distribuidor
            {
                get
                {
                    return this.distribuidorField;
                }
                set
                {
                    this.distribuidorField = value;
                }
            }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string IGAC
            {
                get
                {
                    return this.iGACField;
                }
                set
                {
                    this.iGACField = value;
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public enum classificacao
        {
            
            [System.Xml.Serialization.XmlEnumAttribute("Para todos os públicos")]
            ParaTodosOsPublicos,
            
            [System.Xml.Serialization.XmlEnumAttribute("Maiores de 3 anos")]
            Maioresde3anos,
            
            [System.Xml.Serialization.XmlEnumAttribute("Maiores de 6 anos")]
            Maioresde6anos,
            
            [System.Xml.Serialization.XmlEnumAttribute("Maiores de 12 anos")]
            Maioresde12anos,
            
            [System.Xml.Serialization.XmlEnumAttribute("Maiores de 14 anos")]
            Maioresde14anos,
            
            [System.Xml.Serialization.XmlEnumAttribute("Maiores de 16 anos")]
            Maioresde16anos,
            
            [System.Xml.Serialization.XmlEnumAttribute("Maiores de 18 anos")]
            Maioresde18anos,
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public enum pais
        {
            
            Afeganistão,
            
            [System.Xml.Serialization.XmlEnumAttribute("África do Sul")]
            ÁfricadoSul,
            
            Albânia,
            
            Alemanha,
            
            [System.Xml.Serialization.XmlEnumAttribute("Alto Volta")]
            AltoVolta,
            
            Andorra,
            
            Angola,
            
            [System.Xml.Serialization.XmlEnumAttribute("Arábia Suadita")]
            ArábiaSuadita,
            
            Argélia,
            
            Argentina,
            
            Arménia,
            
            Austrália,
            
            Austria,
            
            Azerbeijão,
            
            Bahamas,
            
            [System.Xml.Serialization.XmlEnumAttribute("Bangla Desh")]
            BanglaDesh,
            
            Barbados,
            
            Barém,
            
            Bélgica,
            
            Benim,
            
            Biolorússia,
            
            Birmânia,
            
            Bolívia,
            
            Botsuana,
            
            Brasil,
            
            Bulgária,
            
            Burundi,
            
            Butão,
            
            [System.Xml.Serialization.XmlEnumAttribute("Cabo Verde")]
            CaboVerde,
            
            Camarões,
            
            Camboja,
            
            Canadá,
            
            Chade,
            
            Chile,
            
            China,
            
            Chipre,
            
            [System.Xml.Serialization.XmlEnumAttribute("Cidade do Vaticano")]
            CidadedoVaticano,
            
            Colômbia,
            
            Comores,
            
            Congo,
            
            [System.Xml.Serialization.XmlEnumAttribute("Coreia do Norte")]
            CoreiadoNorte,
            
            [System.Xml.Serialization.XmlEnumAttribute("Coreia do Sul")]
            CoreiadoSul,
            
            [System.Xml.Serialization.XmlEnumAttribute("Costa do Marfim")]
            CostadoMarfim,
            
            [System.Xml.Serialization.XmlEnumAttribute("Costa rica")]
            Costarica,
            
            Croácia,
            
            Cuba,
            
            Dinamarca,
            
            Egipto,
            
            [System.Xml.Serialization.XmlEnumAttribute("El Salvador")]
            ElSalvador,
            
            [System.Xml.Serialization.XmlEnumAttribute("Emiratos Árabes Unidos")]
            EmiratosÁrabesUnidos,
            
            Equador,
            
            Eslováquia,
            
            Eslovénia,
            
            Espanha,
            
            [System.Xml.Serialization.XmlEnumAttribute("Estados Unidos da América")]
            EstadosUnidosdaAmérica,
            
            Estónia,
            
            Etiópia,
            
            Fiji,
            
            Filipinas,
            
            Finlândia,
            
            França,
            
            Gabão,
            
            Gãmbia,
            
            Gana,
            
            Granada,
            
            Grécia,
            
            Gronelândia,
            
            Guatemala,
            
            Guiana,
            
            Guiné,
            
            [System.Xml.Serialization.XmlEnumAttribute("Guiné Bissau")]
            GuinéBissau,
            
            [System.Xml.Serialization.XmlEnumAttribute("Guiné Equatorial")]
            GuinéEquatorial,
            
            Haiti,
            
            Holanda,
            
            Honduras,
            
            Hungria,
            
            Iémene,
            
            Índia,
            
            Indonésia,
            
            Irão,
            
            Iraque,
            
            Irlanda,
            
            Islândia,
            
            Israel,
            
            Itália,
            
            Jamaica,
            
            Japão,
            
            Jibuti,
            
            Jordânia,
            
            Jugoslávia,
            
            Kasaquistão,
            
            Kiribati,
            
            Koweit,
            
            Laos,
            
            Lesoto,
            
            Letónia,
            
            Líbano,
            
            Libéria,
            
            Líbia,
            
            Liechtenstein,
            
            Lituânia,
            
            Luxemborgo,
            
            Macedónia,
            
            Madagáscar,
            
            Malásia,
            
            Malaui,
            
            Maldivas,
            
            Mali,
            
            Malta,
            
            Marrocos,
            
            Maurícia,
            
            Mauritânia,
            
            México,
            
            Moçambique,
            
            Moldávia,
            
            Mónaco,
            
            Mongólia,
            
            Namíbia,
            
            Nauru,
            
            Nepal,
            
            Nicarágua,
            
            Níger,
            
            Nigéria,
            
            Noruega,
            
            [System.Xml.Serialization.XmlEnumAttribute("Nova Zelândia")]
            NovaZelândia,
            
            Omana,
            
            Panamá,
            
            [System.Xml.Serialization.XmlEnumAttribute("Papau Nova Guiné")]
            PapauNovaGuiné,
            
            Paquistão,
            
            Paraguai,
            
            Peru,
            
            Polónia,
            
            Portugal,
            
            Qatar,
            
            Quénia,
            
            [System.Xml.Serialization.XmlEnumAttribute("Reino Unido")]
            ReinoUnido,
            
            [System.Xml.Serialization.XmlEnumAttribute("República Checa")]
            RepúblicaCheca,
            
            [System.Xml.Serialization.XmlEnumAttribute("Repúplica de Centro Africana")]
            RepúplicadeCentroAfricana,
            
            [System.Xml.Serialization.XmlEnumAttribute("República Dominicana")]
            RepúblicaDominicana,
            
            Roménia,
            
            Ruanda,
            
            [System.Xml.Serialization.XmlEnumAttribute("Rússia (parte asiática)")]
            Rússiaparteasiática,
            
            [System.Xml.Serialization.XmlEnumAttribute("Rússia (parte europeia)")]
            Rússiaparteeuropeia,
            
            Salomão,
            
            Samoa,
            
            [System.Xml.Serialization.XmlEnumAttribute("Santa Lúcia")]
            SantaLúcia,
            
            [System.Xml.Serialization.XmlEnumAttribute("São Marinho")]
            SãoMarinho,
            
            [System.Xml.Serialization.XmlEnumAttribute("São Tomé e Príncipe")]
            SãoToméePríncipe,
            
            [System.Xml.Serialization.XmlEnumAttribute("São Vicente")]
            SãoVicente,
            
            Senegal,
            
            [System.Xml.Serialization.XmlEnumAttribute("Serra Leoa")]
            SerraLeoa,
            
            Seychelles,
            
            Singapura,
            
            Síria,
            
            Somália,
            
            [System.Xml.Serialization.XmlEnumAttribute("Sri Lanka")]
            SriLanka,
            
            Suazilândia,
            
            Sudão,
            
            Suécia,
            
            Suiça,
            
            Surinão,
            
            Tadjiquistão,
            
            Tailândia,
            
            Taiwan,
            
            Tanzânia,
            
            Togo,
            
            Tonga,
            
            [System.Xml.Serialization.XmlEnumAttribute("Trindade e Tabago")]
            TrindadeeTabago,
            
            Tunísia,
            
            Turkmenistão,
            
            [System.Xml.Serialization.XmlEnumAttribute("Turquia (parte asiática)")]
            Turquiaparteasiática,
            
            [System.Xml.Serialization.XmlEnumAttribute("Turquia (parte europeia)")]
            Turquiaparteeuropeia,
            
            Tuvaly,
            
            Uganda,
            
            Ukrania,
            
            Uruguai,
            
            Uzbequistão,
            
            Venezuela,
            
            Vietname,
            
            Zaire,
            
            Zâmbia,
            
            Zimbabwe,
            
            [System.Xml.Serialization.XmlEnumAttribute("Outro País")]
            OutroPaís,
        }
        
        [System.SerializableAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1590.0")]
        [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:icam")]
        public enum tipodesconto
        {
            
            P,
            
            V,
        }
    }
}
