// Stand-in for the Dynamics 365 organization and the part of its pipeline that runs one plug-in
// step, built on FakeXrmEasy, which keeps the records late-bound. It adds what the platform does
// for a plug-in assembly with proxy types: answers hold the early-bound entities of the proxy
// types assembly, and early-bound entities in requests are stored as plain ones. It also gives
// mtctb_timeposting the metadata that date conditions in FetchXml need.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;

namespace PluginHost
{
    public class Organization
    {
        static readonly MethodInfo ToEntity = typeof(Entity).GetMethod(nameof(Entity.ToEntity));
        readonly Dictionary<string, Type> proxyTypes;
        readonly SortedSet<string> logicalNames = new SortedSet<string>();

        public IXrmFakedContext Context { get; }

        public Organization(Assembly proxyTypesAssembly, IEnumerable<Entity> records)
        {
            proxyTypes = proxyTypesAssembly.GetTypes()
                .Where(t => t.GetCustomAttribute<EntityLogicalNameAttribute>() != null)
                .ToDictionary(t => t.GetCustomAttribute<EntityLogicalNameAttribute>().LogicalName);
            Context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(Assembly.GetAssembly(typeof(WhoAmIRequestExecutor)))
                .Use(next => (context, request) => EarlyBound(next(context, LateBound(request))))
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            Context.InitializeMetadata(TimePostingMetadata());
            Context.Initialize(records);
            logicalNames.UnionWith(records.Select(r => r.LogicalName));
        }

        /// <summary>
        /// Every record of the organization, by entity name.
        /// </summary>
        public IEnumerable<Entity> Records()
        {
            return logicalNames.SelectMany(name => Context.CreateQuery(name)).ToList();
        }

        /// <summary>
        /// The execution context of a step on the target: Target is the entity, or its reference
        /// for Delete; SetState carries the reference as EntityMoniker with State and Status.
        /// </summary>
        public XrmFakedPluginExecutionContext NewContext(string message, Entity target, int stage, int state = 0, int status = 0)
        {
            XrmFakedPluginExecutionContext context = Context.GetDefaultPluginContext();
            context.MessageName = message;
            context.Stage = stage;
            context.PrimaryEntityName = target.LogicalName;
            context.PrimaryEntityId = target.Id;
            if (message == "SetState")
            {
                context.InputParameters["EntityMoniker"] = target.ToEntityReference();
                context.InputParameters["State"] = new OptionSetValue(state);
                context.InputParameters["Status"] = new OptionSetValue(status);
            }
            else
                context.InputParameters["Target"] = message == "Delete" ? (object)target.ToEntityReference() : target;
            return context;
        }

        /// <summary>
        /// Runs the plug-in as a step of the context's message: a step before the main operation
        /// (stage below 40) runs first and the operation follows it, a post-operation step runs
        /// after it.
        /// </summary>
        public void Run(IPlugin plugin, XrmFakedPluginExecutionContext context)
        {
            if (context.Stage >= 40)
                Perform(context);
            Context.ExecutePluginWith(context, plugin);
            if (context.Stage < 40)
                Perform(context);
        }

        /// <summary>
        /// Only Create, Update, Delete and SetState get a main operation in this stub. A step on
        /// any other message runs the plug-in alone and changes no records, unlike the platform,
        /// which performs the core operation of every message it runs a step for.
        /// </summary>
        void Perform(IPluginExecutionContext context)
        {
            IOrganizationService service = Context.GetOrganizationService();
            ParameterCollection input = context.InputParameters;
            if (context.MessageName == "Create")
                service.Create((Entity)input["Target"]);
            else if (context.MessageName == "Update")
                service.Update((Entity)input["Target"]);
            else if (context.MessageName == "Delete")
                service.Delete(context.PrimaryEntityName, context.PrimaryEntityId);
            else if (context.MessageName == "SetState")
                service.Execute(new SetStateRequest { EntityMoniker = (EntityReference)input["EntityMoniker"], State = (OptionSetValue)input["State"], Status = (OptionSetValue)input["Status"] });
        }

        OrganizationRequest LateBound(OrganizationRequest request)
        {
            if (request.Parameters.TryGetValue("Target", out object value) && value is Entity target)
            {
                logicalNames.Add(target.LogicalName);
                if (target.GetType() != typeof(Entity))
                    request["Target"] = new Entity(target.LogicalName, target.Id) { Attributes = target.Attributes };
            }
            return request;
        }

        OrganizationResponse EarlyBound(OrganizationResponse response)
        {
            if (response.Results.TryGetValue("Entity", out object value) && value is Entity entity)
                response.Results["Entity"] = EarlyBound(entity);
            if (response.Results.TryGetValue("EntityCollection", out value) && value is EntityCollection collection)
                for (int i = 0; i < collection.Entities.Count; i++)
                    collection.Entities[i] = EarlyBound(collection.Entities[i]);
            return response;
        }

        Entity EarlyBound(Entity entity)
        {
            return proxyTypes.TryGetValue(entity.LogicalName, out Type type) && entity.GetType() != type
                ? (Entity)ToEntity.MakeGenericMethod(type).Invoke(entity, null)
                : entity;
        }

        /// <summary>
        /// Metadata is built only for mtctb_timeposting, and only for the attributes listed here,
        /// whereas the platform holds metadata for every entity and each of its attributes.
        /// </summary>
        static EntityMetadata TimePostingMetadata()
        {
            EntityMetadata metadata = new EntityMetadata { LogicalName = "mtctb_timeposting" };
            metadata.SetSealedPropertyValue("PrimaryIdAttribute", "mtctb_timepostingid");
            List<AttributeMetadata> attributes = new List<AttributeMetadata>
            {
                new UniqueIdentifierAttributeMetadata { LogicalName = "mtctb_timepostingid" },
                new StringAttributeMetadata { LogicalName = "mtctb_name" },
                new StringAttributeMetadata { LogicalName = "mtctb_description" },
                new DateTimeAttributeMetadata { LogicalName = "mtctb_timepostdate" },
                new IntegerAttributeMetadata { LogicalName = "mtctb_billablehours" },
                new IntegerAttributeMetadata { LogicalName = "mtctb_actualbillablehours" },
                new IntegerAttributeMetadata { LogicalName = "mtctb_nonbillablehours" },
                new StateAttributeMetadata { LogicalName = "statecode" },
                new StatusAttributeMetadata { LogicalName = "statuscode" },
            };
            attributes.AddRange(new[] { "mtctb_resourceid", "mtctb_timesheetid", "mtctb_projectid", "mtctb_projecttaskid", "mtctb_caseid", "mtctb_issueid",
                "mtctb_worktypeid", "mtctb_accountid", "mtctb_contactid", "mtctb_accounttnb", "mtctb_contacttnb", "mtctb_billinglineitem", "createdby" }
                .Select(name => new LookupAttributeMetadata { LogicalName = name }));
            metadata.SetAttributeCollection(attributes);
            return metadata;
        }
    }
}
