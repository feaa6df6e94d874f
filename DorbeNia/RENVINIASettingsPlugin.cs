/*
 * Prevents a second mtctb_timeandbillingsettings record from being saved. When the Target is an
 * entity of that name, the plugin counts every existing record of the entity and throws if there
 * is at least one, which aborts the operation. All of this runs only when
 * LiceneCheck.checkLicensing returns true and the call is not nested.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DorbeNia
{
    public class RENVINIASettingsPlugin : IPlugin
    {
        public void Execute(System.IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the count covers only records that user can
            // read.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
          if (LiceneCheck.checkLicensing(service, context))
          {
            // A depth above 1 means another operation triggered this call; such nested calls skip
            // the limit.
            if (context.Depth > 1)
                return;
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] != null)
            {
                trace.Trace("in context");
                Entity entity = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] as Entity : null;
                if (entity.LogicalName == "mtctb_timeandbillingsettings")
                {
                    trace.Trace("LogicalName:" + entity.LogicalName);
                    QueryExpression query = new QueryExpression("mtctb_timeandbillingsettings");
                    query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(true);
                    // The empty filter matches every record, active or not.
                    Microsoft.Xrm.Sdk.Query.FilterExpression filter = new Microsoft.Xrm.Sdk.Query.FilterExpression();
                    query.Criteria = filter;
                    Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest request = new Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest();
                    request.Query = query;
                    Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse response = (Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse)service.Execute(request);
                    trace.Trace("EntitesCount:" + response.EntityCollection.Entities.Count);
                    // With zero rows the plugin returns and the operation proceeds; one or more
                    // rows fail it.
                    if (response.EntityCollection.Entities.Count >= 1)
                    {
                        throw new InvalidPluginExecutionException("Cannot Create morethan One record");
                    }
                }
            }
          }
        }
    }
}
