/*
 * Reports whether the licensing row named TimeNBilling is marked valid. The check queries
 * mtc_licensing through a RetrieveMultipleRequest, looks only at the first match, and returns
 * false when no row matches.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace RENVINIAWorkTypeCost
{
    class LiceneCheck
    {
        /// <summary>
        /// There are three outcomes: true when mtc_isvalid is true, false when it is false or no
        /// row matches, and an exception when the matching row lacks the flag or holds null.
        /// </summary>
        public static bool checkLicensing(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("mtc_licensing");
            query.ColumnSet = new ColumnSet(true);
            query.Criteria.AddCondition("mtc_name", ConditionOperator.Equal, "TimeNBilling");
            RetrieveMultipleRequest request = new RetrieveMultipleRequest();
            request.Query = query;
            RetrieveMultipleResponse response = (RetrieveMultipleResponse)service.Execute(request);
            if (response.EntityCollection.Entities.Count > 0)
            {
                var licenseObj = response.EntityCollection.Entities.FirstOrDefault();
                if (licenseObj.Attributes.Contains("mtc_isvalid") && licenseObj.Attributes["mtc_isvalid"] != null)
                {
                    if ((bool)licenseObj.Attributes["mtc_isvalid"] == true)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    throw new Exception(" Please Purchase the License From Fabrikam ");
                }
            }
            return false;
        }
    }
}
