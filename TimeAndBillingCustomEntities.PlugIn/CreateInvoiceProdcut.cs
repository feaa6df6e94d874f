/*
 * Fills in a newly created invoice detail from the billing line item or expense it references,
 * then sets that source record's state and status. Execute re-reads the saved invoice detail and
 * copies name, unit price and quantity from the source. It computes the extended amount, writes
 * the detail back and runs a SetStateRequest on the source. It then stamps mtctb_lastbilled on the
 * linked project or case with the source's modifiedon value. The two branches are independent, so
 * a detail that references both sources is updated twice, and the expense values overwrite the
 * billing values.
 */
namespace TimeAndBillingCustomEntities.PlugIn
{
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Linq;
    using static LiceneCheck;

    /// <summary>
    /// PreValidationInvoiceProductCreate Plugin.
    /// </summary>    
    public class CreateInvoiceProdcut : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization service reference which you will need for web service calls.
            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as context.UserId, so every retrieve, update and state change below
            // runs with the calling user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // When checkLicensing returns false, the else branch throws before any record is read
            // or changed.
            if (checkLicensing(service))
            {

                // Target only gates execution and its contents are never read; the record is
                // fetched again by id on the next line, so the invoice detail must already be
                // stored.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] != null)
                {
                    // Retrieve the primary entity with all its columns.
                    Entity invProduct = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));
                    
                   
                    // Placeholders only: each branch assigns 1 and 2 before it builds its
                    // SetStateRequest.
                    int state = -1;
                    int status = -1;
                    if (invProduct != null)
                    {
                        if (context.MessageName == "Create")
                        {
                            if (invProduct.Contains("mtctb_billinglineitem"))
                            {
                                // Retrieved before any state change, so the modifiedon later
                                // copied into mtctb_lastbilled is the line item's value from
                                // before this plug-in touched it.
                                Entity billingLineItem = service.Retrieve("mtctb_billinglineitems", ((EntityReference)invProduct.Attributes["mtctb_billinglineitem"]).Id, new ColumnSet(true));
                                state = 1;
                                status = 2;
                                // These defaults keep the amount defined when fields are missing:
                                // with no total hours the hours count is 1, and with no cost the
                                // amount is 0.
                                decimal totalhours = 1;
                                decimal perhourcost = 0;
                                if (billingLineItem.Contains("mtctb_name") && billingLineItem.Attributes["mtctb_name"] != null)
                                {
                                    tracingService.Trace("Name " + billingLineItem.Attributes["mtctb_name"].ToString());
                                    invProduct.Attributes["mtctb_name"] = billingLineItem.Attributes["mtctb_name"];
                                }
                                if (billingLineItem.Contains("mtctb_perhourcost") && billingLineItem.Attributes["mtctb_perhourcost"] != null)
                                {
                                    invProduct.Attributes["mtctb_priceperunit"] = billingLineItem.Attributes["mtctb_perhourcost"];
                                    perhourcost = ((Money)billingLineItem.Attributes["mtctb_perhourcost"]).Value;
                                    tracingService.Trace("per hour cost " + perhourcost);
                                }
                                // Checked after the per-hour cost, so when both are set the fixed
                                // cost wins for both the unit price and the amount. It is still
                                // multiplied by total hours, so a fixed cost of 300 with 8 hours
                                // gives 2400.
                                if (billingLineItem.Contains("mtctb_fixedcost") && billingLineItem.Attributes["mtctb_fixedcost"] != null)
                                {
                                    invProduct.Attributes["mtctb_priceperunit"] = billingLineItem.Attributes["mtctb_fixedcost"];
                                    perhourcost = ((Money)billingLineItem.Attributes["mtctb_fixedcost"]).Value;
                                    tracingService.Trace("Price per unit " + perhourcost);
                                }
                                // Without total hours the quantity becomes 1, and so do the hours
                                // used for the amount.
                                if (billingLineItem.Contains("mtctb_totalhours") && billingLineItem.Attributes["mtctb_totalhours"] != null)
                                {
                                    invProduct.Attributes["mtctb_quantity"] = billingLineItem.Attributes["mtctb_totalhours"];
                                    // Convert.ToDecimal accepts whatever numeric type the hours
                                    // attribute holds.
                                    totalhours = Convert.ToDecimal(billingLineItem.Attributes["mtctb_totalhours"]);
                                    tracingService.Trace("total hours " + totalhours);
                                }
                                else
                                    invProduct.Attributes["mtctb_quantity"] = Convert.ToDecimal(1);
                                // Both discounts are reset to zero, so the extended amount is just
                                // price times hours: 50 per hour times 8 hours gives 400.
                                invProduct.Attributes["mtctb_volumediscountamount"] = new Money(0);
                                invProduct.Attributes["mtctb_manualdiscountamount"] = new Money(0);
                                decimal totalamount = perhourcost * totalhours;
                                tracingService.Trace("total amount " + totalamount);
                                invProduct.Attributes["mtctb_extendedamount"] = new Money(totalamount);
                                // The record was retrieved with all columns, so this update writes
                                // back every retrieved attribute together with the new name,
                                // price, quantity and amount.
                                service.Update(invProduct);
                                // Runs only after the invoice detail has been saved and takes the
                                // line item id from the same lookup.
                                SetStateRequest setState = new SetStateRequest()
                                {
                                    EntityMoniker = new EntityReference
                                    {
                                        Id = ((EntityReference)invProduct.Attributes["mtctb_billinglineitem"]).Id,
                                        Name = "mtctb_billinglineitems",
                                        LogicalName = "mtctb_billinglineitems",
                                    },
                                    State = new OptionSetValue(state),
                                    Status = new OptionSetValue(status)
                                };
                                service.Execute(setState);
                                Entity relatedEntity = null;
                                // A line item can carry both a project and a case, and the two ifs
                                // below are independent, so both records can be stamped.
                                if (billingLineItem.Contains("mtctb_project") || billingLineItem.Contains("mtctb_caseid"))
                                {
                                    if (billingLineItem.Contains("mtctb_project"))
                                    {
                                        relatedEntity = service.Retrieve("mtctb_project", ((EntityReference)billingLineItem.Attributes["mtctb_project"]).Id, new ColumnSet(true));
                                        // modifiedon is read without a Contains check; it comes
                                        // from the all-columns retrieve of the line item.
                                        relatedEntity.Attributes["mtctb_lastbilled"] = billingLineItem.Attributes["modifiedon"];
                                        service.Update(relatedEntity);
                                    }
                                    if (billingLineItem.Contains("mtctb_caseid"))
                                    {

                                        relatedEntity = service.Retrieve("incident", ((EntityReference)billingLineItem.Attributes["mtctb_caseid"]).Id, new ColumnSet(true));
                                        // Cases whose statecode is 1 or 2 are skipped, so only
                                        // cases in any other state get a new last-billed value.
                                        if (((OptionSetValue)relatedEntity.Attributes["statecode"]).Value != 1 && ((OptionSetValue)relatedEntity.Attributes["statecode"]).Value != 2)
                                        {
                                            relatedEntity.Attributes["mtctb_lastbilled"] = billingLineItem.Attributes["modifiedon"];
                                            service.Update(relatedEntity);
                                        }
                                    }
                                }
                            }
                            // This is not an else of the billing branch. It also runs when both
                            // lookups are set, reusing the invProduct object that the billing
                            // branch already changed.
                            if (invProduct.Contains("mtctb_expenses"))
                            {
                                Entity expense = service.Retrieve("mtctb_expense", ((EntityReference)invProduct.Attributes["mtctb_expenses"]).Id, new ColumnSet(true));
                                state = 1;
                                status = 2;
                                // Quantity is fixed at 1 for expenses, so the extended amount
                                // equals the expense amount: an amount of 75 gives 75.
                                decimal quantity = 1;
                                decimal amount = 0;
                                // Set unconditionally, which replaces any total hours copied by
                                // the billing branch.
                                invProduct.Attributes["mtctb_quantity"] = Convert.ToDecimal(1);

                                if (expense.Contains("mtctb_name") && expense.Attributes["mtctb_name"] != null)
                                    invProduct.Attributes["mtctb_name"] = expense.Attributes["mtctb_name"];
                                if (expense.Contains("mtctb_amount") && expense.Attributes["mtctb_amount"] != null)
                                {
                                    invProduct.Attributes["mtctb_priceperunit"] = expense.Attributes["mtctb_amount"];
                                    amount = ((Money)expense.Attributes["mtctb_amount"]).Value;
                                }
                                invProduct.Attributes["mtctb_volumediscountamount"] = new Money(0);
                                invProduct.Attributes["mtctb_manualdiscountamount"] = new Money(0);
                                decimal totalamount = amount * quantity;
                                invProduct.Attributes["mtctb_extendedamount"] = new Money(totalamount);

                                // The same full-record write as in the billing branch, now
                                // carrying the expense values.
                                service.Update(invProduct);
                                // The expense is flagged as billed first; the SetStateRequest
                                // below then moves it to state 1 with status 2.
                                expense.Attributes["mtctb_isbilled"] = true;
                                service.Update(expense);
                                SetStateRequest setState = new SetStateRequest()
                                {
                                    EntityMoniker = new EntityReference
                                    {
                                        Id = ((EntityReference)invProduct.Attributes["mtctb_expenses"]).Id,
                                        Name = "mtctb_expense",
                                        LogicalName = "mtctb_expense",
                                    },
                                    State = new OptionSetValue(state),
                                    Status = new OptionSetValue(status)
                                };
                                service.Execute(setState);
                                Entity relatedEntity = null;
                                if (expense.Contains("mtctb_job") || expense.Contains("mtctb_case"))
                                {
                                    // Unlike the billing branch, the case takes precedence here.
                                    // When an expense has both a case and a job, only the case is
                                    // stamped, and the job is stamped only when no case is
                                    // present.
                                    if (expense.Contains("mtctb_case"))
                                    {
                                        relatedEntity = service.Retrieve("incident", ((EntityReference)expense.Attributes["mtctb_case"]).Id, new ColumnSet(true));
                                        if (((OptionSetValue)relatedEntity.Attributes["statecode"]).Value != 1 && ((OptionSetValue)relatedEntity.Attributes["statecode"]).Value != 2)
                                        {
                                            // Uses the expense's modifiedon as read at retrieval,
                                            // before the isbilled update and the state change.
                                            relatedEntity.Attributes["mtctb_lastbilled"] = expense.Attributes["modifiedon"];
                                            service.Update(relatedEntity);
                                        }
                                    }
                                    else if (expense.Contains("mtctb_job"))
                                    {
                                        relatedEntity = service.Retrieve("mtctb_project", ((EntityReference)expense.Attributes["mtctb_job"]).Id, new ColumnSet(true));
                                        relatedEntity.Attributes["mtctb_lastbilled"] = expense.Attributes["modifiedon"];
                                        service.Update(relatedEntity);
                                    }
                                }
                            }
                        }
                    }
                }
            }
                else
                {
                    // Raised only when the license check fails, so the plug-in ends with this
                    // message before touching any record.
                    throw new Exception(" Please Purchase the License From LANTEBEX");

                }
        }
    }
}
