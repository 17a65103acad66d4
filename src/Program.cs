/*
 * Splits one input PDF into several output PDFs, and can write a tag file and run a shell command
 * for each one. Main parses options into static fields. ProcessPDFDocument then reads each page's
 * text, collects tags and start markers, and groups the pages into ranges, and
 * ProcessPDFProperties fills placeholders in the output name and command for each range. Main then
 * reloads the input once per range, cuts out those pages, saves them and runs the command. The
 * static fields set by Main and ReadTagFile must be filled before ProcessPDFDocument runs, because
 * it reads them directly.
 */
namespace DBPdf
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Diagnostics;

    using Mono.Options;

    using DbPdf;

    internal class Program
    {
        /// <summary>
        /// _pdfEndPage is overwritten with the input's page count inside ProcessPDFDocument.
        /// </summary>
        private static int _pdfStartPage = 1, _pdfEndPage = 1;
        private static string _pdfFileIn, _pdfFileOut;
        private static string _tagFile;
        private static string _runCommand;
        private static bool _discardExtraPagesAtBeginning;
        /// <summary>
        /// Tag specs from --tag and from the tag file. A "~~" entry turns on tag extraction from
        /// page text, and "#PDF#" adds a PDFName tag to pages that have tags.
        /// </summary>
        private static List<string> _tags = new List<string>();
        private static bool _auto = false;
        /// <summary>
        /// Set only by the positional words "auto ~~". It enables starting a new range at any page
        /// with a line beginning "~~!:~~".
        /// </summary>
        private static bool _autoStartNewPageOnMarker = false;

        private static void Main(string[] args)
        {
            var oset = new OptionSet {
                { "in=", "input file option [Mandatory]", n => _pdfFileIn = n },
                { "out=", "output file option", n => _pdfFileOut = n },
                { "tag=", "Adds <tagspec> to the list of tags to be extracted from each document created.", n => _tags.Add(n) },
                { "run=", "DbPDF execute command per document", n=> _runCommand = n},
                { "tags=", "Take tag definitions from specified file.", n => _tagFile = n }
            };

            // Only option and file errors are reported here and end the program; any other
            // exception propagates.
            try
            {
                // Parse returns the arguments that no option consumed, and the words auto and
                // discard are searched for among them.
                var rest = oset.Parse(args);
                if (rest.Contains("auto"))
                {
                    _auto = true;
                    int ndx = rest.FindIndex(a => a == "auto");
                    // If "auto" is the last word, only _auto is set.
                    if (ndx + 1 < rest.Count())
                    {
                        if (rest[ndx + 1] == "~~")
                        {
                            _autoStartNewPageOnMarker = true;
                        }
                    }


                }
                if (rest.Contains("discard"))
                {
                    _discardExtraPagesAtBeginning = true;
                }
                if (_tagFile != null)
                {
                    // Reading the tag file here lets a missing file surface as an IOException
                    // caught below.
                    ReadTagFile();
                }
            }
            catch (Exception oex) when (oex is OptionException || oex is IOException)
            {
                Console.WriteLine("Error processing command line options - " + oex.Message);
                return;
            }

            // Without --in the program does nothing and prints nothing.
            if (_pdfFileIn != null)
            {

                List<PdfDocument> pdfDocuments;
                try
                {   
                    pdfDocuments = ProcessPDFDocument(_pdfFileIn);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Error processing PDF document - " + ex.Message);
                    return;
                }

                foreach (PdfDocument pdfDocument in pdfDocuments)
                {
                    org.apache.pdfbox.pdmodel.PDDocument inputDocument = null, outputDocument = null;
                    try
                    {
                        // A tag file is written only when at least one page in the range produced
                        // a tag other than "~~".
                        if (pdfDocument.DocumentTags.Count > 0)
                        {
                            // GetDirectoryName is empty for a bare file name, so directory
                            // creation is skipped in that case.
                            if (!string.IsNullOrEmpty(Path.GetDirectoryName(pdfDocument.TagFileName)) && !Directory.Exists(Path.GetDirectoryName(pdfDocument.TagFileName)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(pdfDocument.TagFileName));
                            }

                            // Any existing tag file is removed before the new lines are written.
                            if (File.Exists(pdfDocument.TagFileName))
                            {
                                File.Delete(pdfDocument.TagFileName);
                            }
                            File.WriteAllLines(pdfDocument.TagFileName, pdfDocument.DocumentTags.ToArray());
                        }

                        if (!string.IsNullOrEmpty(Path.GetDirectoryName(pdfDocument.PDFFileName)) && !Directory.Exists(Path.GetDirectoryName(pdfDocument.PDFFileName)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(pdfDocument.PDFFileName));
                        }

                        if(File.Exists(pdfDocument.PDFFileName))
                        {
                            File.Delete(pdfDocument.PDFFileName);
                        }
      
                        // The input is reloaded for each output document and closed again before
                        // the next one.
                        inputDocument = org.apache.pdfbox.pdmodel.PDDocument.load(_pdfFileIn);
                        org.apache.pdfbox.util.Splitter splitter = new org.apache.pdfbox.util.Splitter();
                        splitter.setStartPage(pdfDocument.DocumentStartPage);
                        splitter.setEndPage(pdfDocument.DocumentEndPage);                   
                        // Using the end page as the split point keeps the whole start..end range
                        // in one piece, and item 0 of the result is taken to be that range.
                        splitter.setSplitAtPage(pdfDocument.DocumentEndPage);                        
                        outputDocument = (org.apache.pdfbox.pdmodel.PDDocument)splitter.split(inputDocument).get(0);
                        outputDocument.save(pdfDocument.PDFFileName);
                        // Each document is nulled right after closing so the catch block below
                        // does not close it a second time.
                        outputDocument.close();
                        outputDocument = null;
                        inputDocument.close();
                        inputDocument = null;

                        if (pdfDocument.RunCommand != null)
                        {
                            if (pdfDocument.RunCommand.Length > 0)
                            {
                                // #TAG# is filled with the tag file name after the characters
                                // listed in CommandArgumentText are removed.
                                pdfDocument.RunCommand = pdfDocument.RunCommand.Replace("#TAG#", CommandArgumentText(pdfDocument.TagFileName));
                                try
                                {
                                    // The command's standard output is printed only after the
                                    // command exits.
                                    Console.WriteLine(CommandLineExecution(pdfDocument.RunCommand));
                                }
                                catch (Exception ex)
                                {
                                    // A failing command is logged, and the loop still goes on to
                                    // later documents.
                                    Console.WriteLine("Error executing run command for file '" + pdfDocument.PDFFileName + "' Command attempted to run was '" + pdfDocument.RunCommand + "' - " + ex.Message + " : "  + ex.StackTrace);
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any failure is limited to this range. It is logged, whichever PDFBox
                        // documents are still open are closed, and the loop continues with the
                        // next range.
                        Console.WriteLine("Error processing pages " + pdfDocument.DocumentStartPage.ToString() + " to " + pdfDocument.DocumentEndPage.ToString() + " to create file '" + pdfDocument.PDFFileName + "' - " + ex.Message + " : " + ex.StackTrace);
                        outputDocument?.close();
                        inputDocument?.close();
                    }
                }

            }

        }


        /// <summary>
        /// Resolves the --out and --run templates for one range and stores them in PDFFileName and
        /// RunCommand. #SPG#, #EPG# and #DOC# become the start page, end page and document number,
        /// and "##" becomes the number zero-padded to four digits. Then "#name#" is replaced by the
        /// value of each "name:value" page tag.
        /// </summary>
        public static PdfDocument ProcessPDFProperties(PdfDocument pdfDocument)
        {
            string outputPDFFileName = _pdfFileOut;
            string runCommand = _runCommand;
            // A missing --out or --run becomes an empty string, so PDFFileName and RunCommand are
            // never null after this method.
            if (outputPDFFileName == null)
            {
                outputPDFFileName = "";
            }
            if (runCommand == null)
            {
                runCommand = "";
            }

            // The fixed placeholders are resolved on the first pass, so later passes find nothing
            // left to replace. For tag placeholders, the first page carrying a given tag name
            // fills "#name#", and later pages with the same name no longer find it.
            foreach (PdfPage page in pdfDocument.Pages)
            {
                //deal with start page tag
                outputPDFFileName = outputPDFFileName.Replace("#SPG#", pdfDocument.DocumentStartPage.ToString());
                outputPDFFileName = outputPDFFileName.Replace("#EPG#", pdfDocument.DocumentEndPage.ToString());
                outputPDFFileName = outputPDFFileName.Replace("#DOC#", pdfDocument.DocumentNumber.ToString());

                runCommand = runCommand.Replace("#SPG#", pdfDocument.DocumentStartPage.ToString());
                runCommand = runCommand.Replace("#EPG#", pdfDocument.DocumentEndPage.ToString());
                runCommand = runCommand.Replace("#DOC#", pdfDocument.DocumentNumber.ToString());

                if (outputPDFFileName.Contains("##"))
                {
                    // For document 7, paddingRequired is 3 and "##" becomes "0007". For 12345 it
                    // is -1, the loop adds nothing, and the result is "12345".
                    int paddingRequired = 4 - pdfDocument.DocumentNumber.ToString().Length;
                    string padding = "";
                    for (int i = 0; i < paddingRequired; i++)
                    {
                        padding += "0";
                    }
                  
                    outputPDFFileName = outputPDFFileName.Replace("##", padding + pdfDocument.DocumentNumber.ToString());

                }

                if (runCommand.Contains("##"))
                {
                    int paddingRequired = 4 - pdfDocument.DocumentNumber.ToString().Length;
                    string padding = "";
                    for (int i = 0; i < paddingRequired; i++)
                    {
                        padding += "0";
                    }

                    runCommand = runCommand.Replace("##", padding + pdfDocument.DocumentNumber.ToString());

                }

                foreach (string tag in page.PageTags)
                {
                    // Only the text between the first and second colon is used: "Name:Smith" fills
                    // #Name# with "Smith", and "a:b:c" fills #a# with "b". A tag without a colon
                    // is ignored.
                    string[] parts = tag.Split(':');
                    if (parts.Length > 1)
                    {
                        outputPDFFileName = outputPDFFileName.Replace("#" + parts[0] + "#", parts[1]);
                        // The command receives the value with the CommandArgumentText characters
                        // removed, while the file name receives it unchanged.
                        runCommand = runCommand.Replace("#" + parts[0] + "#", CommandArgumentText(parts[1]));
                    }
                }

                if (_tags.Contains("#PDF#") && page.PageTags.Count > 0)
                {
                    // The name recorded is the one resolved up to this page. It goes first in this
                    // page's tags, and through DocumentTags it ends up in the tag file.
                    page.PageTags.Insert(0, "PDFName:" + outputPDFFileName);
                }

            }

            pdfDocument.RunCommand = runCommand;
            pdfDocument.PDFFileName = outputPDFFileName;

            return pdfDocument;
        }

        /// <summary>
        /// Loads the PDF and extracts every page's text to collect tags and start markers. It
        /// splits the pages into consecutive ranges at marker pages, then builds one PdfDocument
        /// per range, numbered and resolved through ProcessPDFProperties. With "discard", ranges
        /// containing no marker page are dropped.
        /// </summary>
        public static List<PdfDocument> ProcessPDFDocument(string fileName)
        {
            List<PdfDocument> documents = new List<PdfDocument>();
            org.apache.pdfbox.pdmodel.PDDocument document = null;
            try
            {


                document = org.apache.pdfbox.pdmodel.PDDocument.load(fileName);

                org.apache.pdfbox.util.PDFTextStripper textStripper = new org.apache.pdfbox.util.PDFTextStripper();

                // Pages are numbered from 1 to this count inclusive.
                _pdfEndPage = document.getNumberOfPages();

                int startOfDocument = 1;
                // Starts at 1 and advances once per page, so during the loop it equals pageNum,
                // and firstPageOffset - 1 is the previous page.
                int firstPageOffset = 1;
                bool markerFoundInDocument = false;
                //sequential order of document range <first page of document><last page of document>

                Dictionary<int, int> sequentialDocumentRanges = new Dictionary<int, int>();
                //sequential list of pdfpages and associated information       
                Dictionary<int, PdfPage> sequentialPagesTags = new Dictionary<int, PdfPage>();

                for (int pageNum = 1; pageNum < _pdfEndPage + 1; pageNum++)
                {
                    textStripper.setStartPage(pageNum);
                    textStripper.setEndPage(pageNum);


                    PdfPage pdfPage = new PdfPage();
                    pdfPage.PageNumber = pageNum;


                    // Text of this single page, which is split into lines below.
                    string pageText = textStripper.getText(document);
                    string[] linesOfText = pageText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);


                    foreach (string l in linesOfText)
                    {
                        // Tags are parsed only when "~~" is among the tag specs.
                        if (_tags.Contains("~~"))
                        {
                            if (l.Contains("~~"))
                            {

                                int i = l.IndexOf("~~");


                                // Takes everything from the first "~~", drops "~~!:", and splits
                                // on "~~@". For example, "~~!:~~@[Name:Smith]~~@[Id:7]" yields
                                // "[Name:Smith]" and "[Id:7]", which the loop below strips to
                                // "Name:Smith" and "Id:7".
                                string[] pageTags = l.Substring(i).Replace("~~!:", "").Split(new string[] { "~~@" }, StringSplitOptions.RemoveEmptyEntries);
                                // we can't tell what's in the text of each page so let's get all tags

                                foreach (string tg in pageTags)
                                {
                                    string tag = tg;
                                    tag = tag.Replace("[", "");
                                    tag = tag.Replace("]", "");
                                    tag = tag.Replace("~~", "");
                                    pdfPage.PageTags.Add(tag);
                                }

                            }
                        }


                        // A marker counts only at the start of a line, and only in "auto ~~" mode.
                        if (l.StartsWith("~~!:~~") && _autoStartNewPageOnMarker)
                        {
                            pdfPage.PageMarkerIncluded = true;
                            // A marker on page 1 starts no new range, because no pages come before
                            // it.
                            if (firstPageOffset != 1)
                            {
                                markerFoundInDocument = true;
                            }
                        }

                    }



                    sequentialPagesTags.Add(pageNum, pdfPage);


                    // With 5 pages and markers on pages 1 and 3, page 3 closes range 1..2 and the
                    // next range begins at 3.
                    if (markerFoundInDocument)
                    {
                        sequentialDocumentRanges.Add(startOfDocument, firstPageOffset - 1);
                        startOfDocument = pageNum;
                        markerFoundInDocument = false;
                    }

                    firstPageOffset++;
                }

                // The last range always runs to the final page. In the example above it is 3..5,
                // and with no markers it is 1..N. An input with no pages yields range 1..0, which
                // becomes a document with no pages.
                if (sequentialDocumentRanges.Count == 0)
                {
                    sequentialDocumentRanges.Add(1, firstPageOffset - 1);
                }
                else
                {
                    sequentialDocumentRanges.Add(startOfDocument, firstPageOffset - 1);
                }
                // docNumber advances only for kept documents, so kept documents are numbered 1, 2,
                // 3 with no gaps.
                int docNumber = 1;
                foreach (KeyValuePair<int, int> kv in sequentialDocumentRanges)
                {

                    bool startDocumentContainsMarker = false;
                    PdfDocument pdfDocument = new PdfDocument();
                    pdfDocument.DocumentStartPage = kv.Key;
                    pdfDocument.DocumentEndPage = kv.Value;
                    pdfDocument.DocumentNumber = docNumber;
                    for (int i = pdfDocument.DocumentStartPage; i < pdfDocument.DocumentEndPage + 1; i++)
                    {
                        if (sequentialPagesTags[i].PageMarkerIncluded)
                        {
                            startDocumentContainsMarker = true;
                        }

                        pdfDocument.Pages.Add(sequentialPagesTags[i]);
                    }

                    pdfDocument = ProcessPDFProperties(pdfDocument);


                    // With discard, pages before the first marker are dropped, such as 1..2 when
                    // the first marker is on page 3. If no page has a marker, every page is
                    // dropped.
                    if (startDocumentContainsMarker || _discardExtraPagesAtBeginning == false)
                    {
                        documents.Add(pdfDocument);
                        docNumber++;
                    }


                }
            }
            finally
            {
                if (document != null)
                {
                    // The loaded document is closed even when text extraction throws.
                    document.close();
                }


            }

            return documents;

        }


        /// <summary>
        /// Adds each line of the tag file to _tags in upper case and skips lines already present in
        /// that form. "#pdf#" therefore matches "#PDF#", "~~" is unchanged, and a blank line is
        /// added once as an empty entry.
        /// </summary>
        public static void ReadTagFile()
        {
            string line;
            // Read the file line by line.
            System.IO.StreamReader file = new System.IO.StreamReader(_tagFile);
            line = file.ReadLine();
            if (line != null && !_tags.Contains(line.ToUpper()))
            {
                _tags.Add(line.ToUpper());
            }
            while (line != null)
            {

                line = file.ReadLine();
                if (line != null)
                {
                    if (!_tags.Contains(line.ToUpper()))
                    {
                        _tags.Add(line.ToUpper());
                    }
                }
            }

            file.Close();
        }


        /// <summary>
        /// Removes every listed character and keeps the rest in order: "a&amp;b|c" becomes "abc".
        /// </summary>
        private static string CommandArgumentText(string value)
        {
            char[] commandSeparators = { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' };
            return string.Concat(value.Split(commandSeparators));
        }

        /// <summary>
        /// Runs the command through "cmd /c" and returns its standard output. Output is read to the
        /// end before WaitForExit, and standard error is not redirected, so it goes to the console.
        /// </summary>
        public static string CommandLineExecution(string command)
        {
            ProcessStartInfo ProcessInfo;

            ProcessInfo = new ProcessStartInfo("cmd", "/c " + command);
            ProcessInfo.RedirectStandardOutput = true;
            ProcessInfo.UseShellExecute = false;
            ProcessInfo.CreateNoWindow = true;

            using (Process process = new Process())
            {
                process.StartInfo = ProcessInfo;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

    }


}
