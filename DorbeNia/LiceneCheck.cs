/*
 * Provides static helpers for licensing and Time and Billing settings. One checks that a licensing
 * row is flagged valid, one reads the first settings row, and one lists the users linked to
 * settings rows. Another turns a key string into a "number-digits" text form by shifting its
 * characters and reading hex parts. The helpers share no state, and each call runs its own query
 * or its own string steps.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DorbeNia
{
    class LiceneCheck
    {
        /// <summary>
        /// Returns true only when the first licensing row named TimeNBilling has lantebex_isvalid
        /// set to true. It returns false when no such row exists or the flag is false, and throws
        /// when the flag is absent or null.
        /// </summary>
        public static bool checkLicensing(IOrganizationService service, IPluginExecutionContext context)
        {

            // No sort order is set, so which matching row counts as first is up to the service.
            QueryExpression query = new QueryExpression("lantebex_licensing");
            query.ColumnSet = new ColumnSet(true);
            query.Criteria.AddCondition(new ConditionExpression("lantebex_name", ConditionOperator.Equal, "TimeNBilling"));
            RetrieveMultipleRequest req = new RetrieveMultipleRequest();
            req.Query = query;
            RetrieveMultipleResponse request = (RetrieveMultipleResponse)service.Execute(req);
            if (request.EntityCollection.Entities.Count > 0)
            {
                Entity thentity = request.EntityCollection.Entities.FirstOrDefault();
                if (thentity.Attributes.Contains("lantebex_isvalid") && thentity.Attributes["lantebex_isvalid"] != null)
                {
                    // The unboxing cast throws InvalidCastException if the stored value is not a
                    // bool.
                    if ((bool)thentity.Attributes["lantebex_isvalid"])
                        return true;
                    else return false;
                }
                else

                    throw new Exception(" Please Purchase the License From LANTEBEX ");
            }
            return false;
        }

        public static Entity getSettingsRecord(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("mtctb_timeandbillingsettings");
            query.ColumnSet = new ColumnSet(true);
            // The query has no filter or order, so the first row returned is used. Callers get
            // null when no settings row exists and must check for it.
            EntityCollection collection = service.RetrieveMultiple(query);
            if (collection.Entities.Count > 0)
            {
                return collection.Entities.ElementAt(0);
            }
            else return null;
        }

        public static EntityCollection getUsersCount(IOrganizationService service)
        {

            var enForFetch = "mtctb_timeandbillingsettings";
            var enFrom = "systemuser";
            var enLinkEntity = "mtctb_mtctb_timeandbillingsettings_systemuser";
            // Despite the method's name, the result is the user rows themselves, not a count. Two
            // inner joins pass through the intersect entity, so only users linked to at least one
            // settings record are returned.
            var from = new QueryExpression(enFrom);

            from.ColumnSet = new ColumnSet(true);
            var enLinkFromPrecentage = new LinkEntity
            {
                LinkFromEntityName = enFrom,
                LinkToEntityName = enLinkEntity,
                LinkFromAttributeName = "systemuserid",
                LinkToAttributeName = "systemuserid",
                JoinOperator = JoinOperator.Inner
            };

            var lintToFetchPercentage = new LinkEntity
            {

                LinkFromEntityName = enLinkEntity,
                LinkToEntityName = enForFetch,
                LinkFromAttributeName = "mtctb_timeandbillingsettingsid",
                LinkToAttributeName = "mtctb_timeandbillingsettingsid",
                JoinOperator = JoinOperator.Inner

            };

            enLinkFromPrecentage.LinkEntities.Add(lintToFetchPercentage);
            from.LinkEntities.Add(enLinkFromPrecentage);
            EntityCollection percentageEntityCollection = service.RetrieveMultiple(from); ;
            return percentageEntityCollection;



        }

        public static string GetUsers(String StrKey)
        {
            // A null or empty key returns null without decoding.
            if (StrKey != null && StrKey != "")
            {
                String userString = Decrypt(StrKey);
                // The decoded text needs at least four dash-separated parts, or indexing throws. A
                // part that is not valid hex makes Convert.ToInt32 throw FormatException.
                String[] substrings = userString.Split('-');
                string s1 = substrings[0] + substrings[1];
                // For example, parts "1A" and "2B" join to "1A2B", which is hex for 6699.
                // Subtracting 555 then gives 6144.
                int s1Value = Convert.ToInt32(s1, 16);
                string string2 = Convert.ToInt32(substrings[2], 16).ToString() + Convert.ToInt32(substrings[3], 16).ToString();
                // Parts 3 and 4 are each turned into decimal text and joined. For example, "1" and
                // "186A0" give "1" + "100000" = "1100000". That result has exactly 7 characters,
                // so it is padded to "01100000".
                if (string2.Length == 7) string2 = string2.Insert(0, "0");
                int returnString = s1Value - 555;
                return returnString.ToString() + "-" + string2;
            }
            else return null;
        }

        private static string Decrypt(String Text)
        {
            try
            {
                // Each character code is lowered by 19. If anything throws, an empty string is
                // returned, and GetUsers then fails when it reads the second part.
                char[] chars = Text.ToCharArray();
                Text = "";
                for (int i = 0; i < chars.Length; i++)
                {
                    chars[i] = (char)(chars[i] - 19);
                    Text += chars[i];
                }
                return Text;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
