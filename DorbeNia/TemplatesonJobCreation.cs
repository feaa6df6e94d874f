/*
 * A plugin for job create and update that copies a job template's task templates into project
 * tasks. It also copies the template's task dependencies into task dependencies. It runs only when
 * the licensing check passes, and otherwise it throws, which aborts the operation. The XrmContext
 * is used both for LINQ lookups of templates and to queue new records. All queued tasks and
 * dependencies are then written by one SaveChanges. A list of "templateId|newTaskId" strings links
 * each template to the task made from it. That list lets parent links and dependency endpoints
 * point at the new tasks.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using Xrm;

namespace DorbeNia
{
    public class TemplatesonJobCreation : IPlugin

    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the user who triggered the message, so created tasks run under
            // that user's privileges.
            var service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            var tbcontext = new XrmContext(service);
            // The license is checked before the depth check, so nested calls also fail when the
            // license is not valid.
            if ( LiceneCheck.checkLicensing(service,context))
            {

                // Calls nested inside another plugin or workflow operation are skipped. Only the
                // top-level create or update copies templates.
                if (context.Depth > 1)
                    return;
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] != null)

                {
                    {
                        tracingService.Trace("in context");
                        var target = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] as Entity : null;

                        var templaterecords = new List<mtctb_jobtasktemplate>();
                        // When the job has no template, templaterecords stays empty and neither
                        // branch below creates anything.
                        if (target.Contains("mtctb_jobtemplate") && target.Attributes["mtctb_jobtemplate"] != null)
                        {
                            tracingService.Trace("before");
                            var jobtemp = tbcontext.mtctb_projecttemplateSet.Where(t => t.Id == (((EntityReference)target["mtctb_jobtemplate"]).Id)).FirstOrDefault();

                            templaterecords = (tbcontext.mtctb_jobtasktemplateSet.Where(td => td.mtctb_jobtemplate.Id == jobtemp.Id)).ToList();
                            tracingService.Trace("after");
                        }
                        // Create is matched case-sensitively, while update below is compared in
                        // lower case.
                        if (context.MessageName == "Create")
                        {
                            tracingService.Trace("in create");
                            if (templaterecords.Count > 0)
                            {
                                CreateJobTasksFromTemplate(service, target, templaterecords, tbcontext, tracingService);
                            }
                        }
                        if (context.MessageName.ToLower() == "update")
                        {
                            tracingService.Trace("in update");
                            // Without a registered "Pre" image, an empty entity stands in. It
                            // never contains the template field, so the first update branch
                            // applies whenever the target sets a template.
                            Entity preJobtemplate = new Entity();

                            if (context.PreEntityImages.Contains("Pre"))
                                preJobtemplate = context.PreEntityImages["Pre"];

                            // A template set on a job that had none before.
                            if (!preJobtemplate.Attributes.ContainsKey("mtctb_jobtemplate") &&
                                target.Contains("mtctb_jobtemplate") &&
                                target.Attributes["mtctb_jobtemplate"] != null)
                            {

                                if (templaterecords.Count > 0)
                                    CreateJobTasksFromTemplate(service, preJobtemplate, templaterecords, tbcontext, tracingService);
                            }

                            // A template replaced by a different one. Tasks from the new template
                            // are added, and tasks made earlier are left as they are.
                            if (preJobtemplate.Attributes.ContainsKey("mtctb_jobtemplate") &&
                               preJobtemplate.Attributes["mtctb_jobtemplate"] != null && target.Contains("mtctb_jobtemplate") &&
                               target.Attributes["mtctb_jobtemplate"] != null)
                            {
                                if (((EntityReference)preJobtemplate.Attributes["mtctb_jobtemplate"]).Id != ((EntityReference)target.Attributes["mtctb_jobtemplate"]).Id && templaterecords.Count > 0)
                                    CreateJobTasksFromTemplate(service, preJobtemplate, templaterecords, tbcontext, tracingService);
                            }



                        }

                    }

                }
            }
            else throw new InvalidPluginExecutionException("Purchase License from LANTEBEX");


        }


        /// <summary>
        /// Builds every task first, recording each template-to-task id pair. Dependencies are built
        /// next from those pairs, and a single SaveChanges writes everything at the end. An
        /// exception before that point leaves nothing saved from this call.
        /// </summary>
        public void CreateJobTasksFromTemplate(IOrganizationService service, Entity target, List<mtctb_jobtasktemplate> tasklist, XrmContext tbcontext, ITracingService traceservice)
        {

            traceservice.Trace("From Create");
            // Root task templates go first, then each child template once its parent is listed,
            // so every parent is created before its children look it up. Children whose parent
            // is not among the templates come last.
            var orderedtasklist = tasklist.Where(a => a.mtctb_ParentJobTaskTemplate == null).ToList();

            var childtasklist = tasklist.Where(a => a.mtctb_ParentJobTaskTemplate != null).ToList();
            // Each pass moves at least one template, because the fallback takes all remaining
            // ones, so the loop ends. For example, A is a root, B has parent A, and C has parent
            // B. Pass one moves B, and pass two moves C, giving the order A, B, C.
            while (childtasklist.Count > 0)
            {
                var parentlisted = childtasklist.Where(a => orderedtasklist.Any(p => p.Id == a.mtctb_ParentJobTaskTemplate.Id)).ToList();
                if (parentlisted.Count == 0)
                    parentlisted = childtasklist;
                orderedtasklist.AddRange(parentlisted);
                childtasklist = childtasklist.Except(parentlisted).ToList();
            }
            // Each entry has the form "templateId|newTaskId", and the parent lookup and dependency
            // mapping below read it.
            var tasklistoldnew = new List<string>();
            foreach (mtctb_jobtasktemplate tasklistrecord in orderedtasklist)
            {

                var jobtasktoResult = new mtctb_projecttask();
                jobtasktoResult.mtctb_name = tasklistrecord.mtctb_name;
                jobtasktoResult.mtctb_projectid = new EntityReference(target.LogicalName, target.Id);
                traceservice.Trace(tasklistrecord.mtctb_name);
                traceservice.Trace(target.Attributes.Contains("mtctb_account").ToString());
                // The settings query runs again for every template in the list.
                var typeofcustomer = GetTypeofCustomer(service);
                // When the customer type is 3, the renvinia account and contact fields are copied;
                // otherwise the standard account and contact lookups are.
                if (typeofcustomer == 3)
                {
                    if (target.Contains("mtctb_accounttnb") && target.Attributes["mtctb_accounttnb"] != null)
                        jobtasktoResult["mtctb_accounttnb"] = target["mtctb_accounttnb"];
                    if (target.Contains("mtctb_contacttnb") && target.Attributes["mtctb_contacttnb"] != null)
                        jobtasktoResult["mtctb_contacttnb"] = target["mtctb_contacttnb"];
                }
                else
                {
                    if (target.Contains("mtctb_account") && target.Attributes["mtctb_account"] != null)
                        jobtasktoResult.mtctb_AccountId = new EntityReference(((EntityReference)target.Attributes["mtctb_account"]).LogicalName, ((EntityReference)target.Attributes["mtctb_account"]).Id);
                    if (target.Contains("mtctb_contactid") && target.Attributes["mtctb_contactid"] != null)
                        jobtasktoResult.mtctb_contactId = new EntityReference(((EntityReference)target.Attributes["mtctb_contactid"]).LogicalName, ((EntityReference)target.Attributes["mtctb_contactid"]).Id);
                }
                if (tasklistrecord.Contains("mtctb_offset") && tasklistrecord["mtctb_offset"] != null)
                {
                    // The offset counts days from the current server time. For example, an offset
                    // of 3 starts the task three days from now.
                    jobtasktoResult.mtctb_StartDate =
                    DateTime.Now.AddDays(Convert.ToDouble(tasklistrecord.mtctb_OffSet));
                }
                else
                    jobtasktoResult.mtctb_StartDate = DateTime.Now;
                if (tasklistrecord.Contains("mtctb_duration"))
                {
                    // The end is the start plus the duration. With offset 3 and duration 2, the
                    // task ends five days from now. Without a duration, the end is one day from
                    // now whatever the offset.
                    jobtasktoResult.mtctb_EndDate = jobtasktoResult.mtctb_StartDate.Value.AddDays(Convert.ToDouble(tasklistrecord.mtctb_Duration));
                }
                else
                    jobtasktoResult.mtctb_EndDate = DateTime.Now.AddDays(1);
                traceservice.Trace("EndDate" + jobtasktoResult.mtctb_EndDate);

                traceservice.Trace("nnnn");
                if (tasklistrecord.mtctb_Priority != null)
                    jobtasktoResult.mtctb_priority = tasklistrecord.mtctb_Priority;
                if (tasklistrecord.mtctb_EstimatedHours.HasValue)
                    jobtasktoResult.mtctb_estimatedhours = tasklistrecord.mtctb_EstimatedHours;
                if (tasklistrecord.mtctb_ParentJobTaskTemplate != null)
                {
                    // A parent not in the map is not among the templates, and the task is saved
                    // without a parent link.
                    for (int i = 0; i < tasklistoldnew.Count; i++)
                    {
                        // Parents come earlier in orderedtasklist, so a parent's pair is already
                        // in the list when its child is built.
                        if (tasklistrecord.mtctb_ParentJobTaskTemplate.Id.ToString() == tasklistoldnew[i].Split('|')[0])
                        {
                            jobtasktoResult.mtctb_ParentJobTask = new EntityReference("mtctb_projecttask", new Guid(tasklistoldnew[i].Split('|')[1]));
                        }

                    }
                }

                // The id is set before saving so later children and dependencies can reference
                // this task in the same batch.
                jobtasktoResult.Id = Guid.NewGuid();
                tasklistoldnew.Add(tasklistrecord.Id.ToString() + "|" + jobtasktoResult.Id);
                tbcontext.AddObject(jobtasktoResult);

            }
            traceservice.Trace("before save");
            // Picks only dependencies whose "from" and "to" task templates both belong to the job
            // template. The tripled braces are a string.Format escape that puts the id inside
            // literal braces.
            string fetchtemplatedependency = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
              <entity name='mtctb_jobtasktemplatedependency'>
                <attribute name='mtctb_jobtasktemplatedependencyid' />
                <attribute name='mtctb_name' />
                <attribute name='createdon' />
                <attribute name='mtctb_type' />
                <attribute name='mtctb_to' /> 
<attribute name='mtctb_lag' />
                <attribute name='mtctb_from' />
                <attribute name='mtctb_cls' />
                <order attribute='mtctb_name' descending='false' />
                <link-entity name='mtctb_jobtasktemplate' from='mtctb_jobtasktemplateid' to='mtctb_to' alias='ab'>
                  <filter type='and'>
                    <condition attribute='mtctb_jobtemplate' operator='eq'  value='{{{0}}}' />
                  </filter>
                </link-entity>
<link-entity name='mtctb_jobtasktemplate' from='mtctb_jobtasktemplateid' to='mtctb_from' alias='ac'>
                  <filter type='and'>
                    <condition attribute='mtctb_jobtemplate' operator='eq'  value='{{{0}}}' />
                  </filter>
                </link-entity>
              </entity>
            </fetch>";
            // The method is called only when the list is non-empty, so tasklist[0] exists. Its job
            // template id stands for the whole list.
            var fetchXml = string.Format(fetchtemplatedependency, tasklist[0].mtctb_jobtemplate.Id);
            EntityCollection taskdependencylist = service.RetrieveMultiple(new FetchExpression(fetchXml));

            foreach (mtctb_jobtasktemplatedependency taskdependencyfromtemplate in taskdependencylist.Entities)
            {
                var actualdependency = new mtctb_jobtaskdependencie();
                actualdependency.mtctb_Type = new OptionSetValue(taskdependencyfromtemplate.mtctb_Type.Value);
                actualdependency.mtctb_Lag = taskdependencyfromtemplate.mtctb_Lag;
                actualdependency.mtctb_Cls = taskdependencyfromtemplate.mtctb_Cls;

                for (int i = 0; i < tasklistoldnew.Count; i++)
                {
                    // Both endpoints are mapped from template ids to the new task ids. An endpoint
                    // with no match in the list is left unset.
                    if (taskdependencyfromtemplate.mtctb_From.Id.ToString() == tasklistoldnew[i].Split('|')[0])
                    {
                        actualdependency.mtctb_From = new EntityReference("mtctb_projecttask", new Guid(tasklistoldnew[i].Split('|')[1]));
                    }
                    if (taskdependencyfromtemplate.mtctb_To.Id.ToString() == tasklistoldnew[i].Split('|')[0])
                    {
                        actualdependency.mtctb_To = new EntityReference("mtctb_projecttask", new Guid(tasklistoldnew[i].Split('|')[1]));
                    }

                }
                tbcontext.AddObject(actualdependency);
            }

        tbcontext.SaveChanges();
            traceservice.Trace("After save");
        }
        /// <summary>
        /// Returns the customer-type option value from the first settings row. It returns 0 when
        /// there is no row or the field is absent.
        /// </summary>
        public int GetTypeofCustomer(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("mtctb_timeandbillingsettings");
            query.ColumnSet = new ColumnSet(true);
            EntityCollection collection = service.RetrieveMultiple(query);
            if (collection.Entities.Count > 0)
            {
                if (collection.Entities[0].Contains("mtctb_customertype"))
                {
                    return (collection.Entities[0]["mtctb_customertype"] as OptionSetValue).Value;
                }
            }
            return 0;
        }
    }

}
