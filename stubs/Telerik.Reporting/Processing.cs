// Stand-in for Telerik Reporting's processor (Telerik.Reporting.Processing): a report engine is not
// rebuilt. RenderReport writes the report's texts and parameters, one per line, as a plain PDF (other
// formats: plain text); PrintReport prints those lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; internal set; }
        public string DocumentName { get; internal set; }
        public string Extension { get; internal set; }
        public string MimeType { get; internal set; }
        public Encoding Encoding { get; internal set; }
        /// <summary>
        /// Errors is never filled here, so HasErrors is always false; Telerik lists processing
        /// errors in it.
        /// </summary>
        public bool HasErrors { get { return Errors.Length > 0; } }
        public Exception[] Errors { get; internal set; } = new Exception[0];
    }

    public class ReportProcessor
    {
        private const int LinesPerPage = 60;

        public RenderingResult RenderReport(string format, ReportSource reportSource, Hashtable deviceInfo)
        {
            List<string> lines = reportSource.Text().ToList();
            string name = reportSource is InstanceReportSource i && i.ReportDocument != null ? i.ReportDocument.DocumentName : null;
            // Only "PDF" gives a PDF here, and deviceInfo is ignored. Telerik renders each of its
            // formats, such as DOCX or XLSX, in that format with the report's layout, where this
            // stub returns plain text.
            if (string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
                return new RenderingResult { DocumentBytes = Pdf(lines), DocumentName = name, Extension = "pdf", MimeType = "application/pdf" };
            return new RenderingResult { DocumentBytes = Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines)), DocumentName = name, Extension = "txt", MimeType = "text/plain", Encoding = Encoding.UTF8 };
        }

        public void PrintReport(ReportSource reportSource, PrinterSettings printerSettings)
        {
            List<string> lines = reportSource.Text().ToList();
            int next = 0;
            using (PrintDocument doc = new PrintDocument())
            using (System.Drawing.Font font = new System.Drawing.Font("Arial", 10))
            {
                if (printerSettings != null) doc.PrinterSettings = printerSettings;
                doc.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top;
                    while (next < lines.Count && y + font.GetHeight(e.Graphics) <= e.MarginBounds.Bottom)
                    {
                        e.Graphics.DrawString(lines[next++], font, Brushes.Black, e.MarginBounds.Left, y);
                        y += font.GetHeight(e.Graphics);
                    }
                    e.HasMorePages = next < lines.Count;
                };
                doc.Print();
            }
        }

        /// <summary>A PDF of A4 pages of the lines in Helvetica 10 (characters outside Latin-1 become '?').</summary>
        private static byte[] Pdf(List<string> lines)
        {
            List<List<string>> pages = new List<List<string>>();
            for (int i = 0; i < lines.Count || pages.Count == 0; i += LinesPerPage)
                pages.Add(lines.Skip(i).Take(LinesPerPage).ToList());

            Encoding latin1 = Encoding.GetEncoding(28591);
            MemoryStream ms = new MemoryStream();
            List<long> offsets = new List<long>();
            Action<string> write = t => { byte[] b = latin1.GetBytes(t); ms.Write(b, 0, b.Length); };
            Action<int, string> obj = (n, body) => { offsets.Add(ms.Position); write(n + " 0 obj\n" + body + "\nendobj\n"); };

            int count = pages.Count;
            write("%PDF-1.4\n");
            obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
            obj(2, "<< /Type /Pages /Count " + count + " /Kids [" + string.Join(" ", Enumerable.Range(0, count).Select(p => (4 + 2 * p) + " 0 R")) + "] >>");
            obj(3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int p = 0; p < count; p++)
            {
                StringBuilder content = new StringBuilder("BT /F1 10 Tf 12 TL 50 800 Td\n");
                foreach (string line in pages[p])
                    content.Append('(').Append(Escape(line)).Append(") ' \n");
                content.Append("ET");
                obj(4 + 2 * p, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * p) + " 0 R >>");
                obj(5 + 2 * p, "<< /Length " + latin1.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
            }
            long xref = ms.Position;
            StringBuilder x = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) x.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            x.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            write(x.ToString());
            return ms.ToArray();
        }

        private static string Escape(string line)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in line.Replace("\r", " ").Replace("\n", " ").Replace("\t", " "))
            {
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                else sb.Append(c > 255 ? '?' : c);
            }
            return sb.ToString();
        }
    }
}
