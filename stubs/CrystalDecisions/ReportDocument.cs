// Stand-in for CrystalDecisions.CrystalReports.Engine.ReportDocument (Crystal Reports runtime), which cannot be had.
// A plain renderer: the .rpt file is read as a text template in which every {?Name} declares a parameter
// field; the rendering is that text with each {?Name} replaced by the value set for it (unset ones are empty).
// ExportToStream gives the rendering as a PDF; PrintToPrinter records that PDF, once per copy, in
// <temp>/CrystalDecisions/Printers/<printer name>/ (no printer is driven).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private static readonly Regex Field = new Regex(@"\{\?([^{}]+)\}");
        private static int printed;

        private string template;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public ReportDocument()
        {
            DataDefinition = new DataDefinition(ParameterFields);
        }

        public bool IsLoaded => template != null;
        public ParameterFieldDefinitions ParameterFields { get; } = new ParameterFieldDefinitions();
        public DataDefinition DataDefinition { get; }
        public ReportDefinition ReportDefinition { get; } = new ReportDefinition();
        public Database Database { get; } = new Database();
        public PrintOptions PrintOptions { get; } = new PrintOptions();

        /// <summary>
        /// Crystal Reports opens a binary .rpt, but this stub reads the file as plain text and
        /// declares one parameter for each distinct {?Name} it finds.
        /// </summary>
        public void Load(string filename, OpenReportMethod openMethod)
        {
            Close();
            try
            {
                template = File.ReadAllText(filename);
            }
            catch (Exception e)
            {
                throw new Exception("Load report failed: " + filename, e);
            }
            foreach (Match m in Field.Matches(template))
                if (ParameterFields.Find(m.Groups[1].Value, "") == null)
                    ParameterFields.Add(new ParameterFieldDefinition(m.Groups[1].Value));
        }

        public void SetParameterValue(string name, object val)
        {
            if (!IsLoaded)
                throw new InvalidOperationException("The report is not loaded.");
            if (ParameterFields.Find(name, "") == null)
                throw new ArgumentException("The report has no parameter field '" + name + "'.");
            values[name] = val;
        }

        public Stream ExportToStream(ExportFormatType formatType)
        {
            if (formatType != ExportFormatType.PortableDocFormat)
                throw new NotSupportedException("Export format " + formatType + " is not supported.");
            return new MemoryStream(PlainPdf.Write(Render()));
        }

        /// <summary>
        /// A real printer call honours collation and the page range. This stub ignores collated,
        /// startPageN and endPageN, and writes one PDF file per copy, at least one even when
        /// nCopies is 0.
        /// </summary>
        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            if (PrintOptions.NoPrinter)
                throw new InvalidOperationException("No printer is set for the report.");
            byte[] pdf = PlainPdf.Write(Render());
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] name = (string.IsNullOrEmpty(PrintOptions.PrinterName) ? "default" : PrintOptions.PrinterName).ToCharArray();
            for (int i = 0; i < name.Length; i++)
                if (Array.IndexOf(invalid, name[i]) >= 0 || name[i] == '\\' || name[i] == '/' || name[i] == ':')
                    name[i] = '_';
            string folder = Path.Combine(Path.GetTempPath(), "CrystalDecisions", "Printers", new string(name));
            Directory.CreateDirectory(folder);
            for (int c = 0; c < Math.Max(1, nCopies); c++)
                File.WriteAllBytes(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Interlocked.Increment(ref printed) + ".pdf"), pdf);
        }

        /// <summary>
        /// Crystal Reports stops with a missing-parameter error, but here an unset field is simply
        /// rendered as empty text.
        /// </summary>
        private string[] Render()
        {
            if (!IsLoaded)
                throw new InvalidOperationException("The report is not loaded.");
            string text = Field.Replace(template, m => values.TryGetValue(m.Groups[1].Value, out object v) ? Convert.ToString(v, CultureInfo.CurrentCulture) : "");
            return text.Replace("\r\n", "\n").Split('\n');
        }

        public void Close()
        {
            template = null;
            values.Clear();
            ParameterFields.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
