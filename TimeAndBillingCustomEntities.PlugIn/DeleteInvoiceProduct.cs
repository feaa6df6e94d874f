namespace TimeAndBillingCustomEntities.PlugIn
{
    using global::XrmContext;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using System;
    using System.Linq;
    using static LiceneCheck;

    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class DeleteInvoiceProduct : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization service reference which you will need for web service calls.
            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            // The query context uses the same service as the other calls, so its queries run as
            // the same user.
            global::XrmContext.context ContextEntities  = new global::XrmContext.context(service);
            // This is the same licence gate as on create; without a licence the delete is refused
            // with an exception.
            if (checkLicensing(service))
            {
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] != null)
                {

                    // The invoice line is looked up by id through LINQ; on a delete it has to
                    // still be readable when this step runs, or nothing is reopened.
                    var invprod = ((from t in ContextEntities.mtctb_invoicedetailSet where t.Id == context.PrimaryEntityId select t).FirstOrDefault());
                    // Only the Delete message does any work; invprod may be null, and each branch
                    // checks for that before using it.
                    if (context.MessageName == "Delete")
                    {
                        if (invprod != null && invprod.Contains("mtctb_billinglineitem") && invprod.Attributes["mtctb_billinglineitem"] != null)
                        {
                            var billingLineItem = ((from b in ContextEntities.mtctb_billinglineitemsSet where b.Id == ((EntityReference)invprod.Attributes["mtctb_billinglineitem"]).Id select b).FirstOrDefault());
                            // Reopening happens only when the source record is found and its
                            // status code is present.
                            if(billingLineItem!=null && billingLineItem.Contains("statuscode") && billingLineItem.Attributes["statuscode"] != null)
                            {
                                // State 0 with status 1 undoes the billed state that the create
                                // plug-in set on the billing line item.
                                var setState = new SetStateRequest();
                                // Entity reference to the entity for which the state has to be set.
                                setState.EntityMoniker = new EntityReference("mtctb_billinglineitems", billingLineItem.Id);
                                // Value of the Active state.
                                setState.State = new OptionSetValue(0);
                                // Status of the Active state. Required argument.
                                setState.Status = new OptionSetValue((int)Xrm.mtctb_billinglineitems_StatusCode.Active);
                               service.Execute(setState);
                            }
                            

                        }
                        // The expense branch is separate from the billing line item branch, so a
                        // line linked to both reopens both.
                        if (invprod != null && invprod.Contains("mtctb_expenses") && invprod.Attributes["mtctb_expenses"] != null)
                        {
                            var expense = ((from e in ContextEntities.mtctb_expenseSet where e.Id == ((EntityReference)invprod.Attributes["mtctb_expenses"]).Id select e).FirstOrDefault());
                            // Unlike the billing line item, the expense stays in state 1 and only
                            // its status changes; its billed flag is not cleared here.
                            if(expense != null && expense.Contains("statuscode") && expense.Attributes["statuscode"] != null)
                            {
                                var setState = new SetStateRequest();
                                // Entity reference to the entity for which the state has to be set.
                                setState.EntityMoniker = new EntityReference("mtctb_expense", expense.Id);
                                // Value of the state to set.
                                setState.State = new OptionSetValue(1);
                                // Status within that state. Required argument.
                                setState.Status = new OptionSetValue(468780002);
                                service.Execute(setState);
                            }
                           
                        }
                    }


                }
            }
            else
            {
                throw new Exception(" Please Purchase the License From LANTEBEX");

            }
        }
    }
}
