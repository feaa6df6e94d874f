/*
 * Copies work type cost rows onto the target record when the plugin runs on a record that has no
 * project and whose billing type option is 468780004. Execute reads the customer type from the
 * first time-and-billing settings row. That value decides whether the custom mtctb account and
 * contact tables or the built-in Account and Contact tables are used. If the referenced customer
 * carries the same billing type, every work type cost row linked to that customer is handed to
 * createWorkTypeCostForJob. That method queues a copy of each row on the shared XrmContext and
 * writes them all in one SaveChanges call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xrm;
using System.ServiceModel;

namespace RENVINIAWorkTypeCost
{
    /// <summary>
    /// Implemented as an IPlugin, so all of its work starts from Execute with the services taken
    /// from the provider.
    /// </summary>
    public class GettingWTCForJobTasks : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null asks for a service that runs as the SYSTEM user, so the lookups and
            // creates below do not depend on the caller's privileges.
            var service = factory.CreateOrganizationService(null);
            var traceService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            traceService.Trace("start");

            // This one context instance is used for every LINQ query here and is passed on to
            // createWorkTypeCostForJob, which tracks the new rows on it until SaveChanges.
            var xrmContext = new XrmContext(service);
            // The target is the record the plugin fired on; it is null when the input has no
            // Target or it is not an Entity.
            var target = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] as Entity : null;
            // Tasks tied to a project are skipped entirely; only tasks outside a project, with
            // the project lookup absent or empty, get copied rows.
            if (!target.Attributes.Contains("mtctb_projectid") || target["mtctb_projectid"] == null)
            {
                if (target.Attributes.Contains("mtctb_billingtype") && target["mtctb_billingtype"] != null)
                {
                    // The task must carry option value 468780004, and the customer checked below
                    // must carry the same value, before anything is copied.
                    if (((OptionSetValue)target["mtctb_billingtype"]).Value == 468780004)
                    {
                        // Example: a settings row with customer type 3 takes the branch over the
                        // custom mtctb account and contact tables. Any other value, including the
                        // 0 returned when no settings row or no customer type exists, takes the
                        // built-in Account and Contact branch.
                        int typeOfCustomer = GetTypeofCustomer(service);

                        if (typeOfCustomer == 3)
                        {

                            // The account lookup takes precedence. When both account and contact
                            // are set, only the account's cost rows are copied, and the contact is
                            // used only when the account lookup is missing or null.
                            if (target.Attributes.Contains("mtctb_accounttnb") && target["mtctb_accounttnb"] != null)
                            {
                                traceService.Trace("AccountId :" + ((EntityReference)target["mtctb_accounttnb"]).Id);
                                var account = xrmContext.mtctb_accountSet.SingleOrDefault(a => a.Id == ((EntityReference)target["mtctb_accounttnb"]).Id);
                                if (account.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)account["mtctb_billingtype"]).Value == 468780004)
                                {
                                    // Every work type cost row whose mtctb_accounttnb lookup
                                    // points at this account is fetched; these rows act as
                                    // templates and are not themselves changed.
                                    var wtccoll = xrmContext.mtctb_worktypecostSet.Where(w => w.mtctb_accounttnb.Id == account.Id).ToList();
                                    traceService.Trace(wtccoll.Count.ToString());
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, traceService);
                                    traceService.Trace("Created Account");
                                }
                            }
                            else if (target.Attributes.Contains("mtctb_contacttnb") && target["mtctb_contacttnb"] != null)
                            {
                                var cont = xrmContext.mtctb_contactSet.SingleOrDefault(a => a.Id == ((EntityReference)target["mtctb_contacttnb"]).Id);
                                if (cont.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)cont["mtctb_billingtype"]).Value == 468780004)
                                {
                                    traceService.Trace("ContactId" + ((EntityReference)target["mtctb_contacttnb"]).Id);
                                    // Matching works as in the account case, but on the
                                    // mtctb_contacttnb lookup of the cost rows.
                                    var wtccoll = xrmContext.mtctb_worktypecostSet.Where(w => w.mtctb_contacttnb.Id == cont.Id).ToList();
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, traceService);
                                    traceService.Trace("Created Contact");

                                }
                            }



                        }
                        else
                        {

                            // This branch mirrors the one above but reads the task's
                            // mtctb_accountid and mtctb_contactid lookups and matches cost rows on
                            // lookups of the same names.
                            if (target.Attributes.Contains("mtctb_accountid") && target["mtctb_accountid"] != null)
                            {
                                traceService.Trace("AccountId :" + ((EntityReference)target["mtctb_accountid"]).Id);
                                var account = xrmContext.AccountSet.SingleOrDefault(a => a.Id == ((EntityReference)target["mtctb_accountid"]).Id);
                                if (account.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)account["mtctb_billingtype"]).Value == 468780004)
                                {
                                    var wtccoll = xrmContext.mtctb_worktypecostSet.Where(w => w.mtctb_accountid.Id == account.Id).ToList();
                                    traceService.Trace(wtccoll.Count.ToString());
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, traceService);
                                    traceService.Trace("Created Account");
                                }
                            }
                            else if (target.Attributes.Contains("mtctb_contactid") && target["mtctb_contactid"] != null)
                            {
                                var cont = xrmContext.ContactSet.SingleOrDefault(a => a.Id == ((EntityReference)target["mtctb_contactid"]).Id);
                                if (cont.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)cont["mtctb_billingtype"]).Value == 468780004)
                                {
                                    traceService.Trace("ContactId" + ((EntityReference)target["mtctb_contactid"]).Id);
                                    var wtccoll = xrmContext.mtctb_worktypecostSet.Where(w => w.mtctb_contactid.Id == cont.Id).ToList();
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, traceService);

                                    traceService.Trace("Created Contact");

                                }
                            }







                        }
                    }


                }
            }

        }

        /// <summary>
        /// Builds one new work type cost for each template row, copying cost, price, work type and
        /// name. The new rows are only added to the context inside the loop and are written by a
        /// single SaveChanges afterwards, so an empty list creates nothing.
        /// </summary>
        public void createWorkTypeCostForJob(List<mtctb_worktypecost> wtccoll, Entity target, XrmContext xrmContext, ITracingService traceing)
        {
            foreach (var wtc in wtccoll)
            {
                var newWtc = new mtctb_worktypecost();
                // The lookup is built from the target's own logical name and id, so each copy
                // attaches to whichever record triggered the plugin.
                newWtc.mtctb_jobtaskid = new EntityReference(target.LogicalName, target.Id);

                newWtc.mtctb_cost = wtc.mtctb_cost;
                newWtc.mtctb_price = wtc.mtctb_price;

                newWtc.mtctb_worktype = wtc.mtctb_worktype;
                newWtc.mtctb_name = wtc.mtctb_name;
                // The resource is copied only when the template has one; otherwise the new row's
                // resource is left unset.
                if (wtc.mtctb_resourceid != null)
                    newWtc.mtctb_resourceid = wtc.mtctb_resourceid;
                xrmContext.AddObject(newWtc);

                traceing.Trace("created");
            }
            xrmContext.SaveChanges();
        }

        /// <summary>
        /// Queries the settings table with every column, no filter and no ordering, and uses only
        /// the first returned row. It returns that row's mtctb_customertype option value, or 0 when
        /// no row exists or the attribute is absent.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {

            QueryExpression mtctb_timeandbillingsettings = new QueryExpression();
            mtctb_timeandbillingsettings.EntityName = "mtctb_timeandbillingsettings";
            mtctb_timeandbillingsettings.ColumnSet = new ColumnSet(true);

            EntityCollection entCol = ((IOrganizationService)service).RetrieveMultiple(mtctb_timeandbillingsettings);
            if (entCol.Entities.Count > 0)
            {
                if (entCol.Entities[0].Contains("mtctb_customertype"))
                {

                    return (entCol.Entities[0]["mtctb_customertype"] as OptionSetValue).Value;
                }
            }
            return 0;
        }
    }
}
