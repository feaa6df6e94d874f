/*
 * Copies the work type cost rows that belong to a job's linked account or contact onto the job
 * itself, but only when the job's billing type option has the value 468780004. Execute reads the
 * Target entity and gets a customer type number from GetTypeofCustomer. That number picks the
 * lookup fields and entity sets to query: the mtctb_account and mtctb_contact sets when it is 3,
 * the standard Account and Contact sets otherwise. For each linked party whose own billing type
 * also has that value, Execute loads the party's cost rows and passes them to
 * createWorkTypeCostForJob, which queues copies that point at the job and saves them. The account
 * and contact branches run independently, so a job that has both can receive both sets of copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xrm;

namespace RENVINIAWorkTypeCost
{
   /// <summary>
   /// Plugin entry class; it holds no fields, so all state lives in the locals of each Execute
   /// call.
   /// </summary>
   public class GettingWTCForJob : IPlugin
    {


        public void Execute(IServiceProvider serviceProvider)
        {

            //Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Get a reference to the organization service.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null creates the service for the system user rather than the calling user,
            // so the queries and creates below run with that user's rights.
            IOrganizationService service = factory.CreateOrganizationService(null);

            ITracingService tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracing.Trace("start");
            // The helper receives this same context, so the rows it queues with AddObject are
            // saved through it.
            XrmContext xrmContext = new XrmContext(service);

            // When Target is absent or is not an Entity, target becomes null and the plugin does
            // nothing.
            Entity target = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] as Entity : null;

            if (target != null && target.Attributes.Contains("mtctb_billingtype"))
            {
                // The outer test only checks that the key is present, and this one also rejects a
                // null value before the cast below.
                if (target.Attributes.Contains("mtctb_billingtype") && target["mtctb_billingtype"] != null)
                {
                    if (((OptionSetValue)target["mtctb_billingtype"]).Value == 468780004)
                    {
                        // The settings query runs only after the billing type matches, so jobs
                        // with other billing types never pay for it.
                        int typeOfCustomer = GetTypeofCustomer(service);
                        // Any value other than 3, including the 0 returned when no setting exists,
                        // takes the standard Account/Contact branch.
                        if (typeOfCustomer == 3)
                        {
                            if (target.Attributes.Contains("mtctb_accounttnb") && target["mtctb_accounttnb"] != null)
                            {
                                tracing.Trace("AccountId :" + ((EntityReference)target["mtctb_accounttnb"]).Id);
                                var account = (from a in xrmContext.mtctb_accountSet
                                               where a.Id == ((EntityReference)target["mtctb_accounttnb"]).Id
                                               select a).SingleOrDefault();
                                // The party's own billing type must also be 468780004; a party
                                // without that attribute contributes no rows.
                                if (account.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)account["mtctb_billingtype"]).Value == 468780004)
                                {
                                    // Cost rows are matched through their mtctb_accounttnb lookup,
                                    // the field that points at the mtctb_account record.
                                    List<mtctb_worktypecost> wtccoll = (from w in xrmContext.mtctb_worktypecostSet
                                                                        where w.mtctb_accounttnb.Id == account.Id
                                                                        select w).ToList<mtctb_worktypecost>();
                                    tracing.Trace(wtccoll.Count.ToString());
                                    // Each helper call ends with its own SaveChanges, so the
                                    // account copies are saved before the contact branch starts.
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, tracing);
                                    tracing.Trace("Created Account");
                                }
                            }

                            // This test runs whether or not the account branch ran.
                            if (target.Attributes.Contains("mtctb_contacttnb") && target["mtctb_contacttnb"] != null)
                            {
                                var cont = (from a in xrmContext.mtctb_contactSet
                                            where a.Id == ((EntityReference)target["mtctb_contacttnb"]).Id
                                            select a).SingleOrDefault();

                                if (cont.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)cont["mtctb_billingtype"]).Value == 468780004)
                                {
                                    tracing.Trace("ContactId" + ((EntityReference)target["mtctb_contacttnb"]).Id);
                                    List<mtctb_worktypecost> wtccoll = (from w in xrmContext.mtctb_worktypecostSet
                                                                        where w.mtctb_contacttnb.Id == cont.Id
                                                                        select w).ToList<mtctb_worktypecost>();
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, tracing);
                                    tracing.Trace("Created Contact");
                                }
                            }

                        }
                        else
                        {
                            if (target.Attributes.Contains("mtctb_account") && target["mtctb_account"] != null)
                            {
                                tracing.Trace("AccountId :" + ((EntityReference)target["mtctb_account"]).Id);
                                // The else branch reads the standard Account set through the job's
                                // mtctb_account field, and the matching cost rows link through
                                // mtctb_accountid instead.
                                var account = (from a in xrmContext.AccountSet
                                               where a.Id == ((EntityReference)target["mtctb_account"]).Id
                                               select a).SingleOrDefault();
                                if (account.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)account["mtctb_billingtype"]).Value == 468780004)
                                {
                                    List<mtctb_worktypecost> wtccoll = (from w in xrmContext.mtctb_worktypecostSet
                                                                        where w.mtctb_accountid.Id == account.Id
                                                                        select w).ToList<mtctb_worktypecost>();
                                    tracing.Trace(wtccoll.Count.ToString());
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, tracing);
                                    tracing.Trace("Created Account");
                                }
                            }


                            // Same as the account branch, but it uses the job's mtctb_contactid
                            // lookup and the cost rows' mtctb_contactid field.
                            if (target.Attributes.Contains("mtctb_contactid") && target["mtctb_contactid"] != null)
                            {
                                var cont = (from a in xrmContext.ContactSet
                                            where a.Id == ((EntityReference)target["mtctb_contactid"]).Id
                                            select a).SingleOrDefault();

                                if (cont.Attributes.Contains("mtctb_billingtype") && ((OptionSetValue)cont["mtctb_billingtype"]).Value == 468780004)
                                {
                                    tracing.Trace("ContactId" + ((EntityReference)target["mtctb_contactid"]).Id);
                                    List<mtctb_worktypecost> wtccoll = (from w in xrmContext.mtctb_worktypecostSet
                                                                        where w.mtctb_contactid.Id == cont.Id
                                                                        select w).ToList<mtctb_worktypecost>();
                                    createWorkTypeCostForJob(wtccoll, target, xrmContext, tracing);
                                    tracing.Trace("Created Con");
                                }
                            }

                        }

                    }
                }
            }
        }

        /// <summary>
        /// Builds one new cost row per source row in wtccoll and saves them all in a single
        /// SaveChanges call. For example, three source rows give three new rows linked to the job.
        /// </summary>
        public void createWorkTypeCostForJob(List<mtctb_worktypecost> wtccoll, Entity target, XrmContext xrmContext,ITracingService traceing)
        {
            foreach (mtctb_worktypecost wtc in wtccoll)
            {
                mtctb_worktypecost wtcCreate = new mtctb_worktypecost();
                // Each copy points at the triggering record by its logical name and id, not at the
                // source party.
                wtcCreate.mtctb_jobid = new EntityReference(target.LogicalName, target.Id);
                wtcCreate.mtctb_cost = wtc.mtctb_cost;
                wtcCreate.mtctb_price = wtc.mtctb_price;
                wtcCreate.mtctb_worktype = wtc.mtctb_worktype;
                wtcCreate.mtctb_name = wtc.mtctb_name;
                // The resource lookup is copied only when the source has one, so copies of rows
                // without a resource leave it unset.
                if (wtc.mtctb_resourceid != null)
                 wtcCreate.mtctb_resourceid = wtc.mtctb_resourceid;

                // AddObject only queues the insert; nothing reaches the server until SaveChanges.
                xrmContext.AddObject(wtcCreate);
                traceing.Trace("created");
            }
            // When wtccoll is empty, nothing is queued and the call writes no records.
            xrmContext.SaveChanges();

        }

        /// <summary>
        /// Reads every column of the mtctb_timeandbillingsettings rows and uses only the first
        /// returned row. It returns that row's mtctb_customertype option value, or 0 when there are
        /// no rows or the field is absent.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("mtctb_timeandbillingsettings");
            query.ColumnSet = new ColumnSet(true);
            EntityCollection collection = service.RetrieveMultiple(query);
            if (collection.Entities.Count > 0)
            {
                if (collection.Entities[0].Contains("mtctb_customertype"))
                {
                    return (collection.Entities[0]["mtctb_customertype"] as OptionSetValue).Value;
                }
            }
            return 0;

        }

        
    }
}
