/*
 * Gives this assembly LINQ queries over three early-bound entity types of the Xrm namespace. Each
 * property read builds a new IQueryable, which runs against the service handed to the constructor
 * once it is enumerated.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace XrmContext
{
    /// <summary>
    /// Query context of this assembly over the shared early-bound types.
    /// </summary>
    public class context : OrganizationServiceContext
    {
        public context(IOrganizationService service) : base(service)
        {
        }

        public IQueryable<Xrm.mtctb_invoicedetail> mtctb_invoicedetailSet => CreateQuery<Xrm.mtctb_invoicedetail>();

        public IQueryable<Xrm.mtctb_billinglineitems> mtctb_billinglineitemsSet => CreateQuery<Xrm.mtctb_billinglineitems>();

        public IQueryable<Xrm.mtctb_expense> mtctb_expenseSet => CreateQuery<Xrm.mtctb_expense>();
    }
}
