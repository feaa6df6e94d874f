/*
 * Renders the cheques of the selected batches as PDF files, stores them as notes on the record the
 * plugin runs on, and writes the note ids back to that record. createinChk queries the active
 * cheque headers with their vendor names. For each header, CreateChkHeader writes the cheque face,
 * with date, payee, amount in figures and in words from changeToWords, and CreateChklineItems
 * fills the stub tables one item at a time. The first 12 line items of a header go on the main
 * page, and any further items spill into a second document of extra stub pages. The
 * number-to-words helpers recurse over digit groups and swallow their own errors.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InvoicePrint.Plugin
{
    /// <summary>
    /// Has no fields, so every method works only on its arguments and one instance can serve any
    /// number of calls.
    /// </summary>
    class CheckPdfCreation
    {

        /// <summary>
        /// Builds the cheque PDF and, when any header has more than 12 line items, an extra-stubs
        /// PDF, then attaches both as notes to context.PrimaryEntityId. checkSelectBatchId is a
        /// comma-separated list of batch ids: only the first is read for the bank account, while
        /// all of them filter the headers. Service runs the two RetrieveMultiple queries, and
        /// service does the Retrieve, Create and Update calls. targetEntity must hold gr_name,
        /// which names both files.
        /// </summary>
        public void createinChk(IOrganizationService Service,string checkSelectBatchId, Entity targetEntity, IPluginExecutionContext context, IOrganizationService service, ITracingService traceing)
        {

            // new Guid throws on a malformed or empty first id, before any document is opened.
            // Only gr_bankaccount is read here, and CreateChklineItems prints it on the totals
            // rows.
            Entity chkBatchEnt = service.Retrieve("gr_apcheckselectbatch", new Guid(checkSelectBatchId.Split(',')[0]), new ColumnSet(new string[] { "gr_bankaccount" }));
            // Set once any header has written an extra stub page; it decides whether the second
            // document is closed and saved as a note.
            bool isExtraTable = false;
            MemoryStream fs = new MemoryStream();
            // Letter page with a left margin of -30 points, which starts content 30 points past
            // the left page edge, a 58-point top margin and no right or bottom margin.
            Document chkDocument = new Document(PageSize.Letter, -30, 0, 58, 0);

        

            StringReader reader = new StringReader("");
            PdfWriter chkWriter = PdfWriter.GetInstance(chkDocument, fs);
            chkDocument.Open();

            // Second, independent document for stub rows past a header's first 12 items. It is
            // opened now, but it is closed and stored only when isExtraTable is set.
            MemoryStream fsExtra = new MemoryStream();
            Document chkDocumentExtra = new Document(PageSize.Letter, -30, 0, 58, 0);

            StringReader readerExtra = new StringReader("");
            PdfWriter chkWriterExtra = PdfWriter.GetInstance(chkDocumentExtra, fsExtra);
            chkDocumentExtra.Open();

            

            // Headers are filtered to the listed batches and statecode 0. The inner join to the
            // vendor drops headers without a matching vendor and gives each result the alias
            // apchkven.gr_vendorname, which both page builders read.
            QueryExpression queryChkHeader = new QueryExpression("gr_apcheckselectheader");
            queryChkHeader.ColumnSet = new ColumnSet(new string[] { "gr_vendorid", "gr_vendorcheckamount", "gr_entrydate" });
            var chkHeaderId = new List<Guid>();
            // Every segment is parsed as a Guid, so an empty segment, as from a trailing comma,
            // makes new Guid throw.
            foreach (string id in checkSelectBatchId.Split(','))
            {
                traceing.Trace(id);
                chkHeaderId.Add(new Guid(id));
            }
            queryChkHeader.Criteria.AddCondition(new ConditionExpression("gr_apselectbatchid", ConditionOperator.In, chkHeaderId));
            queryChkHeader.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            LinkEntity vendLink = new LinkEntity
            {
                LinkFromEntityName = "gr_apcheckselectheader",
                LinkFromAttributeName = "gr_vendorid",
                LinkToEntityName = "gr_apvendor",
                LinkToAttributeName = "gr_apvendorid",
                JoinOperator = JoinOperator.Inner,
                Columns = new ColumnSet(new string[] { "gr_vendorname" }),
                EntityAlias = "apchkven"
            };

            queryChkHeader.LinkEntities.Add(vendLink);
            EntityCollection chkHeaderCol = Service.RetrieveMultiple(queryChkHeader);
            // iText throws when a document with no content is closed, so a batch without a
            // printable cheque ends here and gets no note.
            if (chkHeaderCol.Entities.Count == 0)
                return;
            // Each header gets one main page: the cheque face followed by two copies of its stub
            // block, plus pages in the extra document when it has more than 12 items.
            foreach (Entity selectHeaderEnt in chkHeaderCol.Entities)
            {
                // Writes the cheque face into chkDocument before the stub tables are added, so the
                // face sits at the top of the page. The same document instance comes back.
                chkDocument = CreateChkHeader(selectHeaderEnt, chkDocument);
                traceing.Trace("chkDocument Initialization");
                var fontLine = FontFactory.GetFont("Verdana", 10, Font.BOLD);
                // Bold strip with the date and vendor, placed above each copy of the stub table.
                // The widths 300:500:1000 are relative, so the date takes one sixth of the row.
                PdfPTable chkHdrTbl = new PdfPTable(3);
                float[] widthstable = new float[] { 300f, 500f, 1000f };
                chkHdrTbl.SetWidths(widthstable);
                var dt = (selectHeaderEnt.Attributes.Contains("gr_entrydate")) ? ((DateTime)selectHeaderEnt["gr_entrydate"]).ToShortDateString() : string.Empty;
                PdfPCell cell = new PdfPCell(new Phrase("       " + dt, fontLine));
                cell.HorizontalAlignment = Element.ALIGN_LEFT;
                cell.Border = 0;
                chkHdrTbl.AddCell(cell);

                cell = new PdfPCell(new Phrase("   " + selectHeaderEnt.GetAttributeValue<AliasedValue>("apchkven.gr_vendorname").Value.ToString(), fontLine));
                cell.HorizontalAlignment = Element.ALIGN_LEFT;
                cell.Border = 0;
                chkHdrTbl.AddCell(cell);

                cell = new PdfPCell(new Phrase("   "));
                cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                cell.Border = 0;
                chkHdrTbl.AddCell(cell);

                // One empty 15-point row spanning all three columns, used as the gap between the
                // two stub copies.
                PdfPTable chkStaticTable = new PdfPTable(3);

                float[] widthStaticTable = new float[] { 300f, 500f, 1000f };
                chkStaticTable.SetWidths(widthStaticTable);

                cell = new PdfPCell(new Phrase("       "));
                cell.HorizontalAlignment = Element.ALIGN_LEFT;
                cell.Border = 0;
                cell.Colspan = 3;
                cell.FixedHeight = 15f;
                chkStaticTable.AddCell(cell);

                // Reads only active line items whose gr_transactionidid is this header. The inner
                // join to the transaction header drops items with no voucher match and supplies
                // apth.gr_transactionmode for the Type column.
                QueryExpression queryChkLineItem = new QueryExpression("gr_apselectlineitem"); 
                queryChkLineItem.ColumnSet = new ColumnSet(new string[] { "gr_originalamount", "gr_paymentamount", "gr_writeoffamont","gr_discountamount"});
                queryChkLineItem.Criteria.AddCondition("gr_transactionidid", ConditionOperator.Equal, selectHeaderEnt.Id);
                queryChkLineItem.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                 
                LinkEntity chkTransaction = new LinkEntity
                {
                    LinkFromEntityName = "gr_apselectlineitem",
                    LinkFromAttributeName = "gr_voucherid",
                    LinkToEntityName = "gr_aptransactionheader",
                    LinkToAttributeName = "gr_aptransactionheaderid",
                    JoinOperator = JoinOperator.Inner,
                    Columns = new ColumnSet(new string[] { "gr_transactionmode" }),
                    EntityAlias = "apth"
                    
                };

                queryChkLineItem.LinkEntities.Add(chkTransaction);

                EntityCollection chkLineItemCol = Service.RetrieveMultiple(queryChkLineItem);
                // count numbers the items across both tables. isEnd marks the last item, so its
                // call adds the totals rows. isStart asks for a column-title row, and it is true
                // for the first main item and for the first item of each extra table.
                int count = 0;
                bool isEnd = false;
                bool isStart = true;
                PdfPTable chkLiTable = new PdfPTable(7);
                float[] widthChkLiTable = new float[] { 250f, 200f, 250f, 500f, 500f, 300f, 300f };
                chkLiTable.SetWidths(widthChkLiTable);

                PdfPTable chkLiTableExtra = new PdfPTable(7);
                float[] widthChkLiTableExtra = new float[] { 250f, 200f, 250f, 500f, 500f, 300f, 300f };
                chkLiTableExtra.SetWidths(widthChkLiTableExtra);

                // Number of items the current extra table takes before it is flushed to its own
                // page.
                int totalChkExtraCount = 38;

                int chkCountExtra = 0;

                bool isExtraPage = false;


                // Items are handled in the order RetrieveMultiple returns them, because the query
                // sets no sort order.
                foreach (Entity chkLineItemEnt in chkLineItemCol.Entities)
                {
                    traceing.Trace("Line Items");

                    // Items 0 to 11 go to the main stub. Example with 14 items: items 0-11 fill
                    // chkLiTable, item 12 opens chkLiTableExtra with a title row, and item 13,
                    // being last, adds the totals there. In that case the main stub shows no check
                    // amount.
                    if (count < 12)
                    {
                        if (count == chkLineItemCol.Entities.Count - 1)
                            isEnd = true;

                        chkLiTable = CreateChklineItems(selectHeaderEnt, chkLineItemEnt, chkDocument, isEnd, isStart, chkLiTable, chkBatchEnt);
                        isStart = false;
                        // Resetting here makes the first overflow item open the extra table with
                        // its own column titles.
                        if (count == 11)
                            isStart = true;
                        count++;
                    }
                    else
                    {
                        traceing.Trace("Extra Line Items");

                        isExtraPage = true;

                        if (count == chkLineItemCol.Entities.Count - 1)
                            isEnd = true;

                        // While the current extra table holds fewer than 38 items, the row is
                        // appended. Otherwise the full table is written out and a new one is
                        // started with this item.
                        if (chkCountExtra < totalChkExtraCount)
                        {
                            traceing.Trace("Entered");

                            chkLiTableExtra = CreateChklineItems(selectHeaderEnt, chkLineItemEnt, chkDocumentExtra, isEnd, isStart, chkLiTableExtra, chkBatchEnt);
                            chkCountExtra++;
                        }
                        else
                        {
                            // Writes the full extra table in the main page's layout (strip, stub,
                            // gap, strip, stub), then moves to a new page. chkCountExtra goes back
                            // to 0 and is not incremented for the item that starts the new table.
                            chkDocumentExtra.Add(chkHdrTbl);
                            chkDocumentExtra.Add(chkLiTableExtra);
                            chkDocumentExtra.Add(chkStaticTable);
                            chkDocumentExtra.Add(chkHdrTbl);
                            chkDocumentExtra.Add(chkLiTableExtra);
                            chkDocumentExtra.NewPage();
                            chkCountExtra = 0;
                            // Fresh 7-column table with the same relative widths for the next
                            // extra page.
                            chkLiTableExtra = new PdfPTable(7);
                            chkLiTableExtra.SetWidths(widthChkLiTableExtra);
                            isStart = true;
                            chkLiTableExtra = CreateChklineItems(selectHeaderEnt, chkLineItemEnt, chkDocumentExtra, isEnd, isStart, chkLiTableExtra, chkBatchEnt);
                        }

                        // Cleared after every overflow item, so only the first row of each extra
                        // table gets titles.
                        isStart = false;

                        count++;
                    }


                }

                // Pads the main stub to at least 15 rows with empty 12-point rows, so the stub
                // block keeps a minimum height. Each item adds two rows, the title row adds one
                // and the totals add three. Example: 3 items as the whole list give 1 + 6 + 3 = 10
                // rows, so 5 blank rows are added.
                if (chkLiTable.Rows.Count < 15)
                {
                    int rowCount = 15 - chkLiTable.Rows.Count;
                    for (int i = 0; i < rowCount; i++)
                    {
                        PdfPCell cell1 = new PdfPCell(new Phrase(""));
                        cell1.FixedHeight = 12f;
                        cell1.Border = 0;
                        cell1.Colspan = 7;
                        chkLiTable.AddCell(cell1);
                    }

                }

                // The strip and the stub table are each added twice with the gap between them,
                // which prints two identical stub copies under the cheque face.
                chkDocument.Add(chkHdrTbl);
                chkDocument.Add(chkLiTable);
                chkDocument.Add(chkStaticTable);
                chkDocument.Add(chkHdrTbl);
                chkDocument.Add(chkLiTable);

                // Starts a new page, so the next header's cheque begins on a fresh page.
                chkDocument.NewPage();

                traceing.Trace("new Page Added");

                // Reached only by headers with more than 12 items. The last, partly filled extra
                // table is padded to 40 rows. Example: 2 overflow items, the first titled and the
                // last with totals, give 1 + 4 + 3 = 8 rows, so 32 blank rows are added.
                if (isExtraPage)
                {
                    traceing.Trace(isExtraPage.ToString());
                    if (chkLiTableExtra.Rows.Count < 40)
                    {
                        int rowCount = 40 - chkLiTableExtra.Rows.Count;
                        for (int i = 0; i < rowCount; i++)
                        {
                            PdfPCell cell1 = new PdfPCell(new Phrase(""));
                            cell1.FixedHeight = 12f;
                            cell1.Border = 0;
                            cell1.Colspan = 7;
                            chkLiTableExtra.AddCell(cell1);
                        }
                    }
                    // Records that the extra document has content, so it is closed and saved after
                    // the loop.
                    isExtraTable = true;
                    chkDocumentExtra.Add(chkHdrTbl);
                    chkDocumentExtra.Add(chkLiTableExtra);
                    chkDocumentExtra.Add(chkStaticTable);
                    chkDocumentExtra.Add(chkHdrTbl);
                    chkDocumentExtra.Add(chkLiTableExtra);

                    chkDocumentExtra.NewPage();
                }

            }
            XMLWorkerHelper.GetInstance().ParseXHtml(chkWriter, chkDocument, reader);

            // Close completes the PDF in fs. Because of the early return above, at least one
            // cheque page has been added by this point.
            chkDocument.Close();

            traceing.Trace("Chk Document Completed");

            var annotation = new Entity("annotation");
            // Reading gr_name with the indexer throws if the attribute is absent, after both PDFs
            // are already built.
            annotation["filename"] = targetEntity["gr_name"] + ".pdf";
            annotation["mimetype"] = "application/pdf";

            traceing.Trace("beofore");

            // The bytes are read after Close, which works because MemoryStream.ToArray still
            // returns the contents of a closed stream.
            Byte[] bytes = fs.ToArray();

            traceing.Trace("after");


            // The note stores the PDF bytes as a Base64 string in documentbody.
            annotation["documentbody"] = Convert.ToBase64String(bytes);
            annotation["subject"] = targetEntity["gr_name"] + ".pdf";
            // The note is attached to the record the plugin runs on, which is also the record
            // updated at the end.
            annotation["objectid"] = new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId);
            Guid noteId = service.Create(annotation);

            // Stays Guid.Empty unless the extra note is created. This value selects the one-id or
            // two-id form of gr_attachmentid.
            var noteId1 = Guid.Empty;

            if (isExtraTable)
            {
                // The extra document is closed only on this path, once it has content.
                XMLWorkerHelper.GetInstance().ParseXHtml(chkWriterExtra, chkDocumentExtra, readerExtra);
                chkDocumentExtra.Close();


                annotation = new Entity("annotation");
                annotation["filename"] = targetEntity["gr_name"] + "_ExtraStubs.pdf";
                annotation["mimetype"] = "application/pdf";
                bytes = fsExtra.ToArray();
                annotation["documentbody"] = Convert.ToBase64String(bytes);
                annotation["subject"] = targetEntity["gr_name"] + "_ExtraStubs.pdf";
                annotation["objectid"] = new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId);
                noteId1 = service.Create(annotation);
            }

            // A new Entity carrying only the id and gr_attachmentid, so Update writes just that
            // one field. With two notes the value is the main note id, a comma, then the
            // extra-stubs note id.
            Entity checkSelectBatch = new Entity(context.PrimaryEntityName);
            checkSelectBatch.Id = context.PrimaryEntityId;
            if(noteId1 != Guid.Empty)
                checkSelectBatch["gr_attachmentid"] = noteId.ToString() + "," + noteId1.ToString();
            else
                checkSelectBatch["gr_attachmentid"] = noteId.ToString();
            // Runs only after both Create calls have returned, so gr_attachmentid holds only ids
            // of notes that exist.
            service.Update(checkSelectBatch);

        }

        /// <summary>
        /// Writes the cheque face as one 2-column table, relative widths 1600:400, into document
        /// and returns that same document. Rows from the top: a blank cell and the entry date in a
        /// 38-point cell; the indented payee and the amount as "**" plus figures; the amount in
        /// words across both columns; the payee again in a 135-point cell. These fixed heights set
        /// where each field lands and push the stub tables down.
        /// </summary>
        private static Document  CreateChkHeader(Entity selectHeaderEnt, Document document)
        {
            PdfPTable tableChk = new PdfPTable(2);
            var fontLine = FontFactory.GetFont("Verdana", 10, Font.NORMAL);

            float[] widthstable = new float[] { 1600, 400f };

            tableChk.SetWidths(widthstable);

            PdfPCell cell = new PdfPCell(new Phrase(" "));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            tableChk.AddCell(cell);

            // A missing gr_entrydate prints as an empty cell. Otherwise the current culture's
            // short date pattern is used.
            string entryDate = (selectHeaderEnt.Attributes.Contains("gr_entrydate")) ? ((DateTime)selectHeaderEnt["gr_entrydate"]).ToShortDateString() : string.Empty;
            cell = new PdfPCell(new Phrase(entryDate, fontLine));
            cell.FixedHeight = 38f;
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.VerticalAlignment = Element.ALIGN_TOP;
            cell.Border = 0;
            tableChk.AddCell(cell);

            // GetAttributeValue returns null when the aliased vendor name is absent, so .Value
            // then throws.
            cell = new PdfPCell(new Phrase("                 " + selectHeaderEnt.GetAttributeValue<AliasedValue>("apchkven.gr_vendorname").Value.ToString(), fontLine));
            cell.FixedHeight = 23f;
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Border = 0;
            tableChk.AddCell(cell);

            // Format F gives fixed-point digits in the current culture. The same string feeds
            // changeToWords, which splits only on a '.'. A missing amount leaves the figure empty
            // and the words blank.
            string chkAmount = (selectHeaderEnt.Attributes.Contains("gr_vendorcheckamount")) ? ((Money)selectHeaderEnt["gr_vendorcheckamount"]).Value.ToString("F") : string.Empty;

            cell = new PdfPCell(new Phrase("**" + chkAmount, fontLine));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            tableChk.AddCell(cell);

            // Example: "1034.00" has zero cents, so it gives "One Thousand and Thirty Four"
            // followed by two spaces, and the asterisks are appended after that.
            string value = changeToWords(chkAmount);

            cell = new PdfPCell(new Phrase(value + "*******************************", fontLine));
            cell.FixedHeight = 23f;
            cell.Colspan = 2;
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Border = 0;
            tableChk.AddCell(cell);

            cell = new PdfPCell(new Phrase("            " + selectHeaderEnt.GetAttributeValue<AliasedValue>("apchkven.gr_vendorname").Value.ToString(), fontLine));
            cell.FixedHeight = 135f;
            cell.Colspan = 2;
            cell.HorizontalAlignment = Element.ALIGN_LEFT;
            cell.Border = 0;
            tableChk.AddCell(cell);

            document.Add(tableChk);

            return document;


        }

        /// <summary>
        /// Appends one line item to chkLITbl and returns the same table. Each call adds, in order:
        /// a bold title row when isStart is set, a 7-cell data row, an empty full-width spacer row,
        /// and, when isEnd is set, three rows (check amount, blank, bank account with the amount).
        /// createinChk counts these rows when it pads to 15 and 40 rows, so changes here affect
        /// that padding.
        /// </summary>
        private static PdfPTable CreateChklineItems(Entity selectHeaderEnt, Entity checklineItem, Document document, bool isEnd, bool isStart, PdfPTable chkLITbl, Entity chkBatchEnt)
        {
            PdfPCell cell;
            var fontLine = FontFactory.GetFont("Verdana", 10, Font.NORMAL);
            var fontLineBold = FontFactory.GetFont("Verdana", 10, Font.BOLD);

            if (isStart)
            {
                // The titles line up with the seven cells written below: date, type, reference,
                // three amounts, payment.
                string[] stubHeader = { "Date", "Type", " Reference", "Original Amount", "Discount Amount", "Write Off Amont", " Payment" };

                for (int i = 0; i < stubHeader.Length; i++)
                {
                    cell = new PdfPCell(new Phrase(stubHeader[i], fontLineBold));
                    cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    cell.Border = 0;
                    cell.FixedHeight = 15f;
                    chkLITbl.AddCell(cell);
                }
            }

            // The Date column shows the header's entry date, not a date from the line item, so
            // every row of one cheque shows the same date.
            string entryDate = (selectHeaderEnt.Attributes.Contains("gr_entrydate")) ? ((DateTime)selectHeaderEnt["gr_entrydate"]).ToShortDateString() : string.Empty;
            cell = new PdfPCell(new Phrase(entryDate, fontLine));
            cell.FixedHeight= 15f;
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);
            // GetAttributeValue returns null when the joined transaction mode is absent, so .Value
            // throws. The value 315950000 prints as Bill, 315950001 as Credit, and any other value
            // as blank.
            int tranType = ((OptionSetValue)checklineItem.GetAttributeValue<AliasedValue>("apth.gr_transactionmode").Value).Value;
            if (tranType == 315950000)
                cell = new PdfPCell(new Phrase("Bill", fontLine));
            else if (tranType == 315950001)
                cell = new PdfPCell(new Phrase("Credit", fontLine));
            else
                cell = new PdfPCell(new Phrase("    ", fontLine));

            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);

            // The Reference column is always written blank.
            cell = new PdfPCell(new Phrase("    ", fontLine));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);

            // Each amount is printed with format F and left blank when its attribute is absent.
            // The attribute names match the ones the query at the call site requests.
            string originalAmount = (checklineItem.Attributes.Contains("gr_originalamount")) ? ((Money)checklineItem["gr_originalamount"]).Value.ToString("F") : string.Empty;
            cell = new PdfPCell(new Phrase(originalAmount, fontLine));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);

            string discountAmount = (checklineItem.Attributes.Contains("gr_discountamount")) ? ((Money)checklineItem["gr_discountamount"]).Value.ToString("F") : string.Empty;
            cell = new PdfPCell(new Phrase(discountAmount, fontLine));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);

            string writeOffAmount = (checklineItem.Attributes.Contains("gr_writeoffamont")) ? ((Money)checklineItem["gr_writeoffamont"]).Value.ToString("F") : string.Empty;
            cell = new PdfPCell(new Phrase(writeOffAmount, fontLine));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);


            string payAmount = (checklineItem.Attributes.Contains("gr_paymentamount")) ? ((Money)checklineItem["gr_paymentamount"]).Value.ToString("F") : string.Empty;
            cell = new PdfPCell(new Phrase(payAmount, fontLine));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            chkLITbl.AddCell(cell);

            // Empty full-width cell that forms its own row after the data, so each item takes two
            // table rows.
            cell = new PdfPCell(new Phrase("", fontLine));
            cell.Colspan = 7;
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.Border = 0;
            chkLITbl.AddCell(cell);


            // Only the call for a header's last item adds the totals, so whichever table gets that
            // item, main or extra, carries them.
            if (isEnd)
            {
                string overallCHKAmount = (selectHeaderEnt.Attributes.Contains("gr_vendorcheckamount")) ? ((Money)selectHeaderEnt["gr_vendorcheckamount"]).Value.ToString("F") : string.Empty;

                cell = new PdfPCell(new Phrase("Check Amount", fontLine));
                cell.Colspan = 6;
                cell.HorizontalAlignment = Element.ALIGN_CENTER;
                cell.Border = 0;
                chkLITbl.AddCell(cell);

                cell = new PdfPCell(new Phrase(overallCHKAmount, fontLine));
                cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                cell.Border = 0;
                chkLITbl.AddCell(cell);

                // A blank row of seven cells separates the check amount from the bank account
                // line.
                for (int i = 0; i < 7; i++)
                {
                    cell = new PdfPCell(new Phrase("  "));
                    cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                    cell.Border = 0;
                    chkLITbl.AddCell(cell);

                }

                // Without a bank account on the batch, the label falls back to "Cash on hand".
                string bankAccount = (chkBatchEnt.Attributes.Contains("gr_bankaccount")) ? ((EntityReference)chkBatchEnt["gr_bankaccount"]).Name : "Cash on hand";

                cell = new PdfPCell(new Phrase(bankAccount, fontLineBold));
                cell.Colspan = 6;
                cell.HorizontalAlignment = Element.ALIGN_LEFT;
                cell.Border = 0;
                chkLITbl.AddCell(cell);

                cell = new PdfPCell(new Phrase(overallCHKAmount, fontLine));
                cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                cell.Border = 0;
                chkLITbl.AddCell(cell);
            }
            return chkLITbl;

        }

        /// <summary>
        /// Spells out the whole part and the cents of an amount string. Only a "." separator is
        /// recognised; without one the whole string is treated as the integer part. Any exception
        /// returns an empty string.
        /// </summary>
        private static string changeToWords(string numb)
        {
            string val = "";
            string wholeNo = numb;
            string points = "";
            string andStr = "";
            string pointStr = "";
            string endStr = "";
            try
            {
                int decimalPlace = numb.IndexOf(".");
                // decimalPlace > 0 excludes both a missing '.' and a '.' in the first position. In
                // those cases the whole string is passed on as the integer part.
                if (decimalPlace > 0)
                {
                    wholeNo = numb.Substring(0, decimalPlace);
                    points = numb.Substring(decimalPlace + 1);
                    // A nonzero fraction adds "point" and the cents in words. Example: "1234.50"
                    // gives "One Thousand Two Hundred Thirty Four point Fifty Cents ".
                    if (Convert.ToInt32(points) > 0)
                    {
                        pointStr = "point";
                        endStr = " " + translateWholeNumber(points) + " Cents";
                    }
                }
                // andStr stays empty, so every result has a trailing space. Example: "100.00" has
                // zero cents and gives "One Hundred" plus two spaces. An amount ending in '.'
                // makes Convert.ToInt32 of an empty string throw, so the result is an empty
                // string.
                val = String.Format("{0} {1}{2} {3}", translateWholeNumber(wholeNo).Trim(), pointStr, endStr, andStr);
            }
            catch
            {
            }
            return val;
        }

        /// <summary>
        /// Converts a string of digits to words based on its length. One or two digits are named
        /// directly. Longer strings split into a leading group of pos digits, followed by the place
        /// word, and the remainder, and both parts are translated recursively. Zero, negative and
        /// non-numeric input, or more than 10 digits, give an empty string. Exceptions are caught
        /// and leave an empty or partial result.
        /// </summary>
        private static string translateWholeNumber(string number)
        {
            string word = "";
            try
            {
                bool beginsZero = false;//tests for 0XX
                bool isDone = false;//test if already translated
                double dblAmt = (Convert.ToDouble(number));
                if (dblAmt > 0)
                {//test for zero or digit zero in a nuemric
                    beginsZero = number.StartsWith("0");

                    int numDigits = number.Length;
                    int pos = 0;//store digit grouping
                    string place = "";//digit grouping name:hundres,thousand,etc...
                    // pos is the size of the leading group. Example: 5 digits give 5 % 4 + 1 = 2,
                    // so "12000" splits into "12" and "000" and yields "Twelve Thousand". Likewise
                    // 8 digits give 8 % 7 + 1 = 2 for the millions.
                    switch (numDigits)
                    {
                        case 1://ones' range

                            word = ones(number);
                            isDone = true;
                            break;
                        case 2://tens' range
                            word = tens(number);
                            isDone = true;
                            break;
                        case 3://hundreds' range
                            pos = (numDigits % 3) + 1;
                            place = " Hundred ";
                            break;
                        case 4://thousands' range
                        case 5:
                        case 6:
                            pos = (numDigits % 4) + 1;
                            place = " Thousand ";
                            break;
                        case 7://millions' range
                        case 8:
                        case 9:
                            pos = (numDigits % 7) + 1;
                            place = " Million ";
                            break;
                        case 10://Billions's range
                            pos = (numDigits % 10) + 1;
                            place = " Billion ";
                            break;
                        // Eleven or more digits are not translated and give an empty string.
                        default:
                            isDone = true;
                            break;
                    }
                    if (!isDone)
                    {//if transalation is not done, continue...(Recursion comes in now!!)
                        // A leading group that is all zeros translates to an empty string, so no
                        // place word is added for it.
                        word = translateWholeNumber(number.Substring(0, pos));
                        word += (word == "" ? "" : place) + translateWholeNumber(number.Substring(pos));

                        // A remainder such as "034" starts with 0, so its words get "and" in
                        // front. Example: "1034" gives "One", " Thousand " and "and Thirty Four".
                        if (beginsZero) word = " and " + word.Trim();

                    }
                    //ignore digit grouping names
                    if (word.Trim().Equals(place.Trim())) word = "";
                }
            }
            catch { }
            return word.Trim();
        }

        /// <summary>
        /// Names a two-digit string. 10-19 and the round tens are named directly, and other values
        /// become the round ten plus the ones word. Example: "47" gives tens("40") + " " +
        /// ones("7"), which is "Fourty Seven". For "05", tens("00") returns null, which
        /// concatenates as empty, giving " Five" for callers to trim.
        /// </summary>
        private static String tens(String digit)
        {
            int digt = Convert.ToInt32(digit);
            String name = null;
            switch (digt)
            {
                case 10:
                    name = "Ten";
                    break;
                case 11:
                    name = "Eleven";
                    break;
                case 12:
                    name = "Twelve";
                    break;
                case 13:
                    name = "Thirteen";
                    break;
                case 14:
                    name = "Fourteen";
                    break;
                case 15:
                    name = "Fifteen";
                    break;
                case 16:
                    name = "Sixteen";
                    break;
                case 17:
                    name = "Seventeen";
                    break;
                case 18:
                    name = "Eighteen";
                    break;
                case 19:
                    name = "Nineteen";
                    break;
                case 20:
                    name = "Twenty";
                    break;
                case 30:
                    name = "Thirty";
                    break;
                case 40:
                    name = "Fourty";
                    break;
                case 50:
                    name = "Fifty";
                    break;
                case 60:
                    name = "Sixty";
                    break;
                case 70:
                    name = "Seventy";
                    break;
                case 80:
                    name = "Eighty";
                    break;
                case 90:
                    name = "Ninety";
                    break;
                default:
                    if (digt > 0)
                    {
                        name = tens(digit.Substring(0, 1) + "0") + " " + ones(digit.Substring(1));
                    }
                    break;
            }
            return name;
        }
        /// <summary>
        /// Names 1 to 9, and any other value, including 0, gives an empty string. Non-digit input
        /// makes Convert.ToInt32 throw, and translateWholeNumber catches that exception.
        /// </summary>
        private static String ones(String digit)
        {
            int digt = Convert.ToInt32(digit);
            String name = "";
            switch (digt)
            {
                case 1:
                    name = "One";
                    break;
                case 2:
                    name = "Two";
                    break;
                case 3:
                    name = "Three";
                    break;
                case 4:
                    name = "Four";
                    break;
                case 5:
                    name = "Five";
                    break;
                case 6:
                    name = "Six";
                    break;
                case 7:
                    name = "Seven";
                    break;
                case 8:
                    name = "Eight";
                    break;
                case 9:
                    name = "Nine";
                    break;
            }
            return name;
        }

    }
}
