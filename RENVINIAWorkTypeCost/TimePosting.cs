/*
 * Runs as a plug-in when it receives an EntityMoniker input for a time posting, keeping consumed
 * hours and billing line items in step with the posting's state. Execute reloads the posting, then
 * picks one related record that may carry a billing type: the issue's job, else a project, case or
 * task, else an account or contact, with the account and contact lookups chosen by the price list
 * type from GetTypeofCustomer. When that record has a billing type, consumed hours on the
 * posting's project and task are recomputed from every posting with status reason 2. The posting's
 * state and status reason then decide whether CreateBillingLineItem or UpdatingBillingLineItems
 * runs, and a posting tied only to an account or contact without a billing type takes the same
 * route.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xrm;
using System.Security.Policy;
using Microsoft.Xrm.Sdk.Client;



namespace RENVINIAWorkTypeCost
{
    public partial class TimePosting : IPlugin
    {
        RetrieveMultipleRequest req;
        RetrieveMultipleResponse res;
        QueryExpression queryExpression;
        // Kept per thread, as the platform runs one cached instance on several threads at once.
        [ThreadStatic]
        static int intStatuscode;
        [ThreadStatic]
        static int intStatecode;

        public void Execute(IServiceProvider serviceProvider)
        {

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            // The service runs as the user who started the operation, so every Retrieve and Update
            // below is checked against that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Returns when the call chain is nested more than two levels deep, as can happen when
            // the Update calls below start further plug-in runs.
            if (context.Depth > 2) return;

            XrmContext xrm = new XrmContext(service);
            // Any result other than true goes to the else branch, which throws and stops the
            // operation.
            if (LiceneCheck.checkLicensing(service) == true) 
            {
                tracer.Trace("test1");
                if (context.InputParameters.Contains("EntityMoniker") && context.InputParameters["EntityMoniker"] is EntityReference)
                {
                    // Reloads the posting through the LINQ context by the primary entity id, so
                    // its lookups, hours and status are all read from the stored record.
                    var ent = (from t in xrm.mtctb_timepostingSet where t.Id == context.PrimaryEntityId select t).FirstOrDefault();
               
                    // The returned number is compared only with 3, which switches the account and
                    // contact lookups to the mtctb_accounttnb and mtctb_contacttnb fields.
                    int intPriceListType = GetTypeofCustomer(service);
                    Entity retrievedEntity = null;
                    
                    // An issue overrides every other link; its mtctb_job lookup is retrieved as an
                    // mtctb_project, and retrievedEntity stays null when the job is empty.
                    if (ent.Contains("mtctb_issueid"))
                    {
                        Entity retrieveissue = service.Retrieve("mtctb_issue", ((EntityReference)(ent["mtctb_issueid"])).Id,
                        new ColumnSet(true));

                        if (retrieveissue.Contains("mtctb_job") && retrieveissue["mtctb_job"]!=null )
                            retrievedEntity = service.Retrieve("mtctb_project", ((EntityReference)(retrieveissue["mtctb_job"])).Id,
                        new ColumnSet(true));
                    }
                    else
                    {
                        if (ent.Contains("mtctb_projectid") && ent.Attributes["mtctb_projectid"] != null)
                            retrievedEntity = service.Retrieve("mtctb_project", ((EntityReference)(ent.Attributes["mtctb_projectid"])).Id,
                        new ColumnSet(true));
                        // The case is read after the project, so a posting with both ends up
                        // holding the incident, because the later assignment wins.
                        if (ent.Contains("mtctb_caseid") && ent.Attributes["mtctb_caseid"] != null)
                            retrievedEntity = service.Retrieve("incident", ((EntityReference)(ent.Attributes["mtctb_caseid"])).Id,
                        new ColumnSet(true));
                        // A task is used only when the posting has no mtctb_projectid attribute at
                        // all; a present but null project key still blocks it.
                        if (!ent.Contains("mtctb_projectid") && ent.Contains("mtctb_projecttaskid") && ent.Attributes["mtctb_projecttaskid"] != null)
                        {
                            retrievedEntity = service.Retrieve("mtctb_projecttask", ((EntityReference)(ent.Attributes["mtctb_projecttaskid"])).Id,
                      new ColumnSet(true));
                        }
                        // Each check requires that no case, project or task key is present, and
                        // the account is preferred, so the contact is used only when the account
                        // key is absent.
                        if (intPriceListType == 3)
                        {
                            if (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && ent.Contains("mtctb_accounttnb"))
                                retrievedEntity = service.Retrieve("mtctb_account", ((EntityReference)(ent.Attributes["mtctb_accounttnb"])).Id,
                            new ColumnSet(true));
                            if (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && !ent.Contains("mtctb_accounttnb") &&  ent.Contains("mtctb_contacttnb"))
                                retrievedEntity = service.Retrieve("mtctb_contact", ((EntityReference)(ent.Attributes["mtctb_contacttnb"])).Id,
                            new ColumnSet(true));
                        }
                        else
                        {
                            if (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && ent.Contains("mtctb_accountid"))
                                retrievedEntity = service.Retrieve("account", ((EntityReference)(ent.Attributes["mtctb_accountid"])).Id,
                            new ColumnSet(true));
                            if (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && !ent.Contains("mtctb_accountid") && ent.Contains("mtctb_contactid"))
                                retrievedEntity = service.Retrieve("contact", ((EntityReference)(ent.Attributes["mtctb_contactid"])).Id,
                            new ColumnSet(true));
                        }
                    }
                    if (retrievedEntity != null && retrievedEntity.Attributes.Contains("mtctb_billingtype"))
                    {
                        tracer.Trace("inproject");
                       
                        /**********Job ConsumedHours************/
                        if (ent != null && ent.mtctb_projectid != null)
                        {
                            tracer.Trace("Job update has started for consumed hours");
                            // Each query sends only the status reason and project filters to the
                            // server, and ToList brings the matching postings into memory, where
                            // the Sum runs and treats a null hour field as 0. With billable values
                            // 150 and 90 and non-billable 60, consumed hours are (240 − 60) / 60 =
                            // 3.
                            int intminJob = xrm.mtctb_timepostingSet.Where(a => a.statuscode == new OptionSetValue(2))
                                .Where(t => t.mtctb_projectid.Id == ent.mtctb_projectid.Id).ToList().Sum(a => (a.mtctb_billablehours == null ? 0 : a.mtctb_billablehours.Value));

                            int intminJobNonBillable = xrm.mtctb_timepostingSet.Where(a => a.statuscode == new OptionSetValue(2))
                                .Where(t => t.mtctb_projectid.Id == ent.mtctb_projectid.Id).ToList().Sum(a => (a.mtctb_nonbillablehours != null ? a.mtctb_nonbillablehours.Value : 0));

                              // Only Id and mtctb_consumedhours are set, so the update writes that
                              // one field and leaves the project's other attributes as stored.
                              mtctb_project subJob = new Xrm.mtctb_project()
                            {
                                Id = ent.mtctb_projectid.Id,
                                mtctb_consumedhours = ((Convert.ToDecimal(intminJob) - Convert.ToDecimal(intminJobNonBillable))) / 60
                            };
                            service.Update(subJob);
                            tracer.Trace("Job  consumedhours has been updated");

                        }
                        /**********JobTask ConsumedHours************/
                        tracer.Trace("intask");
                        if (ent != null && ent.mtctb_projecttaskid != null)
                        {
                            tracer.Trace("JobTask update has strated for consumed hours");
                            // Same calculation as for the project but grouped by
                            // mtctb_projecttaskid, so a posting on both a project and a task
                            // updates both totals.
                            int intminTask = xrm.mtctb_timepostingSet.Where(a => a.statuscode == new OptionSetValue(2))
                                .Where(t => t.mtctb_projecttaskid.Id == ent.mtctb_projecttaskid.Id).ToList().Sum(a => (a.mtctb_billablehours == null ? 0 : a.mtctb_billablehours.Value));
                            int intminTaskNonBillable = xrm.mtctb_timepostingSet.Where(a => a.statuscode == new OptionSetValue(2))
                                .Where(t => t.mtctb_projecttaskid.Id == ent.mtctb_projecttaskid.Id).ToList().Sum(a => (a.mtctb_nonbillablehours == null ? 0 : a.mtctb_nonbillablehours.Value));
                              mtctb_projecttask subTask = new Xrm.mtctb_projecttask()
                        {
                            Id = ent.mtctb_projecttaskid.Id,
                            mtctb_consumedhours = ((Convert.ToDecimal(intminTask) - Convert.ToDecimal(intminTaskNonBillable))) / 60
                        };
                            service.Update(subTask);
                            tracer.Trace("JobTask consumedhours has been updated");

                        }
                        tracer.Trace("before delete");
                        decimal subtractHour = 0;
                        // On Delete, the posting's billable minutes are turned into hours, for
                        // example 90 / 60 = 1.5, and taken off dblHours, which is floored at 0.
                        if (context.MessageName == "Delete")
                        {
                            if (ent.Contains("mtctb_billablehours") && ent["mtctb_billablehours"] != null)
                            {
                                subtractHour = ent.Attributes.Contains("mtctb_billablehours") ? Convert.ToDecimal(ent["mtctb_billablehours"].ToString()) / 60 : 0;
                            }
                            dblHours -= subtractHour;
                            if (dblHours < 0) dblHours = 0;
 
                        }
                        // Both option sets must be present and non-null before they are cast. A
                        // posting missing either one creates and updates no line items on this
                        // route.
                        if (ent.Contains("statuscode") && ent.Attributes["statuscode"] != null && ent.Contains("statecode") && ent.Attributes["statecode"] != null)
                        {
                            // These are stored in per-thread fields, so a run on another thread of
                            // the reused plug-in instance cannot change them before they are read.
                            intStatuscode = ((OptionSetValue)(ent["statuscode"])).Value;
                            intStatecode = ((OptionSetValue)(ent["statecode"])).Value;
                            tracer.Trace("bbbbb" + intStatuscode + "---" + intStatecode);
                            // State 1 with status reason 2 leads to line item creation, while
                            // state 0 with status reason 1 leads to updating the existing items.
                            // Other combinations do nothing here.
                            if (intStatecode == 1 && intStatuscode == 2)
                            {
                                tracer.Trace("chck billing type");

                                // Line items are created for any billing type value except
                                // 468780002; for that value, the posting still counts toward
                                // consumed hours but gets no line item.
                                if (((OptionSetValue)(retrievedEntity.Attributes["mtctb_billingtype"])).Value != 468780002)
                                {
                                    tracer.Trace("Billing Type exist");
                                    // The price list type is passed through so
                                    // CreateBillingLineItem works from the same customer type that
                                    // chose the account or contact lookup.
                                    CreateBillingLineItem(service, ent, dblHours, tracer, context, intPriceListType);
                                }
                            }
                            if (intStatecode == 0 && intStatuscode == 1)
                            {
                                UpdatingBillingLineItems(ent, xrm, service, tracer);
                            }
                        }
                    }
                    tracer.Trace("after Project");
                    // The four cases match the lookup order above: with no case, project or task,
                    // the account, or failing that the contact, is used, taking the renvinia fields
                    // when the price list type is 3.
                    if ((!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && ent.Contains("mtctb_accountid") && intPriceListType != 3)
                        || (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && !ent.Contains("mtctb_accountid") && ent.Contains("mtctb_contactid") && intPriceListType != 3)
                        || (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && ent.Contains("mtctb_accounttnb") && intPriceListType == 3)
                        || (!ent.Contains("mtctb_caseid") && !ent.Contains("mtctb_projectid") && !ent.Contains("mtctb_projecttaskid") && !ent.Contains("mtctb_accounttnb") && ent.Contains("mtctb_contacttnb") && intPriceListType == 3))
                                {
                                    if (retrievedEntity != null && !retrievedEntity.Attributes.Contains("mtctb_billingtype"))
                                    {
                                       {
                                            // Unlike the project branch, statuscode and statecode are
                                            // read without a presence check; a missing mtctb_name
                                            // is traced as empty.
                                            intStatuscode = ((OptionSetValue)(ent["statuscode"])).Value;
                                            intStatecode = ((OptionSetValue)(ent["statecode"])).Value;
                                            tracer.Trace("Name: " + ent.GetAttributeValue<string>("mtctb_name"));

                                            if (intStatecode == 1 && intStatuscode == 2)
                                                CreateBillingLineItem(service, ent, dblHours, tracer, context, intPriceListType);
                                            else if (intStatecode == 0 && intStatuscode == 1)
                                            {
                                                UpdatingBillingLineItems(ent, xrm, service, tracer);
                                            }
                                        }
                                    }
                                }

                }
            }
            else 
            {
                // Throwing InvalidPluginExecutionException cancels the operation and shows its
                // message to the user, so nothing on the posting is saved.
                throw new InvalidPluginExecutionException(" Please Purchase the License From Fabrikam");
            }

        }
    }
}
