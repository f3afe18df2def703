/*
 * Carries one print request as a bag of public fields: the command kind, ticket lines and their
 * templates, documents with an invoice template, output format, user name, and a cash-closing
 * record with its template.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using CommandType = SmartTermModel.CommandType;

namespace SmartProcessor
{
    public class ACommandPrinter
    {
        public CommandType etype;
        public List<AProcessarTitulos.AImprimirTitulo> listTitulos;
        public List<AProcessarTitulos.ATemplateTitulos> listTemplates;
        public List<AProcessarDocumentos.AImprimirDocumento> listDocumentos;
        public byte[] bTemplateFatura;
        public PrinterFormat ePrinterFormat;
        public string strUtilizador;
        public AProcessarDocumentos.AImprimirFechoCaixa obFechoCaixa;
        public byte[] bTemplateFechoCaixa;
    }
}
