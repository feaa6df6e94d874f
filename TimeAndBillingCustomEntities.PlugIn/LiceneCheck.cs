/*
 * Decides whether the plug-in is licensed by looking up licensing records named TimeNBilling and
 * reading the validity flag of the first one returned. The result is true only when that flag is
 * true. If no record matches, it returns false. A matching record with no flag value throws, which
 * stops the caller.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TimeAndBillingCustomEntities.PlugIn
{
    internal class LiceneCheck
    {
        public static bool checkLicensing(IOrganizationService service)
        {
            QueryExpression qe = new QueryExpression("lantebex_licensing");
            qe.ColumnSet = new ColumnSet(true);
            qe.Criteria.AddCondition(new ConditionExpression("lantebex_name", ConditionOperator.Equal, "TimeNBilling"));
            RetrieveMultipleRequest request = new RetrieveMultipleRequest();
            request.Query = qe;
            RetrieveMultipleResponse response = (RetrieveMultipleResponse)service.Execute(request);
            if (response.EntityCollection.Entities.Count > 0)
            {
                // All columns of every match are fetched, but only the first record is examined.
                Entity t = response.EntityCollection.Entities.FirstOrDefault();
                if (t.Attributes.Contains("lantebex_isvalid") && t.Attributes["lantebex_isvalid"] != null)
                {
                    if ((bool)t.Attributes["lantebex_isvalid"])
                        return true;
                    else
                        return false;
                }
                else throw new Exception(" Please Purchase the License From LANTEBEX ");
            }
            return false;
        }
    }
}
