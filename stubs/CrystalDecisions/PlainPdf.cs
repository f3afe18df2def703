// Part of the stand-in for the Crystal Reports runtime (CrystalDecisions.*), which cannot be had:
// writes lines of text as a minimal PDF (A4, Helvetica 10 pt, WinAnsi encoding).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CrystalDecisions.CrystalReports.Engine
{
    internal static class PlainPdf
    {
        private const int LinesPerPage = 64;

        public static byte[] Write(string[] lines)
        {
            Encoding ansi = Encoding.GetEncoding(1252);
            MemoryStream pdf = new MemoryStream();
            List<long> offsets = new List<long>();
            void Obj(string body)
            {
                offsets.Add(pdf.Position);
                byte[] b = ansi.GetBytes((offsets.Count) + " 0 obj\n" + body + "\nendobj\n");
                pdf.Write(b, 0, b.Length);
            }

            int pages = System.Math.Max(1, (lines.Length + LinesPerPage - 1) / LinesPerPage);
            byte[] head = ansi.GetBytes("%PDF-1.4\n");
            pdf.Write(head, 0, head.Length);

            StringBuilder kids = new StringBuilder();
            for (int p = 0; p < pages; p++)
                kids.Append(4 + 2 * p).Append(" 0 R ");
            Obj("<< /Type /Catalog /Pages 2 0 R >>");
            Obj("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int p = 0; p < pages; p++)
            {
                StringBuilder content = new StringBuilder("BT /F1 10 Tf 12 TL 40 814 Td\n");
                for (int i = p * LinesPerPage; i < lines.Length && i < (p + 1) * LinesPerPage; i++)
                    content.Append('(').Append(Escape(lines[i])).Append(") '\n");
                content.Append("ET");
                Obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * p) + " 0 R >>");
                Obj("<< /Length " + ansi.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
            }

            long xref = pdf.Position;
            StringBuilder tail = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets)
                tail.Append(o.ToString("D10")).Append(" 00000 n \n");
            tail.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            byte[] t = ansi.GetBytes(tail.ToString());
            pdf.Write(t, 0, t.Length);
            return pdf.ToArray();
        }

        private static string Escape(string line)
        {
            StringBuilder s = new StringBuilder();
            foreach (char c in line)
            {
                if (c == '\\' || c == '(' || c == ')')
                    s.Append('\\').Append(c);
                else if (c == '\t')
                    s.Append("    ");
                else if (c >= ' ')
                    s.Append(c);
            }
            return s.ToString();
        }
    }
}
