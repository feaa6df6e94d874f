/*
 * Reacts to the create or update of a record that holds a customer type option. When the type is
 * set or changed, it loads the first sitemap and rewrites the Customers, Sales and TimeandBilling
 * groups inside the TimeandBilling area to match the type, then saves and publishes the sitemap.
 * After that it renames account and contact columns in the system views of eight add-on entities.
 * Execute decides whether anything runs and drives the sitemap edit. UpdateViewsForCustomers then
 * reads the type again through GetTypeofCustomer rather than taking it as a parameter, and hands
 * each view's XML strings to UpdateCustomerNames for text replacement. No state is kept between
 * runs; every read and write goes through the organization service created at the start of
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Crm.Sdk.Messages;
using Xrm;

namespace DorbeNia
{
    /// <summary>
    /// Plug-in that rewrites the navigation menu and renames customer columns in saved views when
    /// the customer type option on the primary record is set or changed.
    /// </summary>
    public class SiteMapUpdate : IPlugin
    {
        /// <summary>
        /// Runs as the calling user, so every retrieve and update below needs that user's rights on
        /// sitemap and savedquery records.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // The execution context supplies the message name, the primary entity name and id, and
            // the pre-entity images that the rest of Execute reads to decide whether to act.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            // Trace messages below record how far a run got: sitemap count, area and group counts,
            // save, publish and view update.
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Re-reads the full record so the customer type is present even when the update
            // message did not carry it in its target.
            Entity settings = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));
            // The image must be registered under the exact name "PreImage"; without it every update
            // passes the change check below, as if the value had been empty before.
            Entity preImage = context.PreEntityImages.Contains("PreImage") ? context.PreEntityImages["PreImage"] : null;
            // Message names are compared in lower case, so "Update" and "update" match alike.
            if (context.MessageName.ToLower() == "update" || context.MessageName.ToLower() == "create")
            {
                // Nothing happens at all when the licence check fails; no error is raised.
                if (LiceneCheck.checkLicensing(service, context))
                {
                    // For example, an update from 2 to 3 gives existingValue 2 and currentValue 3,
                    // so the work runs. An update from 3 to 3 gives equal values, and everything
                    // below is skipped, including the view update.
                    int? existingValue = null;
                    // Both checks are needed: the pre-image can be missing entirely, and a
                    // pre-image that is present may not carry this column.
                    if (preImage != null && preImage.Contains("mtctb_customertype"))
                    {
                        // Holds the customer type before the update, so an update that leaves it
                        // unchanged can be skipped.
                        existingValue = ((OptionSetValue)preImage["mtctb_customertype"]).Value;
                    }
                    // A record whose customer type is empty does nothing here, on create as well
                    // as update: no sitemap edit and no view update.
                    if (settings.Attributes.Contains("mtctb_customertype") && settings.Attributes["mtctb_customertype"] != null)
                    {
                        // Any branch that replaces a group or switches the invoice entity sets
                        // this flag, and it stays set for the whole loop over groups. It is never
                        // reset to false once set.
                        bool isSiteMapChanged = false;                       
                        // Holds the current Sales sub-area inside each loop; no value carries over
                        // from one group or branch to the next.
                        XmlNode innerNode = null;
                        // The cast assumes the column is an option set. This value drives both the
                        // change check and which of the three markup branches is used for every
                        // group.
                        int currentValue = ((OptionSetValue)settings["mtctb_customertype"]).Value;
                        // Create always proceeds, while update proceeds when the new value differs
                        // from the prior one, including an update that first sets it from empty.
                        if ((existingValue != currentValue && context.MessageName.ToLower() =="update") || context.MessageName.ToLower() == "create")
                        {
                            // No criteria are set, so the query returns every sitemap record with
                            // all columns, including the sitemapxml text read below.
                            QueryExpression queryEx = new QueryExpression();
                            queryEx.EntityName = "sitemap";
                            queryEx.ColumnSet = new ColumnSet(true);
                            // Only the first sitemap returned is edited, so this assumes a single
                            // sitemap record exists.
                            EntityCollection entityColl = service.RetrieveMultiple(queryEx);
                            trace.Trace("sitemap entity coll : " + entityColl.Entities.Count);
                            Entity entity = null;
                            if (entityColl != null && entityColl.Entities.Count > 0)
                                entity = entityColl.Entities[0];
                            // Throws when no sitemap was returned, because entity is still null
                            // here.
                            string result = entity["sitemapxml"].ToString();
                            // Parsing the text first makes malformed sitemap XML throw an
                            // XmlException here, before anything is changed or saved.
                            XDocument xDoc = XDocument.Parse(result);
                            XmlDocument siteMapXml = new XmlDocument();
                            // Converts the parsed text into XmlDocument so the XPath and InnerXml
                            // editing below can be used.
                            siteMapXml.Load(xDoc.CreateReader());
                            // The absolute path matches only Area elements directly under a
                            // SiteMap root element, so areas nested any deeper are not seen.
                            XmlNodeList mainNodes = siteMapXml.SelectNodes("/SiteMap/Area");
                            trace.Trace("Area List Count: " + mainNodes.Count);
                            if (mainNodes != null)
                            {
                                // When the area list is empty, control falls through to the save
                                // check with isSiteMapChanged still false, so nothing is saved or
                                // published.
                                if (mainNodes.Count > 0)
                                {
                                    // Areas are visited in document order. Areas other than
                                    // TimeandBilling are never edited, even when they hold groups
                                    // with Ids such as Customers or Sales.
                                    foreach (XmlNode node1 in mainNodes)
                                    {
                                        if (node1 != null)
                                        {
                                            // Throws if an Area has no Id attribute; every Area is
                                            // assumed to carry one.
                                            if (node1.Attributes["Id"].Value == "TimeandBilling")
                                            {
                                                // The relative path selects only Group elements that
                                                // are direct children of this area, not groups
                                                // deeper down.
                                                XmlNodeList nodes = node1.SelectNodes("Group");
                                                trace.Trace("Group List in area Count: " + nodes.Count);
                                                if (nodes != null)
                                                {
                                                    if (nodes.Count > 0)
                                                    {
                                                        // Every group is assumed to carry an Id attribute;
                                                        // reading Value on a missing one throws a
                                                        // NullReferenceException. Groups whose Id matches
                                                        // none of Customers, Sales or TimeandBilling are
                                                        // left as they are.
                                                        foreach (XmlNode node in nodes)
                                                        {

                                                            // Type 3 points the customer menu at the add-on's
                                                            // own mtctb_account and mtctb_contact entities and
                                                            // leaves out the case link. Types 1 and 2 point it
                                                            // at the built-in account and contact entities and
                                                            // add the case (incident) link.
                                                            if (currentValue == 3)
                                                            {
                                                                // Each matching group has its whole content
                                                                // replaced, so any sub-areas added to it by hand are
                                                                // lost.
                                                                if (node.Attributes["Id"].Value == "Customers")
                                                                {
                                                                    // Only two sub-areas remain here, both pointing at
                                                                    // add-on entities. The GetStartedPanePath attributes
                                                                    // used in the types 1 and 2 markup are not included.
                                                                    node.InnerXml = "<SubArea Id='nav_accts' Entity='mtctb_account' DescriptionResourceId='Account_SubArea_Description' /><SubArea Id='nav_conts' Entity='mtctb_contact' DescriptionResourceId='Contact_SubArea_Description' />";
                                                                    isSiteMapChanged = true;
                                                                }
                                                                // Sales is not replaced whole like the other groups:
                                                                // its other sub-areas are kept, and only one
                                                                // attribute of one sub-area is changed.
                                                                if (node.Attributes["Id"].Value == "Sales")
                                                                {
                                                                    // Only SubArea elements that are direct children of
                                                                    // the Sales group are checked.
                                                                    XmlNodeList xList = node.SelectNodes("SubArea");
                                                                    foreach (var xiN in xList)
                                                                    {
                                                                        innerNode = (XmlNode)xiN;
                                                                        // Only the Entity attribute of the sub-area with Id
                                                                        // mtctb_invoice is switched; the Id itself stays
                                                                        // mtctb_invoice in every branch.
                                                                        if (innerNode.Attributes["Id"].Value == "mtctb_invoice")
                                                                        {
                                                                            // Throws if that sub-area has no Entity attribute,
                                                                            // because the value is set through the existing
                                                                            // attribute object and no new attribute is created.
                                                                            innerNode.Attributes["Entity"].Value = "mtctb_invoice"; isSiteMapChanged = true;
                                                                        }
                                                                    }
                                                                }
                                                                // A group with Id TimeandBilling inside the area of
                                                                // the same Id is handled here; its sub-areas include
                                                                // project, project task, expense and timesheet in
                                                                // every branch.
                                                                if (node.Attributes["Id"].Value == "TimeandBilling")
                                                                {
                                                                    // Attribute values inside this markup must stay
                                                                    // XML-escaped, as the &amp; in the dashboard URL
                                                                    // shows; a bare ampersand would make the InnerXml
                                                                    // assignment throw.
                                                                    node.InnerXml = "<SubArea Id='nav_dashboards' ResourceId='Homepage_Dashboards' Icon='/_imgs/area/18_home.gif' DescriptionResourceId='Dashboards_Description' Url='dashboards/dashboard.aspx?dashboardId=%7bbf5bafff-7a4a-e211-ad3c-000c296ce866%7d&amp;dashboardType=1030&amp;pagemode=iframe' GetStartedPanePath='Dashboards_Web_User_Visor.html' GetStartedPanePathAdmin='Dashboards_Web_Admin_Visor.html' GetStartedPanePathOutlook='Dashboards_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Dashboards_Outlook_Admin_Visor.html'  /><SubArea Id='mtctb_mycalender' Url='$webresource:cp_/ResourceCalendar/Html/ResourceCalendar.Html' Icon='$webresource:mtctb_Timenbilling/Images/Calendar.png' Title='Resource Calendar'  /><SubArea Id='mtctb_TimePosting' Url='$webresource:mtctb_timeandbilling/Timeposting.hmtl' Icon='$webresource:mtctb_timeandbilling/images/extntimeposting.png' Title='Time Posting'  /><SubArea Id='mtctb_project' Entity='mtctb_project'  /><SubArea Id='mtctb_projecttask' Entity='mtctb_projecttask'  /><SubArea Id='mtctb_expense' Entity='mtctb_expense'  /><SubArea Id='mtctb_timesheet' Entity='mtctb_timesheet'  />";
                                                                    isSiteMapChanged = true;
                                                                }
                                                            }
                                                            else if (currentValue == 2)
                                                            {
                                                                // Applying this markup restores the built-in account
                                                                // and contact targets, so switching the type from 3
                                                                // back to 2 undoes the type 3 edit to this group.
                                                                if (node.Attributes["Id"].Value == "Customers")
                                                                {
                                                                    node.InnerXml = "<SubArea Id='nav_accts' Entity='account' DescriptionResourceId='Account_SubArea_Description' GetStartedPanePath='Accounts_Web_User_Visor.html' GetStartedPanePathAdmin='Accounts_Web_Admin_Visor.html' GetStartedPanePathOutlook='Accounts_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Accounts_Outlook_Admin_Visor.html' /><SubArea Id='nav_conts' Entity='contact' DescriptionResourceId='Contact_SubArea_Description' GetStartedPanePath='Contacts_Web_User_Visor.html' GetStartedPanePathAdmin='Contacts_Web_Admin_Visor.html' GetStartedPanePathOutlook='Contacts_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Contacts_Outlook_Admin_Visor.html' />";
                                                                    isSiteMapChanged = true;
                                                                }
                                                                if (node.Attributes["Id"].Value == "Sales")
                                                                {
                                                                    XmlNodeList xList = node.SelectNodes("SubArea");
                                                                    foreach (var xiN in xList)
                                                                    {
                                                                        innerNode = (XmlNode)xiN;
                                                                        if (innerNode.Attributes["Id"].Value == "mtctb_invoice")
                                                                        {
                                                                            // The sub-area is matched by its Id, which no branch
                                                                            // changes, so the switch works in both directions.
                                                                            // For example, going from type 3 to 2 sets Entity to
                                                                            // mtctb_invoice and then back to invoice.
                                                                            innerNode.Attributes["Entity"].Value = "invoice"; isSiteMapChanged = true;
                                                                        }
                                                                    }
                                                                }
                                                                if (node.Attributes["Id"].Value == "TimeandBilling")
                                                                {
                                                                    // The markup is applied even when the group already
                                                                    // holds exactly this content. The flag is still
                                                                    // raised, so the sitemap is saved and published
                                                                    // again.
                                                                    node.InnerXml = "<SubArea Id='nav_dashboards' ResourceId='Homepage_Dashboards' Icon='/_imgs/area/18_home.gif' DescriptionResourceId='Dashboards_Description' Url='dashboards/dashboard.aspx?dashboardId=%7bbf5bafff-7a4a-e211-ad3c-000c296ce866%7d&amp;dashboardType=1030&amp;pagemode=iframe' GetStartedPanePath='Dashboards_Web_User_Visor.html' GetStartedPanePathAdmin='Dashboards_Web_Admin_Visor.html' GetStartedPanePathOutlook='Dashboards_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Dashboards_Outlook_Admin_Visor.html'  /><SubArea Id='mtctb_mycalender' Url='$webresource:cp_/ResourceCalendar/Html/ResourceCalendar.Html' Icon='$webresource:mtctb_Timenbilling/Images/Calendar.png' Title='Resource Calendar'  /><SubArea Id='mtctb_TimePosting' Url='$webresource:mtctb_timeandbilling/Timeposting.hmtl' Icon='$webresource:mtctb_timeandbilling/images/extntimeposting.png' Title='Time Posting'  /><SubArea Id='mtctb_project' Entity='mtctb_project' /><SubArea Id='mtctb_projecttask' Entity='mtctb_projecttask' /><SubArea Id='mtctb_case' Entity='incident' /><SubArea Id='mtctb_expense' Entity='mtctb_expense' /><SubArea Id='mtctb_timesheet' Entity='mtctb_timesheet' />";
                                                                    isSiteMapChanged = true;
                                                                }
                                                            }
                                                            else if (currentValue == 1)
                                                            {
                                                                // Everything in this branch matches the type 2
                                                                // branch apart from spacing in the TimeandBilling
                                                                // markup, so an edit to one must be copied to the
                                                                // other.
                                                                if (node.Attributes["Id"].Value == "Customers")
                                                                {
                                                                    node.InnerXml = "<SubArea Id='nav_accts' Entity='account' DescriptionResourceId='Account_SubArea_Description' GetStartedPanePath='Accounts_Web_User_Visor.html' GetStartedPanePathAdmin='Accounts_Web_Admin_Visor.html' GetStartedPanePathOutlook='Accounts_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Accounts_Outlook_Admin_Visor.html' /><SubArea Id='nav_conts' Entity='contact' DescriptionResourceId='Contact_SubArea_Description' GetStartedPanePath='Contacts_Web_User_Visor.html' GetStartedPanePathAdmin='Contacts_Web_Admin_Visor.html' GetStartedPanePathOutlook='Contacts_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Contacts_Outlook_Admin_Visor.html' />";
                                                                    isSiteMapChanged = true;
                                                                }
                                                                // An Entity that is already invoice is set to
                                                                // invoice again, and the flag is raised all the
                                                                // same. Once the area has these groups, every run
                                                                // that reaches here saves and publishes.
                                                                if (node.Attributes["Id"].Value == "Sales")
                                                                {
                                                                    XmlNodeList xList = node.SelectNodes("SubArea");
                                                                    foreach (var xiN in xList)
                                                                    {
                                                                        innerNode = (XmlNode)xiN;
                                                                        if (innerNode.Attributes["Id"].Value == "mtctb_invoice")
                                                                        {
                                                                            innerNode.Attributes["Entity"].Value = "invoice"; isSiteMapChanged = true;
                                                                        }
                                                                    }
                                                                }
                                                                // This group is rebuilt with the same eight
                                                                // sub-areas as in the type 2 branch, in the same
                                                                // order.
                                                                if (node.Attributes["Id"].Value == "TimeandBilling")
                                                                {
                                                                    node.InnerXml = "<SubArea Id='nav_dashboards' ResourceId='Homepage_Dashboards' Icon='/_imgs/area/18_home.gif' DescriptionResourceId='Dashboards_Description' Url='dashboards/dashboard.aspx?dashboardId=%7bbf5bafff-7a4a-e211-ad3c-000c296ce866%7d&amp;dashboardType=1030&amp;pagemode=iframe' GetStartedPanePath='Dashboards_Web_User_Visor.html' GetStartedPanePathAdmin='Dashboards_Web_Admin_Visor.html' GetStartedPanePathOutlook='Dashboards_Outlook_User_Visor.html' GetStartedPanePathAdminOutlook='Dashboards_Outlook_Admin_Visor.html'  /><SubArea Id='mtctb_mycalender' Url='$webresource:cp_/ResourceCalendar/Html/ResourceCalendar.Html' Icon='$webresource:mtctb_Timenbilling/Images/Calendar.png' Title='Resource Calendar' /><SubArea Id='mtctb_TimePosting' Url='$webresource:mtctb_timeandbilling/Timeposting.hmtl' Icon='$webresource:mtctb_timeandbilling/images/extntimeposting.png' Title='Time Posting'  /><SubArea Id='mtctb_project' Entity='mtctb_project'  /><SubArea Id='mtctb_projecttask' Entity='mtctb_projecttask'  /><SubArea Id='mtctb_case' Entity='incident'  /><SubArea Id='mtctb_expense' Entity='mtctb_expense'  /><SubArea Id='mtctb_timesheet' Entity='mtctb_timesheet'  />";
                                                                    isSiteMapChanged = true;
                                                                }
                                                            }

                                                        }
                                                    }


                                                }
                                                // Stops after the first TimeandBilling area; any
                                                // later area with the same Id is left untouched.
                                                break;
                                            }
                                        }
                                    }
                                }

                            }
                            // The sitemap is saved only if at least one group or sub-area was
                            // rewritten. Any other type value, such as 0, saves nothing here but
                            // still goes on to the view update.
                            if (isSiteMapChanged)
                            {
                                // The edited document is written back as text into the record that
                                // was read. All its columns were retrieved, so the update sends
                                // them back along with the new XML.
                                entity["sitemapxml"] = siteMapXml.OuterXml;
                                service.Update(entity);
                                trace.Trace("sitemap is updated");
                                // Saving alone leaves users on the previously published menu. The
                                // publish request names this sitemap by its id in braces so the
                                // new menu takes effect.
                                service.Execute(new PublishXmlRequest { ParameterXml = "<importexportxml><sitemaps><sitemap>{" + entity.Id + "}</sitemap></sitemaps></importexportxml>" });
                                trace.Trace("sitemap is published");
                            }
                            // This point is reached whether or not the sitemap was saved, as long
                            // as the change check above passed.
                            trace.Trace("Before update of views");
                            // Views are rewritten even when the sitemap did not change, using the
                            // type read from the settings record rather than currentValue.
                            UpdateViewsForCustomers(service, trace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renames the account and contact columns in the fetch and layout XML of system views for
        /// the listed add-on entities, so the views match the current customer type.
        /// </summary>
        public void UpdateViewsForCustomers(IOrganizationService service, ITracingService tracing)
        {
            // Returns 0 when no settings record or type exists; 0 takes the else branches and
            // renames columns back to the non-renvinia names.
            int typebased = GetTypeofCustomer(service);
            // Loads only the columns the rename needs, plus returnedtypecode for the switch below,
            // for every system view whose returned type is one of eight add-on entities.
            QueryExpression query = new QueryExpression
            {
                ColumnSet = new ColumnSet("layoutxml", "fetchxml", "name", "returnedtypecode"),
                EntityName = "savedquery",
                Criteria = new FilterExpression
                {
                    Conditions =
                        {
                            new ConditionExpression
                            {
                                // Each value here is compared as an entity logical name. Each one
                                // needs a matching case in the switch below; a view of an entity
                                // with no case is written back unchanged.
                                AttributeName = "returnedtypecode",
                                Operator = ConditionOperator.In,
                                Values = { "mtctb_project","mtctb_projecttask","mtctb_timeposting","mtctb_timesheettemplatelineitems","mtctb_billinglineitems","mtctb_expense","mtctb_estimate","mtctb_worktypecost"}

                            }
                        }
                }
            };
            RetrieveMultipleRequest retrieveMultipleRequest =
    new RetrieveMultipleRequest()
    {
        Query = query

    };

            RetrieveMultipleResponse response = (RetrieveMultipleResponse)service.Execute(retrieveMultipleRequest);
            DataCollection<Entity> viewEntities = response.EntityCollection.Entities;
            tracing.Trace("Retrived avilable views...");
            // Each view is handled on its own: its XML is edited in local strings and then written
            // back with one update call per view.
            foreach (Entity viewEntity in viewEntities)
            {
                // Starting from empty strings keeps the Replace calls and Contains guards below
                // from failing when fetchxml is absent.
                string fetchxml = string.Empty;
                string layoutxml = string.Empty;
                if (viewEntity.Contains("fetchxml"))
                    fetchxml = viewEntity["fetchxml"].ToString();
                // Views without layoutxml are skipped entirely, even when they have fetchxml.
                if (viewEntity.Contains("layoutxml"))
                {
                    layoutxml = viewEntity["layoutxml"].ToString();

                    // Each entity has its own column names, such as mtctb_account on project and
                    // mtctb_accountid on project task, so every case passes its own pair.
                    switch (viewEntity["returnedtypecode"].ToString())
                    {
                        case ("mtctb_project"):
                            {
                                // The guard tests fetchxml only, so layoutxml is renamed only
                                // while fetchxml still lacks mtctb_accounttnb. For example, with
                                // type 3, a fetch text holding mtctb_account becomes
                                // mtctb_accounttnb; a later run with type 1 turns it back.
                                if (typebased == 3)
                                {
                                    // This guard stops a second rename when the view already uses
                                    // the renvinia names. Without it, plain Replace would turn
                                    // mtctb_accounttnb into mtctb_accounttnbtnb.
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_account", "mtctb_accounttnb", "mtctb_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);

                                }
                                else
                                {
                                    // Renaming back has no guard; the renvinia names are not substrings
                                    // of the plain names, so running it again changes nothing.
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_account", "mtctb_contacttnb", "mtctb_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        // Project task, time posting and work type cost use mtctb_accountid as the
                        // account name, while project, expense and estimate use mtctb_account.
                        // Each case must pass the names its own entity uses.
                        case ("mtctb_projecttask"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_accountid", "mtctb_accounttnb", "mtctb_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_accountid", "mtctb_contacttnb", "mtctb_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        case ("mtctb_timeposting"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_accountid", "mtctb_accounttnb", "mtctb_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_accountid", "mtctb_contacttnb", "mtctb_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        // For this entity, both source names have no id suffix: mtctb_account and
                        // mtctb_contact.
                        case ("mtctb_timesheettemplatelineitems"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_account", "mtctb_accounttnb", "mtctb_contact", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_account", "mtctb_contacttnb", "mtctb_contact", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        // These views use the mtc_ prefix for their source names, while the
                        // renvinia names keep mtctb_, so the rename changes the prefix as well as
                        // the suffix.
                        case ("mtctb_billinglineitems"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtc_account", "mtctb_accounttnb", "mtc_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtc_account", "mtctb_contacttnb", "mtc_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        case ("mtctb_expense"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_account", "mtctb_accounttnb", "mtctb_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_account", "mtctb_contacttnb", "mtctb_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        // Estimate passes the same four names as project and expense.
                        case ("mtctb_estimate"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_account", "mtctb_accounttnb", "mtctb_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_account", "mtctb_contacttnb", "mtctb_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                        // Work type cost passes the same four names as project task and time
                        // posting.
                        case ("mtctb_worktypecost"):
                            {
                                if (typebased == 3)
                                {
                                    if (!fetchxml.Contains("mtctb_accounttnb"))
                                        UpdateCustomerNames("mtctb_accountid", "mtctb_accounttnb", "mtctb_contactid", "mtctb_contacttnb", ref fetchxml, ref layoutxml);
                                }
                                else
                                {
                                    UpdateCustomerNames("mtctb_accounttnb", "mtctb_accountid", "mtctb_contacttnb", "mtctb_contactid", ref fetchxml, ref layoutxml);
                                }
                            }
                            break;
                    }
                    // The edited strings replace the originals on the retrieved entity. That
                    // entity also still carries name and returnedtypecode, so those are sent back
                    // in the update too.
                    viewEntity["fetchxml"] = fetchxml;
                    viewEntity["layoutxml"] = layoutxml;
                    // Every view that has layoutxml is written back, even when no text changed.
                    service.Update(viewEntity);
                }
            }
        }

        /// <summary>
        /// Plain substring replacement in both XML strings. Any other attribute or alias that
        /// contains the old name is changed too. For example, replacing mtctb_account also changes
        /// mtctb_accountid into mtctb_accounttnbid.
        /// </summary>
        private static void UpdateCustomerNames(string existingaccname, string newaccname, string existingcontactame, string newcontactname, ref string fetchXml, ref string layoutxml)
        {
            // The account pair is replaced before the contact pair; the two never overlap in the
            // names passed here.
            fetchXml = fetchXml.Replace(existingaccname, newaccname);
            layoutxml = layoutxml.Replace(existingaccname, newaccname);
            // String.Replace with two strings is ordinal and case-sensitive, so a differently
            // cased name in the XML is left unchanged.
            fetchXml = fetchXml.Replace(existingcontactame, newcontactname);
            layoutxml = layoutxml.Replace(existingcontactame, newcontactname);
        }

        /// <summary>
        /// Reads the customer type from the first settings record, or returns 0 when there is none.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {
            // No filter or order is set. With several settings records, which one comes first
            // depends on the order the service returns them in.
            QueryExpression query = new QueryExpression("mtctb_timeandbillingsettings");
            query.ColumnSet = new ColumnSet("mtctb_customertype");
            EntityCollection coll = service.RetrieveMultiple(query);
            if (coll.Entities.Count > 0)
            {
                // A record that lacks the column falls to the return 0 below, the same as having
                // no record at all.
                if (coll.Entities[0].Contains("mtctb_customertype"))
                {
                    // The cast assumes an OptionSetValue, matching how Execute reads the same
                    // column from the record it retrieves.
                    return ((OptionSetValue)coll.Entities[0]["mtctb_customertype"]).Value;
                }
            }
            return 0;

        }

    }
}
