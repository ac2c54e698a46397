/*
 * Tests NiXPSBridge by calling its Main through ProgramRunner with an input and an output path, as
 * on the command line. The first test builds a minimal XPS package in a temporary zip with one
 * page holding one filled path. It expects exit code 1, an SVG that keeps the page size and the
 * path data, and the input file deleted. The second test passes a file that is not a package and
 * expects exit code 0, the input kept and no SVG written.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Tests
{
    public class NiXPSBridgeTests
    {
        /// <summary>
        /// In ZipArchiveMode.Create only one entry can be open for writing at a time, so each entry
        /// stream is disposed before the next CreateEntry.
        /// </summary>
        static void WritePart(ZipArchive zip, string name, string xml)
        {
            using (var stream = zip.CreateEntry(name).Open())
            {
                var bytes = Encoding.UTF8.GetBytes(xml);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Each part points to the next one: the root relationship targets /FixedDocSeq.fdseq,
        /// which references Documents/1/FixedDoc.fdoc, whose PageContent Source "Pages/1.fpage" is
        /// relative to that document's folder, so the page entry is Documents/1/Pages/1.fpage.
        /// </summary>
        static string WriteXps()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xps");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                WritePart(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/FixedDocSeq.fdseq\" Id=\"R0\"/></Relationships>");
                WritePart(zip, "FixedDocSeq.fdseq", "<FixedDocumentSequence xmlns=\"http://schemas.microsoft.com/xps/2005/06\">"
                    + "<DocumentReference Source=\"Documents/1/FixedDoc.fdoc\"/></FixedDocumentSequence>");
                WritePart(zip, "Documents/1/FixedDoc.fdoc", "<FixedDocument xmlns=\"http://schemas.microsoft.com/xps/2005/06\">"
                    + "<PageContent Source=\"Pages/1.fpage\"/></FixedDocument>");
                WritePart(zip, "Documents/1/Pages/1.fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"816\" Height=\"1056\">"
                    + "<Path Data=\"M 10,10 L 200,10 200,80 Z\" Fill=\"#FF0000FF\"/></FixedPage>");
            }
            // The zip is disposed before the path is returned, so the archive is complete on disk
            // when Main opens it.
            return path;
        }

        [Fact]
        public void ConvertsTheFirstPageToSvgAndDeletesTheInput()
        {
            string input = WriteXps();
            // The output path is the input path with the .xps extension replaced by .svg.
            string output = Path.ChangeExtension(input, ".svg");

            Assert.Equal(1, ProgramRunner.RunMain("NiPIXBridge.Program, NiXPSBridge", input, output));

            string svg = File.ReadAllText(output);
            // The page's Width and Height and the Path's Data should appear unchanged as the SVG
            // width, height and d attributes.
            Assert.Contains("width=\"816\" height=\"1056\"", svg);
            Assert.Contains("d=\"M 10,10 L 200,10 200,80 Z\"", svg);
            // After a successful conversion the program deletes its input.
            Assert.False(File.Exists(input));
            File.Delete(output);
        }

        [Fact]
        public void InputThatIsNotXpsIsKeptAndExitsWithZero()
        {
            // GetTempFileName creates the file, and its text is not a zip archive.
            string input = Path.GetTempFileName();
            File.WriteAllText(input, "not a package");
            string output = Path.ChangeExtension(input, ".svg");

            Assert.Equal(0, ProgramRunner.RunMain("NiPIXBridge.Program, NiXPSBridge", input, output));

            Assert.True(File.Exists(input));
            Assert.False(File.Exists(output));
            File.Delete(input);
        }
    }
}
