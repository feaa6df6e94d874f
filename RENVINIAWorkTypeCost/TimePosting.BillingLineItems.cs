/*
 * Keeps billing line items in step with time postings through the Dataverse organization service.
 * CreateBillingLineItem converts a posting's actual billable minutes to hours and adds them to the
 * first active line that checkTimepost accepts. If no line matches, it creates one from the
 * posting's parents and prices it through GetWorkTypePrice, then links the posting to that line.
 * UpdatingBillingLineItems does the reverse: it takes a posting's minutes back off its linked
 * line, unlinks the posting, and deletes the line once it reaches zero. GetTypeofCustomer supplies
 * the customer type, and the same value should reach both checkTimepost and CreateBillingLineItem,
 * because 3 switches both of them to the tnb lookups.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xrm;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Messages;

namespace RENVINIAWorkTypeCost
{
    public partial class TimePosting : IPlugin
    {
        #region Declarations

        /// <summary>
        /// These are instance fields of the partial class. CreateBillingLineItem and
        /// UpdateDeleteRecord take parameters named dblHours and strEntityName, which hide these
        /// fields inside those methods, so their arithmetic never reads or writes the fields.
        /// </summary>
        string strEntityName = string.Empty;
        Guid filterId = new Guid();
        decimal dblHours = 0;
        decimal dblNonHours = 0;

        #endregion 

        #region  Check time post

        /// <summary>
        /// This function is used to check whether the time posting and its previous billing line item have the matching parents.
        /// </summary>
        /// <param name="bliexisting"></param>
        /// <param name="ent"></param>
        /// <returns></returns>
        public bool checkTimepost(Entity bliexisting, Xrm.mtctb_timeposting ent,int customerType)
        {
            // The result starts false and can only ever be set to true. Each rule below is an
            // independent way to match, and a later rule cannot undo an earlier match.
            bool blresult = false;
            // Rule one needs both the line and the posting to carry a project and a task, and both
            // must be equal. For example, a line with project P and task T matches a posting with
            // P and T, but not one with P and T2.
            if (bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && ent.Contains(mtctb_timeposting.Fields.mtctb_projectId))
            {
                if (bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask) && ent.Contains(mtctb_timeposting.Fields.mtctb_projecttaskid))
                {
                    if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_project]).Id == ((EntityReference)ent.Attributes[mtctb_timeposting.Fields.mtctb_projectId]).Id && ((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_projecttask]).Id == ((EntityReference)ent.Attributes[mtctb_timeposting.Fields.mtctb_projecttaskid]).Id)
                        blresult = true;
                }
            }
            // A case match counts even when the line also carries a project or task that differs,
            // because this rule checks nothing else.
            if (bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_caseid) && ent.Contains(mtctb_timeposting.Fields.mtctb_caseid))
            {
                if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_caseid]).Id == ((EntityReference)ent.Attributes[mtctb_timeposting.Fields.mtctb_caseid]).Id)
                    blresult = true;
            }
            // This covers a line that has a task but no project, where only the task has to agree.
            if (!bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask) && ent.Contains(mtctb_timeposting.Fields.mtctb_projecttaskid))
            {
                if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_projecttask]).Id == ((EntityReference)ent.Attributes[mtctb_timeposting.Fields.mtctb_projecttaskid]).Id)
                    blresult = true;
            }

            // Customer type 3 compares the tnb account and contact lookups, and any other value
            // compares the plain account and contact. This mirrors which fields
            // CreateBillingLineItem fills on a new line.
            if (customerType != 3)
            {

                // The account is compared only on a line with no project, task or case. This keeps
                // a project or case line from also being picked up by an account-level posting.
                if (!bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_caseid) && bliexisting.Contains(mtctb_billinglineitems.Fields.mtc_account) && ent.Contains(mtctb_timeposting.Fields.mtctb_accountId))
                {
                    if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtc_account]).Id == ((EntityReference)ent.Attributes[mtctb_timeposting.Fields.mtctb_accountId]).Id)
                        blresult = true;
                }
                // The contact is used only when the line also has no account. A new line gets
                // either an account or a contact, with the account preferred, so this matches
                // lines created from contact-only postings.
                if (!bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask) 
                    && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_caseid) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtc_account) && bliexisting.Contains(mtctb_billinglineitems.Fields.mtc_contactid) 
                    && ent.Contains(mtctb_timeposting.Fields.mtctb_contactid))
                {
                    // Unlike the branches above, this reads the posting's typed contact property
                    // rather than the attribute bag. The Contains check just before it guarantees
                    // the value is present.
                    if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtc_contactid]).Id == ent.mtctb_contactid.Id)
                        blresult = true;
                }
            }
            else
            {
                // This is the tnb counterpart of the account rule, applied only when the customer
                // type is 3.
                if (!bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask) &&
                    !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_caseid) && bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_accounttnb) && ent.Contains(mtctb_timeposting.Fields.mtctb_accounttnb))
                {
                    if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_accounttnb]).Id == ent.mtctb_accounttnb.Id)
                        blresult = true;
                }
                if (!bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask)
                    && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_caseid) && !bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_accounttnb) && bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_contacttnb)
                    && ent.Contains(mtctb_timeposting.Fields.mtctb_contacttnb))
                {
                    if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_contacttnb]).Id == ent.mtctb_contacttnb.Id)
                        blresult = true;
                }
            }

            //Project
            if (!bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_projecttask) && bliexisting.Contains(mtctb_billinglineitems.Fields.mtctb_project) && ent.Contains(mtctb_timeposting.Fields.mtctb_projectId))
            {
                // This is the project-only rule for a line that has a project but no task. In that
                // case the posting's task is not compared at all.
                if (((EntityReference)bliexisting.Attributes[mtctb_billinglineitems.Fields.mtctb_project]).Id == ent.mtctb_projectid.Id)
                    blresult = true;
            }
            // The caller receives true if any one rule above matched.
            return blresult;
        }

        #endregion


        #region Updating Billing line Items

        /// <summary>
        /// Adds the approved time posting's actual billable minutes, as hours, to the Active billing
        /// line item with the same parents, or creates that line, and links the posting to it.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="ent"></param>
        /// <param name="dblHours">hours already counted for the posting, to which its own are added</param>
        /// <param name="tracer"></param>
        /// <param name="context"></param>
        /// <param name="customerType"></param>
        public void CreateBillingLineItem(IOrganizationService service, mtctb_timeposting ent, decimal dblHours, ITracingService tracer, IPluginExecutionContext context, int customerType)
        {
            // The actual billable value is treated as minutes and divided by 60. For example, 90
            // minutes added to an incoming 0 gives 1.5 hours. A null value adds nothing, so the
            // line can still be created or matched with zero new hours.
            if (ent.mtctb_actualbillablehours != null)
                dblHours += Convert.ToDecimal(ent.mtctb_actualbillablehours.Value) / 60;
            // The query asks for active lines only and all of their columns, because checkTimepost
            // needs every parent lookup to decide a match.
            QueryExpression oQE = new QueryExpression(mtctb_billinglineitems.EntityLogicalName);
            oQE.ColumnSet = new ColumnSet(true);
            oQE.Criteria.AddCondition(mtctb_billinglineitems.Fields.StatusCode, ConditionOperator.Equal, (int)mtctb_billinglineitems_StatusCode.Active);
            // Matching happens in memory over every active line. Since no ordering is set, the
            // first line checkTimepost accepts in the returned order is the one that receives the
            // hours.
            Entity bli = service.RetrieveMultiple(oQE).Entities.FirstOrDefault(b => checkTimepost(b, ent, customerType));
            if (bli != null)
            {
                // Only the id and the total are sent in the update, so the existing line's other
                // fields, such as its price and its original posting reference, are left as they
                // are.
                Entity bliRecord = new Entity(mtctb_billinglineitems.EntityLogicalName);
                bliRecord.Id = bli.Id;
                // An absent total reads as 0. For example, an existing total of 2.0 plus 1.5 new
                // hours stores 3.5.
                bliRecord[mtctb_billinglineitems.Fields.mtctb_totalhours] = bli.GetAttributeValue<decimal>(mtctb_billinglineitems.Fields.mtctb_totalhours) + dblHours;
                service.Update(bliRecord);
                tracer.Trace("Billing line item grown: " + bli.Id);
            }
            else
            {
                // The new line carries the posting's parents in the fields checkTimepost compares,
                // so the next matching posting finds it.
                bli = new Entity(mtctb_billinglineitems.EntityLogicalName);
                // The new line takes its name from the posting.
                bli[mtctb_billinglineitems.Fields.mtctb_name] = ent.GetAttributeValue<string>(mtctb_timeposting.Fields.mtctb_name);
                if (ent.Contains(mtctb_timeposting.Fields.mtctb_projectId))
                    bli[mtctb_billinglineitems.Fields.mtctb_project] = ent.mtctb_projectid;
                if (ent.Contains(mtctb_timeposting.Fields.mtctb_projecttaskid))
                    bli[mtctb_billinglineitems.Fields.mtctb_projecttask] = ent.mtctb_projecttaskid;
                if (ent.Contains(mtctb_timeposting.Fields.mtctb_caseid))
                    bli[mtctb_billinglineitems.Fields.mtctb_caseid] = ent[mtctb_timeposting.Fields.mtctb_caseid];
                // At most one of account or contact is set, with the account taking priority.
                // checkTimepost's contact rule depends on that, since it only considers lines
                // without an account.
                if (customerType != 3)
                {
                    if (ent.Contains(mtctb_timeposting.Fields.mtctb_accountId))
                        bli[mtctb_billinglineitems.Fields.mtc_account] = ent[mtctb_timeposting.Fields.mtctb_accountId];
                    else if (ent.Contains(mtctb_timeposting.Fields.mtctb_contactid))
                        bli[mtctb_billinglineitems.Fields.mtc_contactid] = ent.mtctb_contactid;
                }
                else
                {
                    if (ent.Contains(mtctb_timeposting.Fields.mtctb_accounttnb))
                        bli[mtctb_billinglineitems.Fields.mtctb_accounttnb] = ent.mtctb_accounttnb;
                    else if (ent.Contains(mtctb_timeposting.Fields.mtctb_contacttnb))
                        bli[mtctb_billinglineitems.Fields.mtctb_contacttnb] = ent.mtctb_contacttnb;
                }
                // The per hour cost is the price of the posting's work type on its job task, else
                // on its job; without such a work type cost row the line has no cost.
                EntityReference workType = ent.GetAttributeValue<EntityReference>(mtctb_timeposting.Fields.mtctb_worktypeid);
                // The null-coalescing operator queries the job only when the job task yields no
                // price. Either lookup on its own returns null if the work type or the parent is
                // missing.
                Money price = GetWorkTypePrice(service, workType, "mtctb_jobtaskid", ent.mtctb_projecttaskid) ?? GetWorkTypePrice(service, workType, "mtctb_jobid", ent.mtctb_projectid);
                if (price != null)
                    bli[mtctb_billinglineitems.Fields.mtctb_perhourcost] = price;
                // A new line's total is just this posting's hours plus the incoming amount. The
                // posting is recorded as the line's source, and the line starts as Active so later
                // postings can match it.
                bli[mtctb_billinglineitems.Fields.mtctb_totalhours] = dblHours;
                bli[mtctb_billinglineitems.Fields.mtctb_timeposting] = new EntityReference(mtctb_timeposting.EntityLogicalName, ent.Id);
                bli[mtctb_billinglineitems.Fields.StatusCode] = new OptionSetValue((int)mtctb_billinglineitems_StatusCode.Active);
                bli.Id = service.Create(bli);
                tracer.Trace("Billing line item created: " + bli.Id);
            }
            // Both branches end here, so every call leaves the posting pointing at the line that
            // now holds its hours. Only that lookup is sent in the update.
            Entity timePost = new Entity(mtctb_timeposting.EntityLogicalName);
            timePost.Id = ent.Id;
            timePost[mtctb_timeposting.Fields.mtctb_billinglineitem] = new EntityReference(mtctb_billinglineitems.EntityLogicalName, bli.Id);
            service.Update(timePost);
        }

        /// <summary>
        /// Price of the first work type cost row for the work type whose parentField is the given
        /// job or job task; null when either is missing or no row exists.
        /// </summary>
        private Money GetWorkTypePrice(IOrganizationService service, EntityReference workType, string parentField, EntityReference parent)
        {
            // Without a work type or a parent there is nothing to filter on, so the method returns
            // null without querying and the caller falls back or leaves the line unpriced.
            if (workType == null || parent == null)
                return null;
            QueryExpression oQE = new QueryExpression(mtctb_worktypecost.EntityLogicalName);
            oQE.ColumnSet = new ColumnSet("mtctb_price");
            oQE.Criteria.AddCondition("mtctb_worktype", ConditionOperator.Equal, workType.Id);
            oQE.Criteria.AddCondition(parentField, ConditionOperator.Equal, parent.Id);
            // When several cost rows share the same work type and parent, the first one returned
            // is used, and no ordering is set for that choice.
            Entity wtc = service.RetrieveMultiple(oQE).Entities.FirstOrDefault();
            return wtc == null ? null : wtc.GetAttributeValue<Money>("mtctb_price");
        }

        #endregion

        #region Update and Delete Operations on Billing Line Item

        /// <summary>
        /// Delete the billing line item if the total hours becomes 0
        /// </summary>
        /// <param name="service"></param>
        /// <param name="guid"></param>
        private void DeleteBillinLineItem(IOrganizationService service, Guid guid)
        {
            // The query finds billing line items whose source posting lookup equals the given id.
            QueryExpression oQE = new QueryExpression()
            {
                EntityName = mtctb_billinglineitems.EntityLogicalName,
                ColumnSet = new ColumnSet(true)
            };
            FilterExpression fe = new FilterExpression();
            ConditionExpression com = new ConditionExpression(mtctb_billinglineitems.Fields.mtctb_timeposting, ConditionOperator.Equal, guid);
            fe.Conditions.Add(com);
            oQE.Criteria = fe;
            RetrieveMultipleRequest oRMR = new RetrieveMultipleRequest();
            oRMR.Query = oQE;
            RetrieveMultipleResponse oRMRS = (RetrieveMultipleResponse)service.Execute(oRMR);
            Guid guidBLI;
            // Only the first returned line is deleted, and nothing happens when the query finds
            // none.
            if (oRMRS.EntityCollection.Entities.Count > 0)
            {
                // The primary id attribute is read from the attribute bag and parsed back into a
                // Guid to pass to Delete.
                guidBLI = new Guid(oRMRS.EntityCollection.Entities[0].Attributes[mtctb_billinglineitems.PrimaryIdAttribute].ToString());
                service.Delete(mtctb_billinglineitems.EntityLogicalName, guidBLI);
            }
        }

        /// <summary>
        /// Partially Update the line items
        /// </summary>
        /// <param name="Timepost"></param>
        /// <param name="tbContext"></param>
        /// <param name="trace"></param>
        public void UpdatingBillingLineItems(mtctb_timeposting Timepost, XrmContext tbContext, IOrganizationService service, ITracingService trace)
        {

            try
            {

                decimal TimepostHrs, BLITimepostHrs, actBLITimepostHrs, blihrs;
                TimepostHrs = 0;
                BLITimepostHrs = 0;
                // This value is the posting's actual billable amount in minutes, the same unit
                // that CreateBillingLineItem divides by 60.
                if (Timepost.Contains(mtctb_timeposting.Fields.mtctb_actualbillablehours) && Timepost.mtctb_actualbillablehours != null)
                    TimepostHrs = Convert.ToDecimal(Timepost.mtctb_actualbillablehours.ToString());

                if (Timepost.Attributes.Contains(mtctb_timeposting.Fields.mtctb_billinglineitem) && Timepost.Attributes[mtctb_timeposting.Fields.mtctb_billinglineitem] != null)
                {
                    // The linked line is loaded through the XrmContext, so it becomes a tracked
                    // object that UpdateObject and SaveChanges can write back later.
                    mtctb_billinglineitems bli = tbContext.mtctb_billinglineitemsSet.Where(bi => bi.Id == ((EntityReference)Timepost.Attributes[mtctb_timeposting.Fields.mtctb_billinglineitem]).Id).FirstOrDefault();

                    // Lines that are not Active are left untouched, and in that case the posting
                    // also keeps its link.
                    if (((OptionSetValue)bli[mtctb_billinglineitems.Fields.StatusCode]).Value == (int)mtctb_billinglineitems_StatusCode.Active)
                    {
                        if (bli.Attributes.Contains(mtctb_timeposting.Fields.mtctb_totalhours) && bli.Attributes[mtctb_timeposting.Fields.mtctb_totalhours] != null)
                        {
                            actBLITimepostHrs = (decimal)bli[mtctb_timeposting.Fields.mtctb_totalhours];
                            trace.Trace("Hours " + actBLITimepostHrs);
                            // The line's hours are converted to minutes so they can be compared
                            // with the posting. For example, 3.5 hours becomes 210 minutes. A
                            // missing total stays at 0.
                            BLITimepostHrs = actBLITimepostHrs * 60;
                        }

                        // If the posting holds more minutes than the line, nothing changes. The
                        // subtraction below therefore never takes the total below zero.
                        if (TimepostHrs <= BLITimepostHrs)
                        {
                            if (((OptionSetValue)bli[mtctb_billinglineitems.Fields.StatusCode]).Value == (int)mtctb_billinglineitems_StatusCode.Active)
                            {
                                // For example, a 210-minute line minus a 90-minute posting leaves
                                // 120 minutes, which is stored as 2.0 hours.
                                blihrs = BLITimepostHrs - TimepostHrs;
                                trace.Trace("BLITotalHours:" + BLITimepostHrs + " TimePostTotalHours: " + TimepostHrs + " blitotalhrs: " + blihrs);

                                Entity bliRecord = new Entity(mtctb_billinglineitems.EntityLogicalName);
                                bliRecord.Id = bli.Id;
                                bliRecord[mtctb_billinglineitems.Fields.mtctb_totalhours] = blihrs / 60;
                                // The new total is written onto the tracked entity, which is what
                                // SaveChanges sends when the total is above zero.
                                bli[mtctb_billinglineitems.Fields.mtctb_totalhours] = blihrs / 60;

                                Entity ent = new Entity(mtctb_timeposting.EntityLogicalName);
                                ent.Id = Timepost.Id;
                                ent[mtctb_timeposting.Fields.mtctb_billinglineitem] = null;
                                // The posting is unlinked in both outcomes, whether the line is
                                // reduced or deleted.
                                service.Update(ent);
                                trace.Trace("BILItotalhrs" + blihrs);
                                // If total hours are not 0, update the billing line item otherwise delete the line item record
                                if (blihrs > 0)
                                {
                                    tbContext.UpdateObject(bli);
                                    tbContext.SaveChanges();
                                }
                                else
                                {
                                    trace.Trace("TimepostId: " + Timepost.Id);
                                    trace.Trace("RecId" + bli.Id);

                                    // This finds the other postings that still reference the line
                                    // that is about to be deleted.
                                    var list = tbContext.mtctb_timepostingSet.Where(tp => tp.mtctb_billinglineitem.Id == bli.Id);

                                    foreach (Entity rec in list)
                                    {
                                        if ((rec.Contains("mtctb_billinglineitem") && (rec.Contains("mtctb_billablehours")) && rec.Contains("mtctb_actualbillablehours")))
                                        {
                                            // Only postings whose billable and actual billable
                                            // values both convert to 0 are unlinked here. Postings
                                            // with non-zero hours keep their reference.
                                            if (Convert.ToInt32(rec["mtctb_billablehours"]) == 0 && Convert.ToInt32(rec["mtctb_actualbillablehours"]) == 0)
                                            {
                                                trace.Trace("Entered");
                                                Entity entTP = new Entity(rec.LogicalName);
                                                entTP.Id = rec.Id;
                                                entTP["mtctb_billinglineitem"] = null;
                                                service.Update(entTP);
                                            }
                                        }
                                    }
                                    // Reached when blihrs is exactly 0; a negative value cannot
                                    // happen because of the TimepostHrs <= BLITimepostHrs check above.
                                    service.Delete(mtctb_billinglineitems.EntityLogicalName, bli.Id);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure is rethrown as InvalidPluginExecutionException carrying the original
                // message, which is the exception type the platform reports back to the caller.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
        /// <summary>
        /// Update the source record after deleting the work order or service request
        /// </summary>
        /// <param name="service"></param>
        /// <param name="deleteId"></param>
        /// <param name="strEntityName"></param>
        /// <param name="dblSubtractHours"></param>
        public void UpdateDeleteRecord(IOrganizationService service, Guid deleteId, string strEntityName, decimal dblSubtractHours)
        {

            // The record is found by its primary key, assumed to be named after the entity with an
            // "id" suffix. For example, an entity named x is looked up on xid.
            QueryExpression oQE = new QueryExpression(strEntityName);
            oQE.ColumnSet = new ColumnSet(true);
            FilterExpression fe = new FilterExpression();
            ConditionExpression com = new ConditionExpression(strEntityName + "id", ConditionOperator.Equal, deleteId);
            fe.Conditions.Add(com);
            oQE.Criteria = fe;
            RetrieveMultipleRequest oRMR = new RetrieveMultipleRequest();
            oRMR.Query = oQE;
            RetrieveMultipleResponse oRMRS = (RetrieveMultipleResponse)service.Execute(oRMR);

            if (oRMRS.EntityCollection.Entities.Count != 0)
            {
                Entity EntityRec = oRMRS.EntityCollection.Entities[0];
                // Consumed hours are reduced by the given amount; for example, 10 minus 2.5 leaves
                // 7.5. A record with no consumed hours is still updated, just without that change.
                if (EntityRec.Contains("mtctb_consumedhours") && EntityRec.Attributes["mtctb_consumedhours"] != null)
                {
                    EntityRec.Attributes["mtctb_consumedhours"] = Convert.ToDecimal(EntityRec.Attributes["mtctb_consumedhours"].ToString()) - dblSubtractHours;
                }
                EntityRec.Id = deleteId;
                // The whole retrieved record is sent back, so every column read by the query is
                // written again alongside the reduced hours.
                service.Update(EntityRec);
            }

        }

        #endregion

        #region Method to fetch the Customer Type

        /// <summary>
        /// Return the Customer Type
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        public int GetTypeofCustomer(IOrganizationService service)
        {
            // The method reads the time and billing settings table and takes its first row as the
            // single source of the customer type.
            QueryExpression customerType = new QueryExpression(mtctb_timeandbillingsettings.EntityLogicalName);
            customerType.ColumnSet = new ColumnSet(true);
            EntityCollection ecCustomerType = service.RetrieveMultiple(customerType);
            if (ecCustomerType.Entities.Count > 0)
            {
                if (ecCustomerType.Entities[0].Contains(mtctb_timeandbillingsettings.Fields.mtctb_customertype))
                {
                    // The option set's integer value is returned as is. The other methods compare
                    // it against 3 to choose between the tnb lookups and the plain ones.
                    return ((OptionSetValue)ecCustomerType.Entities[0][mtctb_timeandbillingsettings.Fields.mtctb_customertype]).Value;
                }
            }
            // The method returns 0 when there is no settings row or the field is unset, and 0
            // takes the same path as every value other than 3.
            return 0;
        }
        #endregion
    }
}
