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
        /// Reads the customer type option from the first time and billing settings record; returns
        /// 0 when there is no record or the field is unset.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {
           
            QueryExpression taskQuery = new QueryExpression("mtctb_timeandbillingsettings");
            taskQuery.ColumnSet = new ColumnSet(true);
            EntityCollection tasks = service.RetrieveMultiple(taskQuery);
            if (tasks.Entities.Count > 0)
            {

                if (tasks.Entities[0].Contains("mtctb_customertype"))
                {
                    return (tasks.Entities[0]["mtctb_customertype"] as OptionSetValue).Value;
                }
            }
            return 0;

        }     

    }
}
