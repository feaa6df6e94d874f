/*
 * Tests for the invoice plug-ins. They cover copying a billing line item or an expense into a new
 * invoice line, reopening the sources when a line is deleted, recomputing invoice totals, and the
 * licence check. Each test seeds its own organization around fixed record ids and runs one step
 * against it.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TimeAndBillingCustomEntities.PlugIn;
using Xunit;
using static PluginTests.Arrange;

namespace PluginTests
{
    public class CustomEntitiesTests
    {
        /// <summary>
        /// These ids are shared by every test so that references line up, but each test seeds a
        /// fresh organization, so no state carries from one test to the next.
        /// </summary>
        static readonly Guid Invoice = Guid.NewGuid(), Line = Guid.NewGuid(), BillingLine = Guid.NewGuid(), Expense = Guid.NewGuid(), Job = Guid.NewGuid(), Case = Guid.NewGuid();
        static readonly DateTime Modified = new DateTime(2026, 3, 5, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The lookup name (`source`) and the logical name of the record it points to differ. For
        /// example, mtctb_billinglineitem points at mtctb_billinglineitems, so both names must be
        /// passed.
        /// </summary>
        static Entity InvoiceLine(string source, Guid sourceId, string sourceEntity)
        {
            Entity line = Rec("mtctb_invoicedetail", Line, new { mtctb_invoiceid = Ref("mtctb_invoice", Invoice) });
            line[source] = Ref(sourceEntity, sourceId);
            return line;
        }

        [Fact]
        public void A_new_invoice_line_copies_its_billing_line_item_with_or_without_hours_and_marks_it_billed()
        {
            // The case is closed (statecode 1), which is why the last-billed stamp is expected on
            // the project and not on the case.
            var org = Seed(Licence("lantebex"), Rec("mtctb_project", Job), Rec("incident", Case, new { statecode = new OptionSetValue(1) }),
                Rec("mtctb_billinglineitems", BillingLine, new
                {
                    mtctb_name = "Mockups",
                    mtctb_perhourcost = new Money(85),
                    mtctb_totalhours = 7.5m,
                    modifiedon = Modified,
                    mtctb_project = Ref("mtctb_project", Job),
                    mtctb_caseid = Ref("incident", Case),
                    statecode = new OptionSetValue(0),
                    statuscode = new OptionSetValue(1),
                }));

            org.Run(new CreateInvoiceProdcut(), "Create", InvoiceLine("mtctb_billinglineitem", BillingLine, "mtctb_billinglineitems"));

            Entity line = org.Get("mtctb_invoicedetail", Line);
            Assert.Equal("Mockups", line.Value<string>("mtctb_name"));
            Assert.Equal(85m, line.Value<decimal>("mtctb_priceperunit"));
            Assert.Equal(7.5m, line.Value<decimal>("mtctb_quantity"));
            // Extended amount is price times hours: 85 × 7.5 = 637.5. The source becomes status 2,
            // and the project takes the source's modifiedon as its last-billed date.
            Assert.Equal(637.5m, line.Value<decimal>("mtctb_extendedamount"));
            Assert.Equal(2, org.Get("mtctb_billinglineitems", BillingLine).Value<int>("statuscode"));
            Assert.Equal(Modified, org.Get("mtctb_project", Job).Value<DateTime>("mtctb_lastbilled"));
            Assert.False(org.Get("incident", Case).Contains("mtctb_lastbilled"));

            // This second organization has only a fixed cost and no hours or rate, and the
            // extended amount is then expected to equal that cost, 500.
            org = Seed(Licence("lantebex"), Rec("mtctb_billinglineitems", BillingLine, new { mtctb_fixedcost = new Money(500), statecode = new OptionSetValue(0), statuscode = new OptionSetValue(1) }));
            org.Run(new CreateInvoiceProdcut(), "Create", InvoiceLine("mtctb_billinglineitem", BillingLine, "mtctb_billinglineitems"));
            Assert.Equal(500m, org.Get("mtctb_invoicedetail", Line).Value<decimal>("mtctb_extendedamount"));
        }

        [Fact]
        public void A_new_invoice_line_copies_its_expense_once_and_stamps_its_open_case_before_its_job()
        {
            var org = Seed(Licence("lantebex"), Rec("mtctb_project", Job), Rec("incident", Case, new { statecode = new OptionSetValue(0) }),
                Rec("mtctb_expense", Expense, new
                {
                    mtctb_name = "Train ticket",
                    mtctb_amount = new Money(80),
                    modifiedon = Modified,
                    mtctb_job = Ref("mtctb_project", Job),
                    mtctb_case = Ref("incident", Case),
                    statecode = new OptionSetValue(0),
                    statuscode = new OptionSetValue(1),
                }));

            org.Run(new CreateInvoiceProdcut(), "Create", InvoiceLine("mtctb_expenses", Expense, "mtctb_expense"));

            Entity line = org.Get("mtctb_invoicedetail", Line);
            // An expense counts as one unit at its amount, so the quantity is 1 and the extended
            // amount is 80.
            Assert.Equal(1m, line.Value<decimal>("mtctb_quantity"));
            Assert.Equal(80m, line.Value<decimal>("mtctb_extendedamount"));
            Entity expense = org.Get("mtctb_expense", Expense);
            Assert.True(expense.Value<bool>("mtctb_isbilled"));
            Assert.Equal(2, expense.Value<int>("statuscode"));
            // Here the case is open (statecode 0), so the case gets the stamp and the job does
            // not. This is the reverse of the billing line item test.
            Assert.Equal(Modified, org.Get("incident", Case).Value<DateTime>("mtctb_lastbilled"));
            Assert.False(org.Get("mtctb_project", Job).Contains("mtctb_lastbilled"));
        }

        [Fact]
        public void Deleting_an_invoice_line_reopens_its_billing_line_item_and_expense()
        {
            Entity line = InvoiceLine("mtctb_billinglineitem", BillingLine, "mtctb_billinglineitems");
            // One line points at both a billing line item and an expense, so a single delete is
            // expected to reopen both.
            line["mtctb_expenses"] = Ref("mtctb_expense", Expense);
            var org = Seed(Licence("lantebex"), line,
                Rec("mtctb_billinglineitems", BillingLine, new { statecode = new OptionSetValue(1), statuscode = new OptionSetValue(2) }),
                Rec("mtctb_expense", Expense, new { statecode = new OptionSetValue(1), statuscode = new OptionSetValue(2) }));

            // The delete runs at stage 20 with a bare target that has no attributes. The sources
            // to reopen are therefore known only from the seeded line.
            org.Run(new DeleteInvoiceProduct(), "Delete", Rec("mtctb_invoicedetail", Line), stage: 20);

            Assert.Equal(1, org.Get("mtctb_billinglineitems", BillingLine).Value<int>("statuscode"));
            Assert.Equal(0, org.Get("mtctb_billinglineitems", BillingLine).Value<int>("statecode"));
            // After the delete, the billing line item goes back to state 0 and status 1, while the
            // expense is expected to take status 468780002.
            Assert.Equal(468780002, org.Get("mtctb_expense", Expense).Value<int>("statuscode"));
            Assert.Empty(org.All("mtctb_invoicedetail"));
        }

        [Fact]
        public void Invoice_totals_subtract_the_invoice_discount_and_add_freight_and_tax()
        {
            Guid other = Guid.NewGuid();
            var org = Seed(Licence("lantebex"),
                Rec("mtctb_invoice", Invoice, new { mtctb_pricelevelid = Ref("pricelevel", Guid.NewGuid()), mtctb_discountamount = new Money(20), mtctb_freightamount = new Money(10), mtctb_totaltax = new Money(13) }),
                Rec("mtctb_invoicedetail", Line, new { mtctb_invoiceid = Ref("mtctb_invoice", Invoice), mtctb_priceperunit = new Money(25), mtctb_quantity = 4m, mtctb_manualdiscountamount = new Money(5) }),
                Rec("mtctb_invoicedetail", other, new { mtctb_invoiceid = Ref("mtctb_invoice", Invoice), mtctb_priceperunit = new Money(12.5m), mtctb_quantity = 4m, mtctb_volumediscountamount = new Money(2) }));

            org.Run(new InvoiceCalculations(), "Update", Rec("mtctb_invoicedetail", other));

            // Line amounts are price × quantity with no line discount taken off: 25 × 4 = 100 and
            // 12.5 × 4 = 50, for a total of 150. The line discounts are summed separately as 5 + 2
            // = 7.
            Assert.Equal(100m, org.Get("mtctb_invoicedetail", Line).Value<decimal>("mtctb_extendedamount"));
            Entity invoice = org.Get("mtctb_invoice", Invoice);
            Assert.Equal(150m, invoice.Value<decimal>("mtctb_totallineitemamount"));
            Assert.Equal(7m, invoice.Value<decimal>("mtctb_totallineitemdiscountamount"));
            // The total less freight takes only the invoice discount off the line total: 150 − 20
            // = 130. Adding freight and tax then gives 130 + 10 + 13 = 153.
            Assert.Equal(130m, invoice.Value<decimal>("mtctb_totalamountlessfreight"));
            Assert.Equal(153m, invoice.Value<decimal>("mtctb_totalamount"));
        }

        [Fact]
        public void Invoice_calculations_refuse_an_invoice_and_a_line_without_a_price_list()
        {
            // Neither the invoice nor the line carries a price list. An update targeting either
            // one must be refused with the same message.
            Entity[] records = { Licence("lantebex"), Rec("mtctb_invoice", Invoice), InvoiceLine("mtctb_billinglineitem", BillingLine, "mtctb_billinglineitems") };
            foreach (Entity target in new[] { Rec("mtctb_invoice", Invoice), Rec("mtctb_invoicedetail", Line) })
            {
                var refused = Assert.Throws<InvalidPluginExecutionException>(() => Seed(records).Run(new InvoiceCalculations(), "Update", target));
                Assert.Equal("Invoice pricelist can't be empty", refused.Message);
            }
        }

        [Fact]
        public void The_licence_check_refuses_without_a_record_or_with_a_false_flag_and_fails_without_a_flag()
        {
            Entity line = InvoiceLine("mtctb_billinglineitem", BillingLine, "mtctb_billinglineitems");
            // Assert.Throws needs the exact type Exception here. A missing record or a false flag
            // gives a message with a leading space only, while a missing flag adds a trailing
            // space, and that is how the two paths are told apart.
            foreach (Entity[] licence in new[] { new Entity[0], new[] { Licence("lantebex", false) } })
            {
                var refused = Assert.Throws<Exception>(() => Seed(licence).Run(new CreateInvoiceProdcut(), "Create", line));
                Assert.Equal(" Please Purchase the License From LANTEBEX", refused.Message);
            }
            var failed = Assert.Throws<Exception>(() => Seed(Licence("lantebex", null)).Run(new CreateInvoiceProdcut(), "Create", line));
            Assert.Equal(" Please Purchase the License From LANTEBEX ", failed.Message);
        }
    }
}
