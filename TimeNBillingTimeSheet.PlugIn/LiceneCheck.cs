/*
 * Decides whether the plug-ins may act by reading licensing records named TimeNBilling through a
 * RetrieveMultiple request. When at least one is found, the first one's mtc_isvalid flag is the
 * answer, and a missing or null flag throws an exception instead of returning. With no matching
 * record the result is false.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Xrm;
namespace TimeNBillingTimeSheet.PlugIn
{
    public class LiceneCheck 
    {
        public static  bool checkLicensing( IOrganizationService service)
        {
            QueryExpression taskQuery = new QueryExpression("mtc_licensing");
            taskQuery.ColumnSet = new ColumnSet(true);
            taskQuery.Criteria.AddCondition(new ConditionExpression("mtc_name", ConditionOperator.Equal, "TimeNBilling"));
            RetrieveMultipleRequest retrieveMultiple = new RetrieveMultipleRequest();
            retrieveMultiple.Query = taskQuery;
            RetrieveMultipleResponse retrieved = (RetrieveMultipleResponse)service.Execute(retrieveMultiple);
            if (retrieved.EntityCollection.Entities.Count > 0)
            {
                // With several matching records, only the first one returned is checked; the query
                // does not set their order.
                Entity result=retrieved.EntityCollection.Entities.FirstOrDefault();
                if (result.Attributes.Contains("mtc_isvalid") && result.Attributes["mtc_isvalid"] != null)
                {
                    if ((bool)result.Attributes["mtc_isvalid"])
                        return true;
                    else
                        return false;

                }
                else
                    throw new InvalidProgramException(" Please Purchase the License From Veltrano ");
            }
            return false;
            
            
        }
    }
}
