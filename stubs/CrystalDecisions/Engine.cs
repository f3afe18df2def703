// Stand-in for the object model of CrystalDecisions.CrystalReports.Engine (Crystal Reports runtime), which cannot be had:
// the parameter, section and table collections SmartProcessor walks.
using System;
using System.Collections.Generic;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ParameterFieldDefinition
    {
        internal ParameterFieldDefinition(string name) { Name = name; }
        public string Name { get; }
    }

    public class ParameterFieldDefinitions : List<ParameterFieldDefinition>
    {
        // strReportName "" is the main report; a plain template has no subreports.
        public ParameterFieldDefinition Find(string strFieldName, string strReportName)
        {
            if (!string.IsNullOrEmpty(strReportName))
                return null;
            return base.Find(p => p.Name == strFieldName);
        }
    }

    public class DataDefinition
    {
        internal DataDefinition(ParameterFieldDefinitions fields) { ParameterFields = fields; }
        public ParameterFieldDefinitions ParameterFields { get; }
    }

    public class PrintOptions
    {
        public bool NoPrinter { get; set; }
        public string PrinterName { get; set; } = "";
    }

    // A plain template is one section holding no subreports.
    public class ReportDefinition
    {
        public Sections Sections { get; } = new Sections { new Section() };
    }

    public class Sections : List<Section> { }

    public class Section
    {
        public ReportObjects ReportObjects { get; } = new ReportObjects();
    }

    public class ReportObjects : List<ReportObject> { }

    public abstract class ReportObject
    {
        public abstract ReportObjectKind Kind { get; }
    }

    public class SubreportObject : ReportObject
    {
        private readonly ReportDocument subreport;
        internal SubreportObject(string name, ReportDocument report) { SubreportName = name; subreport = report; }
        public override ReportObjectKind Kind => ReportObjectKind.SubreportObject;
        public string SubreportName { get; }
        public ReportDocument OpenSubreport(string subreportName)
        {
            if (subreportName != SubreportName)
                throw new ArgumentException("Unknown subreport '" + subreportName + "'.");
            return subreport;
        }
    }

    // A plain template reads no database, so it has no tables.
    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    public class Tables : List<Table> { }

    public class Table
    {
        public TableLogOnInfo LogOnInfo { get; private set; } = new TableLogOnInfo();
        public void ApplyLogOnInfo(TableLogOnInfo logOnInfo) { LogOnInfo = logOnInfo; }
    }
}
