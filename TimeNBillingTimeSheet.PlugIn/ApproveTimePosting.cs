/*
 * Reacts to a state change of a timesheet by changing the state of the time postings that belong
 * to the same resource and fall within the timesheet's period. Execute reads the new State and
 * Status from the request and picks the customer attribute from the settings record through
 * GetTypeofCustomer. For an approve or a reopen it builds a FetchXML query over the posting dates.
 * It then moves each matching posting with its own SetStateRequest: to state 1, status 2 on
 * approve, skipping those already at status 2, and back to state 0, status 1 on reopen. Nothing
 * happens when the license check returns false or when the run is nested.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xrm;
namespace TimeNBillingTimeSheet.PlugIn
{
    public class ApproveTimePosting : IPlugin
    {

        #region IPlugin Members
        /// <summary>
        /// Only a request carrying an EntityMoniker is handled, and only the two state and status
        /// pairs tested below lead to any write; any other pair leaves the postings as they are.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the queries and the SetState calls below
            // are limited by that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            
                // The LINQ context wraps the same service and is used only to read the timesheet
                // and the user settings; the postings go through the plain service.
                XrmContext crm = new XrmContext(service);
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                // The license is checked before the depth test, so nested runs still query it; a
                // false result ends the run, and a license record without a validity flag makes
                // the check throw.
                if (LiceneCheck.checkLicensing(service))
                {
                    // Each SetState on a posting starts further plug-in runs at a greater depth;
                    // returning here keeps those runs from acting on the postings again.
                    if (context.Depth > 1)
                        return;
                    if (context.InputParameters.Contains("EntityMoniker") && context.InputParameters["EntityMoniker"] is EntityReference)
                    {
                        // If the timesheet is not found, it is null and reading its dates below
                        // throws.
                        mtctb_timesheet timesheet = crm.mtctb_timesheetSet.Where(ts => ts.Id == context.PrimaryEntityId).FirstOrDefault();
                        // Status and State are the new values requested for the timesheet, read as
                        // option set values from the same input parameters.
                        int status = ((OptionSetValue)context.InputParameters["Status"]).Value;
                        int state = ((OptionSetValue)context.InputParameters["State"]).Value;
                        // Only a customer type of 3 selects mtctb_accounttnb as the customer
                        // attribute; any other value, including the 0 returned when no settings
                        // record exists, selects mtctb_accountid.
                        int timeBillCustomerType = GetTypeofCustomer(service);
                        string customer = string.Empty;
                        string contact = string.Empty;
                        if (timeBillCustomerType == 3)
                        {
                            customer = "mtctb_accounttnb";
                            contact = "mtctb_contactid";
                        }
                        else
                        {
                            customer = "mtctb_accountid";
                            contact = "mtctb_contacttnb";
                        }

                        //timesheet approve
                        if (state == 1 && status == 468780002)
                        {
                            // The user's settings supply the time zone bias that turns the stored
                            // period bounds into calendar days.
                            var userSettings = crm.UserSettingsSet.Where(us => us.SystemUserId.Id ==context.UserId).FirstOrDefault();
                               
                            DateTime sdate = (DateTime)timesheet["mtctb_startdate"];
                            DateTime edate = (DateTime)timesheet["mtctb_enddate"];                          
                            // The bias is taken as its absolute value in minutes and added to both
                            // bounds, whatever its sign: for a bias of 120, an end value at 22:00
                            // becomes 00:00 on the next day, so the formatted end day moves
                            // forward by one.
                            double minutes = Math.Abs(Convert.ToDouble(userSettings["timezonebias"].ToString()));                          
                            sdate=sdate.AddMinutes(minutes);
                            edate=edate.AddMinutes(minutes);
                            // Only the yyyy-MM-dd day is kept, and the on-or-after and
                            // on-or-before conditions make both end days inclusive.
                            string startdate = sdate.ToString("yyyy-MM-dd");
                            string enddate = edate.ToString("yyyy-MM-dd");
                                // The query matches postings of the timesheet's resource within
                                // those days, in name order; it does not test which timesheet a
                                // posting is linked to.
                                var fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                  "<entity name='mtctb_timeposting'>" +
                   "<attribute name='mtctb_timepostingid' />"+
                    "<attribute name='mtctb_timesheetid' />" +                    
                    "<attribute name='mtctb_name' />"+
                    "<attribute name='mtctb_description' />" +
                    "<attribute name='mtctb_timepostdate' />"+
                    "<attribute name='mtctb_projecttaskid' />" +
                    "<attribute name='mtctb_worktypeid' />" +
                    "<attribute name='mtctb_projectid' />"+
                    "<attribute name='" + customer + "' />" +
                    "<attribute name='mtctb_caseid' />" +
                    "<attribute name='mtctb_billablehours' />"+
                    "<attribute name='mtctb_actualbillablehours' />"+
                    "<attribute name='mtctb_nonbillablehours' />" +
                    "<attribute name='" + customer + "' />" + 
                    "<attribute name='statuscode' />"+
                    "<attribute name='createdby' />" +
                    "<order attribute='mtctb_name' descending='false' />" +
                    "<filter type='and'>" +
                    "<filter type='and'>" +
                      "<condition attribute='mtctb_timepostdate' operator='on-or-after' value='" + startdate + "' />" +
                      "<condition attribute='mtctb_timepostdate' operator='on-or-before' value='" + enddate + "' />" +
                    "</filter>" +
                    "<condition attribute='mtctb_resourceid' operator='eq' value='" + ((EntityReference)timesheet["mtctb_resourceid"]).Id + "' />" +
                    "</filter>" +
                  "</entity>" +
               "</fetch>";

                            var fetchExp = new FetchExpression(fetch);
                            var entityCollection = service.RetrieveMultiple(fetchExp);
                            if (entityCollection.Entities.Count > 0)
                            {
                                // ToList copies the entities before the loop, so each SetState
                                // call works from that fixed set.
                                foreach (var timePost in entityCollection.Entities.ToList())
                                {
                                	//Don't update already posted records
									if(((OptionSetValue)timePost["statuscode"]).Value != 2)
									{
										// Each posting gets its own SetState request to state 1,
										// status 2, the same status the check above skips, so a
										// rerun leaves postings that were already moved untouched.
										SetStateRequest request = new SetStateRequest();
										request.EntityMoniker = new EntityReference(mtctb_timeposting.EntityLogicalName, timePost.Id);
										request.State = new OptionSetValue(1);
										request.Status = new OptionSetValue(2);
										service.Execute(request);
									}
                                }
                            }
                        }
                        //timesheet reopen
                        if (state == 0 && status == 1)
                        {
                            // Reopen repeats the approve branch's time zone and date steps, so
                            // both branches select the same postings for a given timesheet.
                            var userSettings = crm.UserSettingsSet.Where(us => us.SystemUserId.Id == context.UserId).FirstOrDefault();

                            DateTime sdate = (DateTime)timesheet["mtctb_startdate"];
                            DateTime edate = (DateTime)timesheet["mtctb_enddate"];
                            double minutes = Math.Abs(Convert.ToDouble(userSettings["timezonebias"].ToString()));
                            sdate = sdate.AddMinutes(minutes);
                            edate = edate.AddMinutes(minutes);
                            string startdate = sdate.ToString("yyyy-MM-dd");
                            string enddate = edate.ToString("yyyy-MM-dd");

                            var fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                  "<entity name='mtctb_timeposting'>" +
                   "<attribute name='mtctb_timepostingid' />" +
                    "<attribute name='mtctb_timesheetid' />" +
                    "<attribute name='mtctb_name' />" +
                    "<attribute name='mtctb_description' />" +
                    "<attribute name='mtctb_timepostdate' />" +
                    "<attribute name='mtctb_projecttaskid' />" +
                    "<attribute name='mtctb_worktypeid' />" +
                    "<attribute name='mtctb_projectid' />" +
                    "<attribute name='" + customer + "' />" +
                    "<attribute name='mtctb_caseid' />" +
                    "<attribute name='mtctb_billablehours' />" +
                    "<attribute name='mtctb_billinglineitem' />"+
                    "<attribute name='mtctb_actualbillablehours' />" +
                    "<attribute name='mtctb_nonbillablehours' />" +
                    "<attribute name='" + customer + "' />" +
                    "<attribute name='statuscode' />" +
                    "<attribute name='createdby' />" +
                    "<order attribute='mtctb_name' descending='false' />" +
                    "<filter type='and'>" +
                    "<filter type='and'>" +
                    "<condition attribute='mtctb_timepostdate' operator='on-or-after' value='" + startdate + "' />" +
                    "<condition attribute='mtctb_timepostdate' operator='on-or-before' value='" + enddate +"' />" +
                    "</filter>" +
                    "<condition attribute='mtctb_resourceid' operator='eq' value='" + ((EntityReference)timesheet["mtctb_resourceid"]).Id + "' />" +
                    "</filter>" +
                  "</entity>" +
               "</fetch>";
                           
                            var fetchExp = new FetchExpression(fetch);
                            var entityCollection = service.RetrieveMultiple(fetchExp);
                            if (entityCollection.Entities.Count > 0)
                            {
                                // The trace records how many postings the reopen will move.
                                tracingService.Trace("Timeposting count::" + entityCollection.Entities.Count);


                                
                                foreach (var timePost in entityCollection.Entities.ToList())
                                {
                                    // Unlike approve, every matched posting is set back to state
                                    // 0, status 1 whatever its current status, with one request
                                    // each.
                                    SetStateRequest request = new SetStateRequest();
                                    request.EntityMoniker = new EntityReference(mtctb_timeposting.EntityLogicalName, timePost.Id);
                                    request.State = new OptionSetValue(0);
                                    request.Status = new OptionSetValue(1);
                                    service.Execute(request);
                                
                                }
                            }
                        }
                    }
                }

           
        }
      
        
        /// <summary>
        /// Reads every settings record with all columns and uses only the first one returned; it
        /// gives back the customer type's option value, or 0 when there is no record or the
        /// attribute is absent.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {
           
            QueryExpression settingsQuery = new QueryExpression("mtctb_timeandbillingsettings");
            settingsQuery.ColumnSet = new ColumnSet(true);
            EntityCollection settings = service.RetrieveMultiple(settingsQuery);
            if (settings.Entities.Count > 0)
            {

                if (settings.Entities[0].Contains("mtctb_customertype"))
                {
                    return (settings.Entities[0]["mtctb_customertype"] as OptionSetValue).Value;
                }
            }
            return 0;

        }     
        #endregion
    }
}
