/*
 * Enforces time-posting rules for mtctb_timeposting records and keeps their hour fields
 * consistent, inside a Dynamics plugin. On Create it loads the posting's resource and rejects a
 * post dated after today's UTC date unless the resource allows future posts. It then checks the
 * resource's per-target permission flag for the first lookup that is set, using GetTypeofCustomer
 * to pick which account and contact fields apply. On Update it compares Target with the "preimage"
 * pre-entity image and rebuilds the three hour fields from whichever ones changed. All changes are
 * written back into the Target entity, and any refusal is an InvalidPluginExecutionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk.Messages;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk.Query;
namespace DorbeNia
{
    public class ValidateTimepostForFutureDates : IPlugin
    {
        /// <summary>
        /// Both the Create and Update branches run only after the licence check passes; a failed
        /// check rejects the whole operation with an exception.
        /// </summary>
        public void Execute(System.IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The organization service runs as the calling user, so the resource and settings
            // queries below see only what that user can read.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            Xrm.XrmContext xrmContext = new Xrm.XrmContext(service);

            // Returns at once when this execution was started by another plugin or workflow
            // operation, so nested calls skip every check and every hour change below.
            if (context.Depth > 1)
                return;


            System.DateTime? timePostdate = null;
            Boolean canTimePostForfutureDate = false;

            System.Guid caseId = System.Guid.Empty;
            System.Guid projectId = System.Guid.Empty;
            System.Guid accountId = System.Guid.Empty;
            System.Guid contactId = System.Guid.Empty;
            System.Guid projectTaskId = System.Guid.Empty;
            // Hour values are held as whole ints; decimal values in the record are truncated or
            // rounded by the Convert calls that fill these.
            int nonBillable = 0;
            int actualBillablehours = 0;
            int preNonBillable = 0;
            int preBillable = 0;
            int preActBillable = 0;
            int totHours = 0;

            if (LiceneCheck.checkLicensing(service, context))
            {
                if (context.MessageName == "Create")
                {
                    Entity target = context.InputParameters["Target"] as Entity;
                    if (target.LogicalName == "mtctb_timeposting")
                    {

                        if (target.Attributes.Contains("mtctb_resourceid"))
                        {
                            // Looks up the resource named by the posting through the early-bound
                            // LINQ context; FirstOrDefault yields null when no resource has that
                            // id.
                            var resource = xrmContext.mtctb_resourceSet.Where((r) => r.Id == ((EntityReference)target["mtctb_resourceid"]).Id).FirstOrDefault();

                            if (target.Attributes.Contains("mtctb_timepostdate"))
                            {
                                // Only the calendar parts of the two dates are compared, so time
                                // of day never counts and a post dated today is always allowed.
                                var currentDate = DateTime.UtcNow;
                                timePostdate = ((DateTime)(target.Attributes["mtctb_timepostdate"]));

                                if (timePostdate != null)
                                {
                                    int onlyDate = ((DateTime)timePostdate).Day;
                                    int onlyMonth = ((DateTime)timePostdate).Month;
                                    int onlyYear = ((DateTime)timePostdate).Year;

                                    int currentDay = currentDate.Day;
                                    int currentMonth = currentDate.Month;
                                    int currentYear = currentDate.Year;
                                    Boolean isFutureDate = false;

                                    // The year, then month, then day are compared in order.
                                    // Example: same year, posting month 7 against current month 6
                                    // is future regardless of day; same year and month, day 12
                                    // against day 11 is future; an earlier year is never future.
                                    if (onlyYear == currentYear)
                                    {
                                        if (onlyMonth == currentMonth)
                                        {
                                            if (onlyDate > currentDay)
                                            {
                                                isFutureDate = true;
                                            }
                                        }
                                        else if (onlyMonth > currentMonth)
                                        {
                                            isFutureDate = true;
                                        }
                                    }
                                    else if (onlyYear > currentYear)
                                    {
                                        isFutureDate = true;
                                    }

                                    if (isFutureDate)
                                    {
                                        // A resource with no value for the future-dates flag is
                                        // treated as not allowed.
                                        canTimePostForfutureDate = resource.Contains("mtctb_cantimepostforfuturedates") ? ((bool)(resource["mtctb_cantimepostforfuturedates"])) : false;
                                        tracer.Trace("Can Time Post for future" + canTimePostForfutureDate);
                                        if (!canTimePostForfutureDate)
                                        {
                                            throw new InvalidPluginExecutionException("You do not have privilages to time post for future dates");
                                        }
                                    }
                                }
                            }

                            // The customer type from the settings record decides, further down,
                            // whether the tnb or the plain account and contact lookups are
                            // checked.
                            int typeOfCustomer = GetTypeofCustomer(service);

                            // The lookups are tested in a fixed order: issue, project task,
                            // project, case, then account or contact. Only the first one present
                            // on the Target is checked, so a posting with both an issue and a
                            // project is judged on the issue flag alone.
                            if (target.Attributes.Contains("mtctb_issueid"))
                            {
                                caseId = ((EntityReference)target["mtctb_issueid"]).Id;
                                // An empty id counts as no link, and no permission is required for
                                // it.
                                if (caseId != System.Guid.Empty)
                                {
                                    var canTimePost = resource.Contains("mtctb_cantimepostforissue") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforissue") : false;
                                    if (!canTimePost)
                                    {
                                        throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Issue");
                                    }
                                }
                            }
                            else if (target.Attributes.Contains("mtctb_projecttaskid"))
                            {
                                projectTaskId = ((EntityReference)target["mtctb_projecttaskid"]).Id;
                                if (projectTaskId != System.Guid.Empty)
                                {
                                    var canTimePost = resource.Contains("mtctb_cantimepostforjobtask") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforjobtask") : false;
                                    if (!canTimePost)
                                    {
                                        throw new InvalidPluginExecutionException("Do not have privilages to TimePost for JobTask");
                                    }
                                }
                            }
                            else if (target.Attributes.Contains("mtctb_projectid"))
                            {
                                projectId = ((EntityReference)target["mtctb_projectid"]).Id;
                                if (projectId != System.Guid.Empty)
                                {
                                    var canTimePost = resource.Contains("mtctb_cantimepostforjob") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforjob") : false;
                                    if (!canTimePost)
                                    {
                                        throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Job");
                                    }
                                }
                            }
                            else if (target.Attributes.Contains("mtctb_caseid"))
                            {
                                caseId = ((EntityReference)target["mtctb_caseid"]).Id;
                                if (caseId != System.Guid.Empty)
                                {
                                    var canTimePost = resource.Contains("mtctb_cantimepostforcase") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforcase") : false;
                                    if (!canTimePost)
                                    {
                                        throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Case");
                                    }
                                }
                            }
                            else if (typeOfCustomer == 3)
                            {
                                // The account lookup wins over the contact lookup when both are
                                // filled; only one flag is checked.
                                if (target.Attributes.Contains("mtctb_accounttnb"))
                                {
                                    accountId = ((EntityReference)target["mtctb_accounttnb"]).Id;
                                    if (accountId != System.Guid.Empty)
                                    {
                                        var canTimePost = resource.Contains("mtctb_cantimepostforaccount") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforaccount") : false;
                                        if (!canTimePost)
                                        {
                                            throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Account");
                                        }
                                    }
                                }
                                else if (target.Attributes.Contains("mtctb_contacttnb"))
                                {
                                    contactId = ((EntityReference)target["mtctb_contacttnb"]).Id;
                                    if (contactId != System.Guid.Empty)
                                    {
                                        var canTimePost = resource.Contains("mtctb_cantimepostforcontact") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforcontact") : false;
                                        if (!canTimePost)
                                        {
                                            throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Contact");
                                        }
                                    }
                                }

                            }
                            else
                            {
                                if (target.Attributes.Contains("mtctb_accountid"))
                                {
                                    accountId = ((EntityReference)target["mtctb_accountid"]).Id;
                                    if (accountId != System.Guid.Empty)
                                    {
                                        var canTimePost = resource.Contains("mtctb_cantimepostforaccount") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforaccount") : false;
                                        if (!canTimePost)
                                        {
                                            throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Account");
                                        }
                                    }
                                }
                                else if (target.Attributes.Contains("mtctb_contactid"))
                                {
                                    contactId = ((EntityReference)target["mtctb_contactid"]).Id;
                                    if (contactId != System.Guid.Empty)
                                    {
                                        var canTimePost = resource.Contains("mtctb_cantimepostforcontact") ? resource.GetAttributeValue<bool>("mtctb_cantimepostforcontact") : false;
                                        if (!canTimePost)
                                        {
                                            throw new InvalidPluginExecutionException("Do not have privilages to TimePost for Contact");
                                        }
                                    }
                                }
                            }
                            // Each hour value is turned into text and parsed as an int, so a value
                            // whose text is not a whole number makes Convert.ToInt32 throw a
                            // FormatException.
                            nonBillable = (target.Attributes.Contains("mtctb_nonbillablehours")) ? Convert.ToInt32(((target["mtctb_nonbillablehours"])).ToString()) : 0;
                            actualBillablehours = (target.Attributes.Contains("mtctb_actualbillablehours")) ? Convert.ToInt32(((target["mtctb_actualbillablehours"])).ToString()) : 0;
                            totHours = (target.Attributes.Contains("mtctb_billablehours")) ? Convert.ToInt32(((target["mtctb_billablehours"])).ToString()) : 0;
                            // When the total is 0 or missing, the entered billable and
                            // non-billable hours are kept as they are.
                            if (totHours != 0)
                            {
                                // The total and the entered non-billable hours drive the split,
                                // and any entered actual billable value is replaced. Example:
                                // total 8 and non-billable 3 give actual billable 5, then
                                // non-billable 8 - 5 = 3 again.
                                actualBillablehours = totHours - nonBillable;
                                nonBillable = totHours - actualBillablehours;
                                // Each field is added or overwritten in the Target itself, so the
                                // adjusted values go through with the record being created without
                                // a separate Update call.
                                if (!target.Attributes.ContainsKey("mtctb_actualbillablehours"))
                                    target.Attributes.Add(new KeyValuePair<string, object>("mtctb_actualbillablehours", actualBillablehours));
                                else
                                    target["mtctb_actualbillablehours"] = actualBillablehours;

                                if (!target.Attributes.ContainsKey("mtctb_nonbillablehours"))
                                    target.Attributes.Add(new KeyValuePair<string, object>("mtctb_nonbillablehours", nonBillable));
                                else
                                    target["mtctb_nonbillablehours"] = nonBillable;

                                if (!target.Attributes.ContainsKey("mtctb_billablehours"))
                                    target.Attributes.Add(new KeyValuePair<string, object>("mtctb_billablehours", totHours));
                                else
                                    target["mtctb_billablehours"] = totHours;

                            }




                        }
                    }

                }
                if (context.MessageName == "Update")
                {
                    Boolean isBillableChanged = false;
                    Boolean isActualBillableChanged = false;
                    Boolean isNonBillableChanged = false;
                    Entity target = context.InputParameters["Target"] as Entity;

                    // All Update handling depends on a pre-entity image registered under the name
                    // "preimage"; without it the update passes through unchanged.
                    if (context.PreEntityImages.Contains("preimage"))
                    {
                        Entity preImageValues = context.PreEntityImages["preimage"];

                        preNonBillable = (preImageValues.Attributes.Contains("mtctb_nonbillablehours")) ? Convert.ToInt32(((preImageValues["mtctb_nonbillablehours"])).ToString()) : 0;
                        // These two pre-image values are converted from the object directly rather
                        // than through text, so a decimal here is rounded instead of failing to
                        // parse.
                        preActBillable = (preImageValues.Attributes.Contains("mtctb_actualbillablehours")) ? Convert.ToInt32(preImageValues["mtctb_actualbillablehours"]) : 0;
                        preBillable = (preImageValues.Attributes.Contains("mtctb_billablehours")) ? Convert.ToInt32(preImageValues["mtctb_billablehours"]) : 0;

                        // A field absent from Target reads as 0 here, but the change flags below
                        // only count a field as changed when it is in both Target and the
                        // pre-image.
                        nonBillable = (target.Attributes.Contains("mtctb_nonbillablehours")) ? Convert.ToInt32(((target["mtctb_nonbillablehours"])).ToString()) : 0;
                        actualBillablehours = (target.Attributes.Contains("mtctb_actualbillablehours")) ? Convert.ToInt32(((target["mtctb_actualbillablehours"])).ToString()) : 0;
                        totHours = (target.Attributes.Contains("mtctb_billablehours")) ? Convert.ToInt32(((target["mtctb_billablehours"])).ToString()) : 0;


                        // A field missing from the pre-image never counts as changed, even if
                        // Target sets it.
                        if (preImageValues.Attributes.Contains("mtctb_nonbillablehours") && target.Attributes.Contains("mtctb_nonbillablehours"))
                            if (nonBillable != preNonBillable)
                                isNonBillableChanged = true;

                        if (preImageValues.Attributes.Contains("mtctb_actualbillablehours") && target.Attributes.Contains("mtctb_actualbillablehours"))
                            if (actualBillablehours != preActBillable)
                                isActualBillableChanged = true;

                        if (preImageValues.Attributes.Contains("mtctb_billablehours") && target.Attributes.Contains("mtctb_billablehours"))
                            if (totHours != preBillable)
                                isBillableChanged = true;

                        if (isNonBillableChanged || isActualBillableChanged || isBillableChanged)
                        {
                            var actualHours = 0;
                            var actualBillable = 0;
                            var actualNonBillable = 0;
                            // The cases below run in order and a later match overwrites an earlier
                            // one. Actual billable and non-billable changed while the total did
                            // not: both new values are used.
                            if (isActualBillableChanged && isNonBillableChanged && isBillableChanged == false)
                            {
                                actualBillable = Convert.ToInt32((((target.Attributes["mtctb_actualbillablehours"]))).ToString());
                                actualNonBillable = Convert.ToInt32((((target.Attributes["mtctb_nonbillablehours"]))).ToString());
                            }
                            // Actual billable changed but non-billable did not: the new actual
                            // billable is kept with the old non-billable. Example: pre values 5
                            // and 3, new actual 6, gives 6 and 3 with total 9, whatever total was
                            // sent.
                            if (isActualBillableChanged && (isNonBillableChanged == false))
                            {
                                actualBillable = Convert.ToInt32((((target.Attributes["mtctb_actualbillablehours"]))).ToString());
                                actualNonBillable = preNonBillable;
                            }
                            // Non-billable changed but actual billable did not: the old actual
                            // billable is kept with the new non-billable, and any new total sent
                            // is replaced by their sum.
                            if ((isActualBillableChanged == false) && isNonBillableChanged)
                            {
                                actualBillable = preActBillable;
                                actualNonBillable = Convert.ToInt32((((target.Attributes["mtctb_nonbillablehours"]))).ToString());
                            }
                            // Only the total changed: all of it becomes actual billable and
                            // non-billable is set to 0. Example: new total 10 gives actual 10 and
                            // non-billable 0.
                            if (isBillableChanged == true && isActualBillableChanged == false && isNonBillableChanged == false)
                            {
                                actualBillable = Convert.ToInt32((((target.Attributes["mtctb_billablehours"]))).ToString());
                                actualNonBillable = 0;
                            }
                            // All three changed: the total sent is dropped and recomputed from the
                            // new actual billable and non-billable values.
                            if (isNonBillableChanged && isBillableChanged != false && isActualBillableChanged)
                            {
                                actualBillable = Convert.ToInt32((((target.Attributes["mtctb_actualbillablehours"]))).ToString());
                                actualNonBillable = Convert.ToInt32((((target.Attributes["mtctb_nonbillablehours"]))).ToString());
                            }

                            // The total is always stored as actual billable plus non-billable, so
                            // after any change the three fields agree.
                            actualHours = actualBillable + actualNonBillable;
                            target["mtctb_actualbillablehours"] = actualBillable;
                            target["mtctb_nonbillablehours"] = actualNonBillable;
                            target["mtctb_billablehours"] = actualHours;
                        }
                    }

                }
            }
            else
            {
                throw new InvalidPluginExecutionException("Please Purchase the License From LANTEBEX");
            }

        }

        /// <summary>
        /// Reads the usersettings records visible to the caller and turns the first one's
        /// timezonebias into whole hours by integer division by 60, so -330 becomes -5; with no
        /// records or no bias it returns 0.
        /// </summary>
        private int getUserSettings(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("usersettings");
            query.ColumnSet = new ColumnSet(true);
            EntityCollection returnCollection = service.RetrieveMultiple(query);

            if (returnCollection.Entities.Count > 0)
            {
                if (returnCollection.Entities[0].Attributes.Contains("timezonebias"))
                    return Convert.ToInt32(returnCollection.Entities[0]["timezonebias"]) / 60;
            }
            return 0;
        }
        /// <summary>
        /// Reads the time-and-billing settings records and returns the option value of
        /// mtctb_customertype from the first one returned, or 0 when there is no record or the
        /// field is empty.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("mtctb_timeandbillingsettings");
            query.ColumnSet = new ColumnSet(true);
            EntityCollection returnColl = service.RetrieveMultiple(query);
            if (returnColl.Entities.Count > 0)
            {
                if (returnColl.Entities[0].Contains("mtctb_customertype"))
                {
                    return ((OptionSetValue)returnColl.Entities[0]["mtctb_customertype"]).Value;
                }
            }
            return 0;
        }

    }

}
