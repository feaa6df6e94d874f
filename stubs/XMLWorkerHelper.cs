// Stand-in for XMLWorkerHelper of itextsharp.xmlworker, which no registry here serves. It keeps
// only the members CheckPdfCreation calls and hands the XHTML to the HtmlWorker parser of
// iTextSharp.LGPLv2.Core, adding each element it reads to the document; empty input adds nothing.
using System.IO;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;

namespace iTextSharp.tool.xml
{
    public class XMLWorkerHelper
    {
        public static XMLWorkerHelper GetInstance()
        {
            return new XMLWorkerHelper();
        }

        public void ParseXHtml(PdfWriter writer, Document doc, TextReader reader)
        {
            foreach (IElement element in HtmlWorker.ParseToList(reader, null))
                doc.Add(element);
        }
    }
}
