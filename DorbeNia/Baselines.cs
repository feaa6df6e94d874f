/*
 * Holds one pairing of a source task id with the id of the baseline line item created from it.
 */
using Microsoft.Crm.Sdk.Messages;

using System;




using Microsoft.Xrm.Sdk;

using System.ServiceModel;

using Microsoft.Xrm.Sdk.Client;

using Microsoft.Xrm.Sdk.Query;

using Microsoft.Xrm.Sdk.Messages;



using System.Security.Cryptography;






namespace DorbeNia

{
    public class Baselines

    {

        public Guid BaseLine { get; set; }

        public Guid JobtaskId { get; set; }

    }

}
