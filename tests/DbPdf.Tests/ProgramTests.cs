/*
 * These tests run the built DbPdf program as a separate dotnet process against PDFs generated in a
 * temporary folder, then check the files it writes and its standard output. Each test builds
 * in.pdf with MakePdf from arrays of page lines, calls Run with command-line arguments, and reads
 * the results back through OutputFiles, ReadPdf and ReadTags. xUnit creates a new class instance
 * for each test, so every test gets its own folder and its own copy of the sample pages.
 */
namespace DbPdf.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    using UglyToad.PdfPig;
    using UglyToad.PdfPig.Core;
    using UglyToad.PdfPig.Fonts.Standard14Fonts;
    using UglyToad.PdfPig.Writer;
    using Xunit;

    public class ProgramTests
    {
        /// <summary>
        /// Pages 2, 5 and 6 begin with a "~~" marker line carrying Name and Acct fields, so
        /// splitting on "~~" yields the cover, pages 2-4, page 5 and page 6.
        /// </summary>
        private readonly string[][] _coverAnnBobCy =
        {
            new[] { "Cover page" },
            new[] { "~~!:~~@Name:Ann~~@Acct:41", "Statement for Ann" },
            new[] { "Ann page two" },
            new[] { "Ann page three" },
            new[] { "~~!:~~@Name:Bob~~@Acct:52", "Statement for Bob" },
            new[] { "~~!:~~@Name:Cy~~@Acct:63", "Statement for Cy" },
        };

        private readonly string _folder = Directory.CreateTempSubdirectory("dbpdf").FullName;

        private void MakePdf(string[][] pages)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string[] lines in pages)
            {
                var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines go down the page 20 points apart from y=750, so the first line sits at
                    // 750 and the second at 730, keeping each on its own extracted line.
                    page.AddText(lines[i], 12, new PdfPoint(50, 750 - 20 * i), font);
                }
            }
            File.WriteAllBytes(Path.Combine(_folder, "in.pdf"), builder.Build());
        }

        private string Run(params string[] args)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "cmd")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName("a/b/") would give
                // "a/b", so trimming first makes each pass climb one level.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DbPdf.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            // The ':' separator is the Unix PATH form; putting stubs first makes any command the
            // program launches resolve to the stub scripts before system ones.
            info.Environment["PATH"] = Path.Combine(root, "stubs") + ":" + info.Environment["PATH"];
            using (var process = Process.Start(info))
            {
                // Stdout is read to the end before waiting, so a full output pipe cannot stall the
                // child process; stderr is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string[] OutputFiles(string pattern)
        {
            // Relative, sorted paths let assertions compare a fixed list; the expected values use
            // '/' separators.
            return Directory.GetFiles(_folder, pattern, SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(_folder, f)).OrderBy(f => f).ToArray();
        }

        private (int Pages, string FirstPageText) ReadPdf(string name)
        {
            using (var document = PdfDocument.Open(Path.Combine(_folder, name)))
            {
                return (document.NumberOfPages, document.GetPage(1).Text);
            }
        }

        private string[] ReadTags(string name)
        {
            return File.ReadAllLines(Path.Combine(_folder, name));
        }

        [Fact]
        public void AutoSplitsAtEachMarkerIntoNumberedDocuments()
        {
            MakePdf(_coverAnnBobCy);
            // "##" becomes a four-digit document number, and #SPG#/#EPG# become the first and last
            // page of each document.
            Run("--in=in.pdf", "--out=out/sub/##_#SPG#-#EPG#.pdf", "auto", "~~");

            Assert.Equal(new[] { "in.pdf", "out/sub/0001_1-1.pdf", "out/sub/0002_2-4.pdf", "out/sub/0003_5-5.pdf", "out/sub/0004_6-6.pdf" }, OutputFiles("*"));
            Assert.Equal((1, "Cover page"), ReadPdf("out/sub/0001_1-1.pdf"));
            Assert.Equal(3, ReadPdf("out/sub/0002_2-4.pdf").Pages);
            Assert.StartsWith("~~!:~~@Name:Bob", ReadPdf("out/sub/0003_5-5.pdf").FirstPageText);
            Assert.StartsWith("~~!:~~@Name:Cy", ReadPdf("out/sub/0004_6-6.pdf").FirstPageText);
        }

        [Fact]
        public void WithoutAutoAllPagesMakeOneDocument()
        {
            MakePdf(_coverAnnBobCy);
            // Without "auto", all six pages form document 1, and #DOC# appears unpadded.
            Run("--in=in.pdf", "--out=out/#DOC#_#EPG#.pdf");

            Assert.Equal(new[] { "out/1_6.pdf" }, OutputFiles("out/*"));
            Assert.Equal(6, ReadPdf("out/1_6.pdf").Pages);
        }

        [Fact]
        public void PageTagsNameTheOutputAndFillTheTagFile()
        {
            // A second marker inside Ann's document is expected to append another PDFName line and
            // Ref:9 to her tag file. The cover has no tags, so no 0001 tag file is expected even
            // though four PDFs are written.
            _coverAnnBobCy[3] = new[] { "Ann page three", "see ~~@Ref:9" };
            MakePdf(_coverAnnBobCy);
            Run("--in=in.pdf", "--out=out/##_#Name#.pdf", "--tag=~~", "--tag=#PDF#", "auto", "~~");

            Assert.Equal(new[] { "out/0002_Ann.tag", "out/0003_Bob.tag", "out/0004_Cy.tag" }, OutputFiles("*.tag"));
            Assert.Equal(new[] { "PDFName:out/0002_Ann.pdf", "Name:Ann", "Acct:41", "PDFName:out/0002_Ann.pdf", "Ref:9" }, ReadTags("out/0002_Ann.tag"));
            Assert.Equal(new[] { "PDFName:out/0004_Cy.pdf", "Name:Cy", "Acct:63" }, ReadTags("out/0004_Cy.tag"));
            Assert.Equal(4, OutputFiles("out/*.pdf").Length);
        }

        [Fact]
        public void TagsAreReadFromTheTagsFile()
        {
            MakePdf(_coverAnnBobCy);
            // The test expects the lower-case "#pdf#" entry to still produce PDFName lines.
            File.WriteAllLines(Path.Combine(_folder, "tags.txt"), new[] { "~~", "#pdf#" });
            Run("--in=in.pdf", "--out=#Acct#.pdf", "--tags=tags.txt", "auto", "~~");

            Assert.Equal(new[] { "PDFName:52.pdf", "Name:Bob", "Acct:52" }, ReadTags("52.tag"));
        }

        [Fact]
        public void DiscardDropsThePagesBeforeTheFirstMarker()
        {
            MakePdf(_coverAnnBobCy);
            // With "discard", the cover is dropped, and numbering starts at 0001 with Ann's pages.
            Run("--in=in.pdf", "--out=out/##_#SPG#.pdf", "discard", "auto", "~~");

            Assert.Equal(new[] { "out/0001_2.pdf", "out/0002_5.pdf", "out/0003_6.pdf" }, OutputFiles("out/*"));
        }

        [Fact]
        public void RunExecutesTheCommandPerDocument()
        {
            MakePdf(new[]
            {
                new[] { "~~!:~~@Name:Ann~~@Acct:41>x", "Statement for Ann" },
                new[] { "Ann page two" },
                new[] { "~~!:~~@Name:Bob~~@Acct:52&x", "Statement for Bob" },
            });
            // The expected output shows the '>' and '&' in the Acct values absent from the echoed
            // text, for example 41>x echoed as 41x.
            string output = Run("--in=in.pdf", "--out=out/##-#Name#.pdf", "--tag=~~", "--run=echo #DOC# #Acct# #SPG#-#EPG# #TAG#", "auto", "~~");

            Assert.Equal(new[] { "1 41x 1-2 out/0001-Ann.tag", "2 52x 3-3 out/0002-Bob.tag" }, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ErrorsAreReported()
        {
            // Three failure paths are covered: an option without a value, a tags file that does
            // not exist, and an input PDF that does not exist.
            Assert.StartsWith("Error processing command line options - ", Run("--in"));
            Assert.StartsWith("Error processing command line options - Could not find file", Run("--in=in.pdf", "--tags=missing.txt"));
            Assert.StartsWith("Error processing PDF document - ", Run("--in=missing.pdf", "--out=out.pdf"));
        }
    }
}
