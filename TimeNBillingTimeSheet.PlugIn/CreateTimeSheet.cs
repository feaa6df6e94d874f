using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xrm;
namespace TimeNBillingTimeSheet.PlugIn
{
    public partial class CreateTimeSheet : IPlugin
    {
        /// <summary>
        /// On Create of a timesheet, links to it the resource's time postings dated within the
        /// timesheet period. Does nothing unless a valid license record exists.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            XrmContext crm = new XrmContext(service);
            if (LiceneCheck.checkLicensing(service))
            {
                // The updates below fire further plug-ins at a greater depth; this return keeps
                // those nested runs from acting again.
                if (context.Depth > 1)
                    return;
                mtctb_timesheet timesheet = crm.mtctb_timesheetSet.Where(ts => ts.Id == context.PrimaryEntityId).FirstOrDefault();
                // The same days as ApproveTimePosting selects: the dates are shifted by the user's
                // time zone bias, cut to calendar days, and both end days are inclusive.
                var userSettings = crm.UserSettingsSet.Where(us => us.SystemUserId.Id == context.UserId).FirstOrDefault();
                double minutes = Math.Abs(Convert.ToDouble(userSettings["timezonebias"].ToString()));
                DateTime sdate = ((DateTime)timesheet["mtctb_startdate"]).AddMinutes(minutes);
                DateTime edate = ((DateTime)timesheet["mtctb_enddate"]).AddMinutes(minutes);
                QueryExpression query = new QueryExpression(mtctb_timeposting.EntityLogicalName);
                query.Criteria.AddCondition("mtctb_timepostdate", ConditionOperator.OnOrAfter, sdate.ToString("yyyy-MM-dd"));
                query.Criteria.AddCondition("mtctb_timepostdate", ConditionOperator.OnOrBefore, edate.ToString("yyyy-MM-dd"));
                query.Criteria.AddCondition("mtctb_resourceid", ConditionOperator.Equal, ((EntityReference)timesheet["mtctb_resourceid"]).Id);
                foreach (Entity timePost in service.RetrieveMultiple(query).Entities)
                {
                    Entity link = new Entity(mtctb_timeposting.EntityLogicalName, timePost.Id);
                    link["mtctb_timesheetid"] = new EntityReference(mtctb_timesheet.EntityLogicalName, timesheet.Id);
                    service.Update(link);
                }
            }
        }


        /// <summary>
        /// Reads the customer type option from the first time and billing settings record; returns
        /// 0 when there is no record or the field is unset.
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

    }
}
