// Stand-in for Apache PDFBox 1.8 as compiled for .NET, which no package serves here.
// It holds only the members that Program.cs calls and hands the real work on to PdfPig.
namespace org.apache.pdfbox.pdmodel
{
    using System.IO;
    using UglyToad.PdfPig;

    /// <summary>
    /// Saving writes back the bytes the document was loaded or built from, whereas PDFBox
    /// serializes its in-memory document.
    /// </summary>
    public class PDDocument
    {
        private readonly byte[] _bytes;

        internal PDDocument(byte[] bytes)
        {
            _bytes = bytes;
            Document = PdfDocument.Open(bytes);
        }

        internal PdfDocument Document { get; }

        public static PDDocument load(string fileName)
        {
            return new PDDocument(File.ReadAllBytes(fileName));
        }

        public int getNumberOfPages()
        {
            return Document.NumberOfPages;
        }

        public void save(string fileName)
        {
            File.WriteAllBytes(fileName, _bytes);
        }

        public void close()
        {
            Document.Dispose();
        }
    }
}

namespace org.apache.pdfbox.util
{
    using System;
    using System.Collections.Generic;
    using org.apache.pdfbox.pdmodel;
    using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
    using UglyToad.PdfPig.Writer;

    public class PDFTextStripper
    {
        private int _startPage = 1, _endPage = int.MaxValue;

        public void setStartPage(int startPage)
        {
            _startPage = startPage;
        }

        public void setEndPage(int endPage)
        {
            _endPage = endPage;
        }

        /// <summary>
        /// Text comes from PdfPig's content-order extractor, so line breaks and spacing can differ
        /// from what PDFBox's own stripper produces.
        /// </summary>
        public string getText(PDDocument document)
        {
            var lines = new List<string>();
            for (int pageNum = _startPage; pageNum <= Math.Min(_endPage, document.getNumberOfPages()); pageNum++)
            {
                string text = ContentOrderTextExtractor.GetText(document.Document.GetPage(pageNum));
                lines.AddRange(text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    public class Splitter
    {
        private int _startPage = 1, _endPage = int.MaxValue, _splitAtPage = 1;

        public void setStartPage(int startPage)
        {
            _startPage = startPage;
        }

        public void setEndPage(int endPage)
        {
            _endPage = endPage;
        }

        public void setSplitAtPage(int splitAtPage)
        {
            _splitAtPage = splitAtPage;
        }

        public java.util.List split(PDDocument document)
        {
            var documents = new java.util.List();
            int endPage = Math.Min(_endPage, document.getNumberOfPages());
            for (int first = _startPage; first <= endPage; first += _splitAtPage)
            {
                using (var builder = new PdfDocumentBuilder())
                {
                    for (int pageNum = first; pageNum <= Math.Min(first + _splitAtPage - 1, endPage); pageNum++)
                    {
                        builder.AddPage(document.Document, pageNum);
                    }
                    documents.Add(new PDDocument(builder.Build()));
                }
            }
            return documents;
        }
    }
}

namespace java.util
{
    public class List : System.Collections.Generic.List<object>
    {
        public object get(int index)
        {
            return this[index];
        }
    }
}
