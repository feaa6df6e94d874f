/*
 * Tests for cheque printing. They update a payment batch and then inspect the PDF notes the step
 * leaves on the batch. Cheques builds one vendor, one cheque header and the given number of
 * payment lines per cheque, all tied to one batch and one voucher. NotePages reduces each note to
 * its file name and page count so a whole result can be compared in one assert.
 */
using System;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using InvoicePrint.Plugin;
using Microsoft.Xrm.Sdk;
using Xunit;
using static PluginTests.Arrange;

namespace PluginTests
{
    public class InvoicePrintTests
    {
        static readonly Guid Batch = Guid.NewGuid(), Voucher = Guid.NewGuid();

        // A batch with one vendor cheque of each given number of line items.
        static Entity[] Cheques(params int[] lineCounts)
        {
            // Each cheque is for 7097.2, and each of its lines pays 90 + n, where n is the line's
            // position.
            var records = Enumerable.Range(0, lineCounts.Length).SelectMany(i =>
            {
                Guid vendor = Guid.NewGuid(), header = Guid.NewGuid();
                return new[]
                {
                    Rec("gr_apvendor", vendor, new { gr_vendorname = "Vendor " + i }),
                    Rec("gr_apcheckselectheader", header, new { gr_apselectbatchid = Ref("gr_apcheckselectbatch", Batch), gr_vendorid = Ref("gr_apvendor", vendor),
                        gr_vendorcheckamount = new Money(7097.2m), gr_entrydate = new DateTime(2026, 3, 5), statecode = new OptionSetValue(0) }),
                }.Concat(Enumerable.Range(0, lineCounts[i]).Select(n => Rec("gr_apselectlineitem", Guid.NewGuid(), new
                {
                    gr_transactionidid = Ref("gr_apcheckselectheader", header),
                    gr_voucherid = Ref("gr_aptransactionheader", Voucher),
                    gr_paymentamount = new Money(90 + n),
                    statecode = new OptionSetValue(0),
                })));
            });
            return records.Concat(new[]
            {
                Rec("gr_apcheckselectbatch", Batch, new { gr_name = "March" }),
                Rec("gr_aptransactionheader", Voucher, new { gr_transactionmode = new OptionSetValue(315950000) }),
            }).ToArray();
        }

        static string[] NotePages(PluginHost.Organization org)
        {
            // The notes are ordered by file name. The expected order puts the extra-stubs note
            // ahead of the cheque note.
            return org.All("annotation").OrderBy(n => n.Value<string>("filename")).Select(note =>
            {
                // documentbody holds the PDF as base64, and PdfReader counts its pages.
                byte[] pdf = Convert.FromBase64String(note.Value<string>("documentbody"));
                return note.Value<string>("filename") + ":" + new PdfReader(pdf).NumberOfPages;
            }).ToArray();
        }

        [Fact]
        public void A_batch_with_a_cheque_of_over_12_lines_gets_a_cheque_note_and_an_extra_stubs_note()
        {
            // The cheque with 14 lines is over 12, so a two-page extra-stubs note is expected
            // beside a three-page cheque note for both cheques.
            var org = Seed(Cheques(14, 2)).Run(new CheckPrint(), "Update", Rec("gr_apcheckselectbatch", Batch));

            Assert.Equal(new[] { "March_ExtraStubs.pdf:2", "March.pdf:3" }, NotePages(org));
            var notes = org.All("annotation").OrderBy(n => n.Value<string>("filename")).ToList();
            // gr_attachmentid lists the note ids joined by a comma, cheque note first and
            // extra-stubs note second.
            Assert.Equal(notes[1].Id + "," + notes[0].Id, org.Get("gr_apcheckselectbatch", Batch).Value<string>("gr_attachmentid"));
        }

        [Fact]
        public void A_batch_whose_cheques_have_at_most_12_lines_gets_one_note()
        {
            // A single cheque of exactly 12 lines stays on the cheque note, which has two pages,
            // and no extra-stubs note is made.
            var org = Seed(Cheques(12)).Run(new CheckPrint(), "Update", Rec("gr_apcheckselectbatch", Batch));

            Assert.Equal(new[] { "March.pdf:2" }, NotePages(org));
            Assert.Equal(org.All("annotation").Single().Id.ToString(), org.Get("gr_apcheckselectbatch", Batch).Value<string>("gr_attachmentid"));
            var cheque = new PdfReader(Convert.FromBase64String(org.All("annotation").Single().Value<string>("documentbody")));
            // Latin1 maps each byte of the raw page content to one character, so the amount
            // written out in words can be found as text.
            Assert.Contains("(Seven Thousand and Ninety Seven point Twenty Cents *", Encoding.Latin1.GetString(cheque.GetPageContent(1)));
        }
    }
}
