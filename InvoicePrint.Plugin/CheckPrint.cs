/*
 * Runs as a plug-in step. It builds an organization service for the calling user and reads the
 * triggering record with only its gr_name column. It then hands that record, its id as text, the
 * execution context and the tracing service to CheckPdfCreation.createinChk.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace InvoicePrint.Plugin
{
    /// <summary>
    /// Plug-in on a check-select batch that prints the batch's cheques through CheckPdfCreation.
    /// </summary>
    public class CheckPrint : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls made through this service run under the identity in context.UserId.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService traceing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            Entity batch = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet("gr_name"));
            new CheckPdfCreation().createinChk(service, context.PrimaryEntityId.ToString(), batch, context, service, traceing);
        }
    }
}
