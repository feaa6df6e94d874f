/*
 * When a record is created, this plugin copies each task of the record's project into a new
 * baseline line item linked to that record. It also copies each task's resource rows onto the new
 * item, then recreates the project's task dependencies between the matching items. Execute runs
 * the steps in order: the licence gate, a full retrieve of the created record, CreateBaseLines,
 * then CreateBaseLineDependencies. The two steps share lst, which maps task ids to new item ids,
 * so dependencies can only be built after the items exist. The other query helpers look up
 * baseline items, tasks and dependencies by id, and return Guid.Empty or false when nothing
 * matches.
 */
using Microsoft.Crm.Sdk.Messages;

using System;

using System.Collections.Generic;

using System.Linq;


using Microsoft.Xrm.Sdk;

using System.ServiceModel;

using Microsoft.Xrm.Sdk.Client;

using Microsoft.Xrm.Sdk.Query;

using Microsoft.Xrm.Sdk.Messages;


using System.IO;

using System.Security.Cryptography;





namespace DorbeNia

{
    public class CreateBaselines : IPlugin

    {

        /// <summary>
        /// This pairs each source task with the baseline item created from it. It is filled by
        /// CreateBaseLines and read by CreateBaseLineDependencies. The platform runs one cached
        /// instance on several threads at once, so each thread keeps its own list.
        /// </summary>
        [ThreadStatic]
        static List<Baselines> lst = null;



        #region "Main Function"



        /// <summary>
        /// Plugin entry point; the platform supplies the context, tracing and service factory
        /// through serviceProvider.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)

        {

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            // The service acts as context.UserId, so every retrieve and create below runs with
            // that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);



            // Depth above 1 means another plugin or workflow operation led to this call; only a
            // direct operation at depth 1 goes on.
            if (context.Depth > 1)

                return;

            // Only the Create message is handled, compared case-insensitively through ToLower; any
            // other message returns without work.
            if (context.MessageName.ToLower() == "create")

            {

                // When the licence check returns false, the exception below aborts the operation
                // and nothing is copied.
                if (LiceneCheck.checkLicensing(service, context))

                {

                    // All columns are read because the steps below need mtctb_projectid; the
                    // record must carry that lookup, or the indexer or the EntityReference cast
                    // fails.
                    Entity forecast = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));



                    // Order matters: CreateBaseLines refills lst with the new item ids, and
                    // CreateBaseLineDependencies reads it to turn task ids into item ids.
                    CreateBaseLines(forecast, service, trace);

                    CreateBaseLineDependencies(forecast, service, trace);

                }

                else

                {

                    throw new InvalidPluginExecutionException("Please purchase Licence Key");



                }

            }

        }



        /// <summary>
        /// Recreates each task dependency of the project as a mtctb_baselinedependencie between the
        /// two baseline items made from its end tasks.
        /// </summary>
        public void CreateBaseLineDependencies(Entity forecast, IOrganizationService service, ITracingService trace)

        {

            EntityCollection dependencies = JobRelatedJobTaskDependencies((forecast["mtctb_projectid"] as EntityReference).Id, service, trace);



            // lst is empty when the project had no tasks, and then no dependency is created.
            if (lst != null && lst.Count > 0)

            {



                foreach (Entity e in dependencies.Entities)

                {

                    // SingleOrDefault gives null when no item was made from that task, and throws
                    // if two entries share a task id. Example: a dependency from task A to task B,
                    // with lst holding A with item X and B with item Y, yields a baseline
                    // dependency from X to Y.
                    Baselines from = lst.Where(b => b.JobtaskId == (e.Attributes["mtctb_from"] as EntityReference).Id).SingleOrDefault();

                    Baselines to = lst.Where(b => b.JobtaskId == (e.Attributes["mtctb_to"] as EntityReference).Id).SingleOrDefault();



                    // A dependency is skipped when either end has no baseline item in lst.
                    if (from != null && to != null)

                    {

                        Entity en = new Entity("mtctb_baselinedependencie");

                        en.Attributes["mtctb_from"] = new EntityReference("mtctb_estimatelineitems", from.BaseLine);

                        en.Attributes["mtctb_to"] = new EntityReference("mtctb_estimatelineitems", to.BaseLine);

                        service.Create(en);

                    }



                }

            }

        }



        /// <summary>
        /// Creates one mtctb_estimatelineitems per project task, linked back to the task and to the
        /// created record. It then creates one mtctb_jobtaskresource per resource of that task,
        /// pointing at the new item.
        /// </summary>
        public void CreateBaseLines(Entity forecast, IOrganizationService service, ITracingService trace)

        {

            // A fresh list on every call, so entries from an earlier run on the same thread never
            // reach this run's dependencies.
            lst = new List<Baselines>();



            EntityCollection jobtasks = GetJobTaskesRelatedToJob((forecast["mtctb_projectid"] as EntityReference).Id, service, trace);



            if (jobtasks != null && jobtasks.Entities.Count > 0)

            {

                foreach (Entity e in jobtasks.Entities)

                {

                    Entity estimateLI = new Entity("mtctb_estimatelineitems");

                    // Each copied column falls back to a default when the task lacks it: an empty
                    // name, the current time for dates, and zero for hours and percentage.
                    estimateLI["mtctb_name"] = e.Contains("mtctb_name") && e["mtctb_name"] != null ? e["mtctb_name"] : "";

                    estimateLI["mtctb_projecttaskid"] = new EntityReference(e.LogicalName, e.Id);

                    estimateLI["mtctb_startdate"] = e.Contains("mtctb_startdate") && e["mtctb_startdate"] != null ? e["mtctb_startdate"] : DateTime.Now;

                    estimateLI["mtctb_enddate"] = e.Contains("mtctb_enddate") && e["mtctb_enddate"] != null ? e["mtctb_enddate"] : DateTime.Now;

                    estimateLI["mtctb_hours"] = e.Contains("mtctb_estimatedhours") && e["mtctb_estimatedhours"] != null ? e["mtctb_estimatedhours"] : Convert.ToDecimal(0);

                    estimateLI["mtctb_percentagecompleted"] = e.Contains("mtctb_percentagecompleted") && e["mtctb_percentagecompleted"] != null ? e["mtctb_percentagecompleted"] : Convert.ToDouble(0);



                    // sDate and eDate repeat the date fallbacks for the day count; DateTime.Now is
                    // read again here, so with a date missing, the stored date and the one used
                    // for the count differ by a moment.
                    DateTime sDate = e.Contains("mtctb_startdate") && e["mtctb_startdate"] != null ? Convert.ToDateTime(e["mtctb_startdate"]) : DateTime.Now;

                    DateTime eDate = e.Contains("mtctb_enddate") && e["mtctb_enddate"] != null ? Convert.ToDateTime(e["mtctb_enddate"]) : DateTime.Now;

                    // Days are fractional, end minus start. A start at 09:00 and an end at 21:00
                    // two days later give 2.5. An end before the start gives a negative count, and
                    // two missing dates give nearly 0.
                    estimateLI["mtctb_days"] = (eDate - sDate).TotalDays;

                    estimateLI["mtctb_estimateid"] = new EntityReference(forecast.LogicalName, forecast.Id);



                    // The new item id is needed both for lst and as the parent lookup of the
                    // copied resources.
                    Guid baselineId = service.Create(estimateLI);

                    // Recording the pair here lets CreateBaseLineDependencies map a task id to its
                    // baseline item.
                    lst.Add(new Baselines { BaseLine = baselineId, JobtaskId= e.Id });
                    trace.Trace("gjh"+baselineId.ToString());
                    // Resources are fetched per task, so one query runs for every task returned.
                    EntityCollection resources = GetJobTaskResources(e.Id, service, trace);



                    if (resources != null && resources.Entities.Count > 0)

                    {

                        foreach (Entity resource in resources.Entities)

                        {

                            Entity baselineRecource = new Entity("mtctb_jobtaskresource");

                            // With no resource, the lookup is set to null and the row name to an
                            // empty string; otherwise the name comes from the lookup's Name.
                            baselineRecource["mtctb_resource"] = resource.Contains("mtctb_resource") && resource["mtctb_resource"] != null ? resource["mtctb_resource"] : null;

                            baselineRecource["mtctb_name"] = resource.Contains("mtctb_resource") && resource["mtctb_resource"] != null ? (resource["mtctb_resource"] as EntityReference).Name : "";

                            // Links the copied resource to the new baseline item rather than to
                            // the task, so the baseline keeps its own resource rows.
                            baselineRecource["mtctb_baseline"] = new EntityReference("mtctb_estimatelineitems", baselineId);

                            // Units default to 0m, a decimal zero; work type stays null when
                            // absent.
                            baselineRecource["mtctb_units"] = resource.Contains("mtctb_units") && resource["mtctb_units"] != null ? resource["mtctb_units"] : 0m;

                            baselineRecource["mtctb_worktype"] = resource.Contains("mtctb_worktype") && resource["mtctb_worktype"] != null ? resource["mtctb_worktype"] : null;

                            service.Create(baselineRecource);

                        }

                    }



                }



            }

        }





        // to get job task related to  job/project

        public EntityCollection GetJobTaskesRelatedToJob(Guid jobid, IOrganizationService service, ITracingService trace)

        {

            // Fetches the project's tasks sorted by name, with the project id written into the
            // condition value; uiname and uitype are display hints, and only value filters.
            string fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>

                <entity name='mtctb_projecttask'>

                    <attribute name='mtctb_name' />

                    <attribute name='createdon' />

                    <attribute name='mtctb_startdate' />

                    <attribute name='mtctb_enddate' />

                    <attribute name='mtctb_estimatedhours' />

                    <attribute name='mtctb_percentagecompleted' />

                    <attribute name='mtctb_autonumber' />

                    <attribute name='mtctb_projecttaskid' />

                    <order attribute='mtctb_name' descending='false' />

                    <filter type='and'>

                        <condition attribute='mtctb_projectid' operator='eq' uiname='Data migration' uitype='mtctb_project' value='" + jobid + @"' />

                    </filter>

                </entity>

              </fetch>";



            // An empty collection, not null, comes back when the project has no tasks.
            EntityCollection jobTasks = service.RetrieveMultiple(new FetchExpression(fetchXml));



            return jobTasks;

        }



        // to get jobtask resources

        public EntityCollection GetJobTaskResources(Guid jobtaskid, IOrganizationService service, ITracingService trace)

        {

            // Fetches the resource rows whose mtctb_jobtask lookup equals the given task id,
            // sorted by name.
            string fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>

                <entity name='mtctb_jobtaskresource'>

                    <attribute name='mtctb_jobtaskresourceid' />

                    <attribute name='mtctb_resource' />

                    <attribute name='mtctb_units' />

                    <attribute name='mtctb_worktype' />

                    <attribute name='mtctb_name' />

                    <attribute name='createdon' />

                <order attribute='mtctb_name' descending='false' />

                <filter type='and'>

                        <condition attribute='mtctb_jobtask' operator='eq' uiname='123456' uitype='mtctb_projecttask' value='"+jobtaskid+@"' />

                    </filter>

                </entity>

                </fetch>";



            EntityCollection resource = service.RetrieveMultiple(new FetchExpression(fetchXml));



            return resource;

        }



        // to get realted job task dependencies to the job

        public EntityCollection JobRelatedJobTaskDependencies(Guid jobid, IOrganizationService service, ITracingService trace)

        {

            // Both link-entities are inner joins by default, so a dependency is returned only when
            // its from task and its to task both belong to the given project.
            string fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>

              <entity name='mtctb_jobtaskdependencie'>

                <attribute name='mtctb_jobtaskdependencieid' />

                <attribute name='mtctb_to' />

                <attribute name='mtctb_from' />

                <order attribute='mtctb_name' descending='false'/>

                <link-entity name='mtctb_projecttask' from='mtctb_projecttaskid' to='mtctb_from' alias='ae'>

                  <filter type='and'>

                    <condition attribute='mtctb_projectid' operator='eq' value='"+jobid+@"' />

                  </filter>

                </link-entity>

                <link-entity name='mtctb_projecttask' from='mtctb_projecttaskid' to='mtctb_to' alias='af'>
<filter type='and'>
                    

                    <condition attribute='mtctb_projectid' operator='eq' value='" + jobid + @"' />


                    </filter>
                </link-entity>

              </entity>

              </fetch>";



            EntityCollection entities = service.RetrieveMultiple(new FetchExpression(fetchXml));



            return entities;

        }





        /// <summary>
        /// Returns true when a baseline dependency exists whose from item was made from
        /// JobTaskFromId and whose to item was made from JobTaskToId.
        /// </summary>
        public bool CheckBaseLineDependenciesExist(Guid JobTaskFromId, Guid JobTaskToId, IOrganizationService service, ITracingService trace)

        {

            // The two link-entities join mtctb_from and mtctb_to to line items and filter each on
            // its mtctb_projecttaskid, so both conditions must hold on the same dependency row.
            string fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>

              <entity name='mtctb_baselinedependencie'>

                <attribute name='mtctb_baselinedependencieid' />

                <attribute name='mtctb_name' />

                <attribute name='createdon' />

                <order attribute='mtctb_name' descending='false' />

                <link-entity name='mtctb_estimatelineitems' from='mtctb_estimatelineitemsid' to='mtctb_from' alias='ac'>

                  <filter type='and'>

                    <condition attribute='mtctb_projecttaskid' operator='eq' uiname=' Initiate Project in CRM' uitype='mtctb_projecttask' value='" + JobTaskFromId + @"' />

                  </filter>

                </link-entity>

                <link-entity name='mtctb_estimatelineitems' from='mtctb_estimatelineitemsid' to='mtctb_to' alias='ad'>

                  <filter type='and'>

                    <condition attribute='mtctb_projecttaskid' operator='eq' uiname=' Initiate Project in CRM' uitype='mtctb_projecttask' value='" + JobTaskToId + @"' />

                  </filter>

                </link-entity>

              </entity>

            </fetch>";



            EntityCollection entities = service.RetrieveMultiple(new FetchExpression(fetchXml));



            // Any match counts; the rows themselves are not returned.
            if (entities.Entities.Count > 0)

            {

                return true;

            }



            return false;

        }



        /// <summary>
        /// Finds a baseline item made from the given task and returns its id, or Guid.Empty if none
        /// exists.
        /// </summary>
        public Guid BaseLineItems(Guid JTid, IOrganizationService service, ITracingService trace)

        {

            string fetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>

                    <entity name='mtctb_estimatelineitems'>

                    <attribute name='mtctb_name' />

                    <attribute name='createdon' />

                    <attribute name='mtctb_startdate' />

                    <attribute name='mtctb_projecttaskid' />

                    <attribute name='mtctb_estimateid' />

                    <attribute name='mtctb_enddate' />

                    <attribute name='mtctb_hours' />

                    <attribute name='mtctb_days' />

                    <attribute name='mtctb_estimatelineitemsid' />

                    <order attribute='mtctb_name' descending='false' />

                    <filter type='and'>

                        <condition attribute='mtctb_projecttaskid' operator='eq' uiname=' Initiate Project in CRM' uitype='mtctb_projecttask' value='" + JTid + @"' />

                    </filter>

                    </entity>

                </fetch>";



            EntityCollection entities = service.RetrieveMultiple(new FetchExpression(fetchXml));

            if (entities.Entities.Count > 0)

            {

                // With several items for the task, the first in name order is returned.
                return entities.Entities[0].Id;

            }



            return Guid.Empty;

        }



        /// <summary>
        /// Maps a baseline item id back to the id of the task it was made from.
        /// </summary>
        public Guid JobTaskRecord(Guid BLid, IOrganizationService service, ITracingService trace)

        {

            // Only mtctb_projecttaskid is requested; Retrieve throws a fault when no item has the
            // id BLid.
            Entity baseline = service.Retrieve("mtctb_estimatelineitems", BLid, new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "mtctb_projecttaskid" }));



            if (baseline != null)

            {

                // A null lookup is left out of the retrieved attributes, so Contains returns false
                // and the method returns Guid.Empty.
                return baseline.Attributes.Contains("mtctb_projecttaskid") ? baseline.GetAttributeValue<EntityReference>("mtctb_projecttaskid").Id : Guid.Empty;

            }



            return Guid.Empty;

        }



        #endregion

    }

}
