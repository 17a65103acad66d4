/*
 * Holds the result of splitting one input PDF. Each PdfDocument describes one page range that is
 * saved as its own output file, with its number, output name, per-document command and the PdfPage
 * entries in that range. Each PdfPage carries the tags read from its text and whether it held a
 * start marker. DocumentTags and TagFileName are recomputed on each read from Pages and
 * PDFFileName, so they reflect whatever those fields were last set to.
 */
namespace DbPdf
{

    using System.Collections.Generic;
    public class PdfDocument
    {
        public int DocumentStartPage;
        public int DocumentEndPage;
        public int DocumentNumber;
        public string PDFFileName;
        public string RunCommand;
        public List<PdfPage> Pages;
        /// <summary>
        /// Flattens the tags of every page, in page order, into a new list and leaves out any tag
        /// equal to "~~". An empty Pages gives an empty list.
        /// </summary>
        public List<string> DocumentTags
        {
            get
            {
                List<string> tags = new List<string>();
                foreach (PdfPage page in Pages)
                {
                    foreach (string pageTag in page.PageTags)
                    {
                        if (pageTag != "~~")
                        {
                            tags.Add(pageTag);
                        }
                    }
                }
                return tags;
            }
        }

        /// <summary>
        /// Replaces a trailing ".pdf" (in any case) with ".tag", and otherwise appends ".tag":
        /// "out/a.PDF" gives "out/a.tag" and "out/a" gives "out/a.tag". A null name gives an empty
        /// string.
        /// </summary>
        public string TagFileName
        {
            get
            {
                if (PDFFileName == null)
                {
                    return "";
                }
                else
                {
                    string tagFileName = "";
                    if (PDFFileName.ToUpper().EndsWith(".PDF"))
                    {
                        tagFileName = PDFFileName.Substring(0, PDFFileName.Length - 4) + ".tag";
                    }
                    else
                    {
                        tagFileName = PDFFileName + ".tag";
                    }
                    return tagFileName;
                    
                }

            }
        }
        public PdfDocument()
        {
            Pages = new List<PdfPage>();
        }
    }

    public class PdfPage
    {
        public int PageNumber;
        public bool PageMarkerIncluded;
        public List<string> PageTags;
        public PdfPage()
        {
            PageTags = new List<string>();
        }
    }



}
