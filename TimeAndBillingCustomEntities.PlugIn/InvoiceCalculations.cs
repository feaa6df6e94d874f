/*
 * Recalculates invoice line amounts and invoice totals for the custom invoice and invoice-detail
 * entities whenever the plug-in step fires. Execute works out which invoice is affected and
 * requires that invoice to have a price list. It then calls CalculateAllProductsAmmounts to
 * rewrite each line's extended and base amounts from unit price and quantity, and after that
 * DoInvoiceCalculations to roll the lines up into the invoice header totals. The order matters,
 * because the header roll-up reads the extended amounts the first pass has just saved. On a Delete
 * message both passes leave out the record named by the context, and nothing runs unless the
 * licensing check passes.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace TimeAndBillingCustomEntities.PlugIn
{
    /// <summary>
    /// Plug-in entry type that keeps no state in fields; Execute passes the organization service,
    /// tracing service and context to the two public helpers.
    /// </summary>
    public class InvoiceCalculations : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService traceing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Depth above 1 means this run was started by another operation, such as the Update
            // calls made below if they fire this step again, so returning here keeps the
            // recalculation from re-triggering itself.
            if (context.Depth > 1)
                return;

            // When the licence check returns false the plug-in does nothing; the check can also
            // throw, which aborts the operation.
            if (LiceneCheck.checkLicensing(service))
            {
                traceing.Trace("Invoice calculations excution started");
                if ((context.InputParameters).Contains("Target") && context.InputParameters["Target"] != null)
                {
                    // Target is only tested for presence; the record is re-read by the context's
                    // primary entity name and id with every column, so the branch and the lookup
                    // values come from the saved record.
                    Entity entInvoiceProduct = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));
                    // For a line, the parent invoice id comes from the line's invoice lookup; a
                    // line with no invoice lookup is left alone without error.
                    if (entInvoiceProduct.LogicalName == "mtctb_invoicedetail")
                    {
                        traceing.Trace("InvoiceDetail");
                        if (entInvoiceProduct.Contains("mtctb_invoiceid") && (entInvoiceProduct["mtctb_invoiceid"]) != null)
                        {
                            // Only the price list column is read here, to require that the invoice
                            // has one before anything is recalculated.
                            Entity entInvoice = service.Retrieve("mtctb_invoice", (entInvoiceProduct["mtctb_invoiceid"] as EntityReference).Id, new ColumnSet("mtctb_pricelevelid"));
                            if (entInvoice.Contains("mtctb_pricelevelid") && (entInvoice["mtctb_pricelevelid"]) != null)
                            {
                                CalculateAllProductsAmmounts((entInvoiceProduct["mtctb_invoiceid"] as EntityReference).Id, entInvoice["mtctb_pricelevelid"] as EntityReference, service, traceing, context);
                                DoInvoiceCalculations(entInvoice.Id, service, traceing, context);
                            }
                            else
                            {
                                // Throwing InvalidPluginExecutionException cancels the triggering
                                // operation and shows this message to the user.
                                throw new InvalidPluginExecutionException("Invoice pricelist can't be empty");
                            }
                        }
                    }
                    else if (entInvoiceProduct.LogicalName == "mtctb_invoice")
                    {
                        traceing.Trace("Invoice");
                        if (entInvoiceProduct.Contains("mtctb_pricelevelid") && entInvoiceProduct["mtctb_pricelevelid"] != null)
                        {
                            // On the invoice itself, the record's own id is the invoice id for
                            // both passes.
                            CalculateAllProductsAmmounts(entInvoiceProduct.Id, entInvoiceProduct["mtctb_pricelevelid"] as EntityReference, service, traceing, context);
                            DoInvoiceCalculations(entInvoiceProduct.Id, service, traceing, context);
                        }
                        else
                        {
                            throw new InvalidPluginExecutionException("Invoice pricelist can't be empty");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the extended and base amount of every line of the given invoice from that
        /// line's unit price and quantity, saving each line with its own Update.
        /// </summary>
        public void CalculateAllProductsAmmounts(Guid invoiceID, EntityReference pricelist, IOrganizationService service, ITracingService traceing, IPluginExecutionContext context)
        {
            traceing.Trace("CalculateAllProductsAmmounts method");
            string[] columns = { "mtctb_baseamount", "mtctb_extendedamount", "mtctb_manualdiscountamount", "mtctb_priceperunit", "mtctb_pricingerrorcode", "mtctb_quantity", "mtctb_tax", "mtctb_volumediscountamount", "statecode", "statuscode" };

            QueryExpression queryInvoiceProducts = new QueryExpression("mtctb_invoicedetail") { ColumnSet = new ColumnSet(columns) };

            ConditionExpression condition = new ConditionExpression
            {
                AttributeName = "mtctb_invoiceid",
                Operator = ConditionOperator.Equal,
                Values = { invoiceID }
            };
            queryInvoiceProducts.Criteria.AddCondition(condition);

            // On Delete the record named by the context is excluded by id, so a line that is being
            // deleted but can still be retrieved is not recalculated.
            if (context.MessageName.ToLower() == "delete")
            {
                ConditionExpression conditionOpp = new ConditionExpression
                {
                    AttributeName = "mtctb_invoicedetailid",
                    Operator = ConditionOperator.NotEqual,
                    Values = { context.PrimaryEntityId }
                };
                queryInvoiceProducts.Criteria.AddCondition(conditionOpp);
            }

            EntityCollection entColInvoiceProducts = service.RetrieveMultiple(queryInvoiceProducts);
            traceing.Trace("Retrived entColInvoiceProducts");

            if (entColInvoiceProducts.Entities != null && entColInvoiceProducts.Entities.Count > 0)
            {
                {
                    traceing.Trace("Retrived entColInvoiceProducts " + entColInvoiceProducts.Entities.Count.ToString());
                    foreach (Entity entInvoiceProduct in entColInvoiceProducts.Entities)
                    {
                        // Lines with no quantity value are skipped entirely and keep their stored
                        // amounts, neither zeroed nor updated.
                        if (!entInvoiceProduct.Contains("mtctb_quantity"))
                        {
                            continue;
                        }
                        if (entInvoiceProduct.Contains("mtctb_priceperunit") && entInvoiceProduct["mtctb_priceperunit"] != null)
                        {
                            // Both amounts get the same product, e.g. unit price 12.50 and
                            // quantity 4 give 50.00 for extended and base amount; quantity is
                            // converted to decimal so the arithmetic stays in decimal.
                            entInvoiceProduct["mtctb_extendedamount"] = new Money(((Money)entInvoiceProduct["mtctb_priceperunit"]).Value * Convert.ToDecimal(entInvoiceProduct["mtctb_quantity"]));
                            entInvoiceProduct["mtctb_baseamount"] = new Money(((Money)entInvoiceProduct["mtctb_priceperunit"]).Value * Convert.ToDecimal(entInvoiceProduct["mtctb_quantity"]));
                        }
                        else
                        {
                            // A line with a quantity but no unit price is set to zero rather than
                            // skipped, so it adds nothing to the invoice total.
                            entInvoiceProduct["mtctb_extendedamount"] = new Money(0);
                            entInvoiceProduct["mtctb_baseamount"] = new Money(0);
                        }
                        traceing.Trace("Before Update invoiceProduct");
                        // The whole retrieved entity is sent back, so every column in the query's
                        // column set is written along with the two new amounts.
                        service.Update(entInvoiceProduct);
                    }
                }
            }
        }

        /// <summary>
        /// Rolls the invoice's lines up into its header totals and saves them; it must run after
        /// the line amounts are current, since it reads the extended amounts as stored.
        /// </summary>
        public void DoInvoiceCalculations(Guid invoiceid, IOrganizationService service, ITracingService traceing, IPluginExecutionContext context)
        {
            ConditionExpression condition;
            traceing.Trace("Invoice calculations started");
            QueryExpression queryInvoiceProducts = new QueryExpression("mtctb_invoicedetail");

            #region #Condition and columnSet for Invoice products

            condition = new ConditionExpression
            {
                AttributeName = "mtctb_invoiceid",
                Operator = ConditionOperator.Equal,
                Values = { invoiceid }
            };
            String[] Columns = { "mtctb_extendedamount", "mtctb_manualdiscountamount", "mtctb_volumediscountamount" };
            queryInvoiceProducts.Criteria.AddCondition(condition);

            // Same Delete exclusion as in the line pass, so both passes work over the same set of
            // lines.
            if (context.MessageName.ToLower() == "delete")
            {
                ConditionExpression conditionOpp = new ConditionExpression
                {
                    AttributeName = "mtctb_invoicedetailid",
                    Operator = ConditionOperator.NotEqual,
                    Values = { context.PrimaryEntityId }
                };
                queryInvoiceProducts.Criteria.AddCondition(conditionOpp);
            }

            queryInvoiceProducts.ColumnSet = new ColumnSet(Columns);

            #endregion #Condition and columnSet for Invoice products

            // new Money() starts at 0, so any header field that is empty on the invoice is written
            // back as 0 rather than left empty.
            Money TotalLineItemAmount = new Money();
            Money TotalLineItemDiscountAmount = new Money();
            Money TotalAmountLessFreight = new Money();
            Money FreightAmount = new Money();
            Money DiscountAmount = new Money();
            Money TotalDiscountAmount = new Money();
            Money TotalTax = new Money();
            Money TotalAmount = new Money();

            string[] invoiceColumns = { "mtctb_totallineitemamount", "mtctb_totallineitemdiscountamount", "mtctb_totalamountlessfreight", "mtctb_freightamount", "mtctb_discountamount", "mtctb_totaldiscountamount", "mtctb_totaltax", "mtctb_totalamount" };

            Entity entInvoice = service.Retrieve("mtctb_invoice", invoiceid, new ColumnSet(invoiceColumns));
            traceing.Trace("Retrived invoice");

            // Freight, invoice-level discount, total discount and tax are inputs only: they are
            // read here and written back unchanged.
            if (entInvoice.Contains("mtctb_freightamount") && (entInvoice["mtctb_freightamount"]) != null)
                FreightAmount = (Money)entInvoice["mtctb_freightamount"];
            if (entInvoice.Contains("mtctb_discountamount") && (entInvoice["mtctb_discountamount"]) != null)
                DiscountAmount = (Money)entInvoice["mtctb_discountamount"];
            if (entInvoice.Contains("mtctb_totaldiscountamount") && (entInvoice["mtctb_totaldiscountamount"]) != null)
                TotalDiscountAmount = (Money)entInvoice["mtctb_totaldiscountamount"];
            if (entInvoice.Contains("mtctb_totaltax") && (entInvoice["mtctb_totaltax"]) != null)
                TotalTax = (Money)entInvoice["mtctb_totaltax"];

            EntityCollection entColInvoiceProducts = service.RetrieveMultiple(queryInvoiceProducts);
            foreach (Entity entInvoiceProduct in entColInvoiceProducts.Entities)
            {
                traceing.Trace("Retrived invoice line items");

                if (entInvoiceProduct.Contains("mtctb_extendedamount") && (entInvoiceProduct["mtctb_extendedamount"]) != null)
                {
                    {
                        // The sum grows in the Value of the same Money instance; a line without an
                        // extended amount adds nothing.
                        TotalLineItemAmount.Value += ((Money)entInvoiceProduct["mtctb_extendedamount"]).Value;
                    }
                }
                // Manual and volume discounts of all lines are summed into the line-item discount
                // total, which is stored but not subtracted from any total below.
                if (entInvoiceProduct.Contains("mtctb_manualdiscountamount") && entInvoiceProduct["mtctb_manualdiscountamount"] != null)
                {
                    TotalLineItemDiscountAmount.Value += ((Money)entInvoiceProduct["mtctb_manualdiscountamount"]).Value;
                }
                if (entInvoiceProduct.Contains("mtctb_volumediscountamount") && entInvoiceProduct["mtctb_volumediscountamount"] != null)
                {
                    TotalLineItemDiscountAmount.Value += ((Money)entInvoiceProduct["mtctb_volumediscountamount"]).Value;
                }
            }
            // Only the invoice-level discount is taken off the line total; e.g. lines of 50 and 30
            // give 80, and with discount 10, freight 5 and tax 7 the amount less freight is 70 and
            // the total 82.
            TotalAmountLessFreight = new Money(TotalLineItemAmount.Value - DiscountAmount.Value);
            TotalAmount = new Money(TotalAmountLessFreight.Value + FreightAmount.Value + TotalTax.Value);
            entInvoice["mtctb_totallineitemamount"] = TotalLineItemAmount;
            entInvoice["mtctb_totallineitemdiscountamount"] = TotalLineItemDiscountAmount;
            entInvoice["mtctb_totalamountlessfreight"] = TotalAmountLessFreight;
            entInvoice["mtctb_freightamount"] = FreightAmount;
            entInvoice["mtctb_discountamount"] = DiscountAmount;
            entInvoice["mtctb_totaldiscountamount"] = TotalDiscountAmount;
            entInvoice["mtctb_totaltax"] = TotalTax;
            entInvoice["mtctb_totalamount"] = TotalAmount;
            // A single Update writes all eight header fields together.
            service.Update(entInvoice);
        }
    }
}
