// Early-bound types of the organization's entities, in the form the code generator gives them,
// holding only the members that the plug-ins of all but InvoicePrint.Plugin call.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: ProxyTypesAssembly]

namespace Xrm
{
    public partial class XrmContext : OrganizationServiceContext
    {
        /// <summary>
        /// Queries built by the Set properties below run through the service given here once they
        /// are enumerated. Entities they return are tracked by this context, as
        /// OrganizationServiceContext does for its queries.
        /// </summary>
        public XrmContext(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Each Set property calls CreateQuery&lt;T&gt; afresh on every read, and the entity name
        /// comes from T's EntityLogicalName mark, so AccountSet queries "account". A where clause
        /// on Id becomes a filter on accountid through the AttributeLogicalName mark on Id.
        /// </summary>
        public IQueryable<Account> AccountSet => CreateQuery<Account>();

        public IQueryable<Contact> ContactSet => CreateQuery<Contact>();

        public IQueryable<UserSettings> UserSettingsSet => CreateQuery<UserSettings>();

        /// <summary>
        /// mtctb_accountSet and AccountSet address two different entities, "mtctb_account" and
        /// "account", and the same holds for the two contact sets; swapping one for the other
        /// queries the other table with no error.
        /// </summary>
        public IQueryable<mtctb_account> mtctb_accountSet => CreateQuery<mtctb_account>();

        public IQueryable<mtctb_contact> mtctb_contactSet => CreateQuery<mtctb_contact>();

        /// <summary>
        /// The context in TimeAndBillingCustomEntities.PlugIn declares a set for this same type,
        /// and both build the same query.
        /// </summary>
        public IQueryable<mtctb_billinglineitems> mtctb_billinglineitemsSet => CreateQuery<mtctb_billinglineitems>();

        public IQueryable<mtctb_expense> mtctb_expenseSet => CreateQuery<mtctb_expense>();

        public IQueryable<mtctb_invoicedetail> mtctb_invoicedetailSet => CreateQuery<mtctb_invoicedetail>();

        public IQueryable<mtctb_jobtasktemplate> mtctb_jobtasktemplateSet => CreateQuery<mtctb_jobtasktemplate>();

        public IQueryable<mtctb_projecttemplate> mtctb_projecttemplateSet => CreateQuery<mtctb_projecttemplate>();

        public IQueryable<mtctb_resource> mtctb_resourceSet => CreateQuery<mtctb_resource>();

        public IQueryable<mtctb_timeposting> mtctb_timepostingSet => CreateQuery<mtctb_timeposting>();

        public IQueryable<mtctb_timesheet> mtctb_timesheetSet => CreateQuery<mtctb_timesheet>();

        /// <summary>
        /// Fourteen sets are declared; mtctb_project, mtctb_projecttask, mtctb_jobtaskdependencie,
        /// mtctb_jobtasktemplatedependency and mtctb_timeandbillingsettings have none here, though
        /// CreateQuery&lt;T&gt; with those types or ToEntity&lt;T&gt; on late-bound results still
        /// reaches them.
        /// </summary>
        public IQueryable<mtctb_worktypecost> mtctb_worktypecostSet => CreateQuery<mtctb_worktypecost>();
    }

    /// <summary>
    /// Only one status is named. statuscode arrives as an OptionSetValue, so code compares
    /// (int)mtctb_billinglineitems_StatusCode.Active with its Value: new OptionSetValue(1) matches,
    /// and any other number has no name here.
    /// </summary>
    public enum mtctb_billinglineitems_StatusCode
    {
        /// <summary>
        /// The number must equal the option value stored in the organization; in a PluginHost
        /// request it is written as {"option": 1}.
        /// </summary>
        Active = 1,
    }

    [EntityLogicalName("account")]
    public partial class Account : Entity
    {
        /// <summary>
        /// The constant and the EntityLogicalName mark carry the same text, and the constructor
        /// passes it to Entity, so a new Account() already has LogicalName "account".
        /// </summary>
        public const string EntityLogicalName = "account";

        public Account() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// AttributeLogicalName ties Id to the accountid column for LINQ translation, while the
        /// getter and setter only pass through to Entity.Id. Setting Id puts nothing into
        /// Attributes, so code reading entity["accountid"] sees only what a query or request
        /// supplied.
        /// </summary>
        [AttributeLogicalName("accountid")]
        public override Guid Id
        {
            // The value read is the one Entity.Id holds; the override adds only the column mark.
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("contact")]
    public partial class Contact : Entity
    {
        public const string EntityLogicalName = "contact";

        public Contact() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// As with Account, the mark names contactid, and the value lives only in Entity.Id.
        /// </summary>
        [AttributeLogicalName("contactid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("usersettings")]
    public partial class UserSettings : Entity
    {
        public const string EntityLogicalName = "usersettings";

        public UserSettings() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("usersettingsid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        /// <summary>
        /// GetAttributeValue gives null when systemuserid is absent from Attributes, e.g. when a
        /// query's column set left it out, so callers check for null before reading its Id.
        /// </summary>
        [AttributeLogicalName("systemuserid")]
        public EntityReference SystemUserId
        {
            get => GetAttributeValue<EntityReference>("systemuserid");
            set => SetAttributeValue("systemuserid", value);
        }
    }

    [EntityLogicalName("mtctb_account")]
    public partial class mtctb_account : Entity
    {
        /// <summary>
        /// Same pattern as Account under the custom name mtctb_account, with mtctb_accountid as the
        /// key column named in the mark below.
        /// </summary>
        public const string EntityLogicalName = "mtctb_account";

        public mtctb_account() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_accountid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_contact")]
    public partial class mtctb_contact : Entity
    {
        public const string EntityLogicalName = "mtctb_contact";

        public mtctb_contact() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_contactid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_billinglineitems")]
    public partial class mtctb_billinglineitems : Entity
    {
        public const string EntityLogicalName = "mtctb_billinglineitems";
        /// <summary>
        /// Of these classes, only this one publishes its key column name as a constant; it equals
        /// the text in the Id mark below, so late-bound code such as a QueryExpression can use it
        /// in place of a literal.
        /// </summary>
        public const string PrimaryIdAttribute = "mtctb_billinglineitemsid";

        /// <summary>
        /// Fields holds column names for late-bound access, e.g. entity[Fields.mtctb_totalhours];
        /// this class exposes no properties for these columns, so these strings are the only named
        /// handle on them. mtc_account and mtc_contactid carry the mtc_ prefix as written, and each
        /// value must stay exactly equal to the stored column name.
        /// </summary>
        public static class Fields
        {
            public const string mtctb_name = "mtctb_name";
            public const string mtctb_project = "mtctb_project";
            public const string mtctb_projecttask = "mtctb_projecttask";
            public const string mtctb_caseid = "mtctb_caseid";
            public const string mtc_account = "mtc_account";
            public const string mtc_contactid = "mtc_contactid";
            public const string mtctb_accounttnb = "mtctb_accounttnb";
            public const string mtctb_contacttnb = "mtctb_contacttnb";
            public const string mtctb_timeposting = "mtctb_timeposting";
            public const string mtctb_totalhours = "mtctb_totalhours";
            public const string mtctb_perhourcost = "mtctb_perhourcost";
            /// <summary>
            /// Pairs with mtctb_billinglineitems_StatusCode: read
            /// GetAttributeValue&lt;OptionSetValue&gt;(Fields.StatusCode) and compare its Value
            /// with the enum's number.
            /// </summary>
            public const string StatusCode = "statuscode";
        }

        public mtctb_billinglineitems() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// The key column named here matches PrimaryIdAttribute above.
        /// </summary>
        [AttributeLogicalName("mtctb_billinglineitemsid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_expense")]
    public partial class mtctb_expense : Entity
    {
        public const string EntityLogicalName = "mtctb_expense";

        public mtctb_expense() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_expenseid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_invoicedetail")]
    public partial class mtctb_invoicedetail : Entity
    {
        public const string EntityLogicalName = "mtctb_invoicedetail";

        public mtctb_invoicedetail() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_invoicedetailid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_jobtaskdependencie")]
    public partial class mtctb_jobtaskdependencie : Entity
    {
        public const string EntityLogicalName = "mtctb_jobtaskdependencie";

        public mtctb_jobtaskdependencie() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_jobtaskdependencieid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        /// <summary>
        /// mtctb_jobtaskdependencie and mtctb_jobtasktemplatedependency declare the same five
        /// columns under the same names and types, so values can be copied from one to the other
        /// column by column; only the entity and key column names differ.
        /// </summary>
        [AttributeLogicalName("mtctb_type")]
        public OptionSetValue mtctb_Type
        {
            get => GetAttributeValue<OptionSetValue>("mtctb_type");
            set => SetAttributeValue("mtctb_type", value);
        }

        /// <summary>
        /// GetAttributeValue&lt;int?&gt; yields null both when mtctb_lag is absent and when it
        /// holds null; a stored value of another type, such as decimal, makes the cast throw
        /// InvalidCastException.
        /// </summary>
        [AttributeLogicalName("mtctb_lag")]
        public int? mtctb_Lag
        {
            get => GetAttributeValue<int?>("mtctb_lag");
            set => SetAttributeValue("mtctb_lag", value);
        }

        [AttributeLogicalName("mtctb_cls")]
        public string mtctb_Cls
        {
            get => GetAttributeValue<string>("mtctb_cls");
            set => SetAttributeValue("mtctb_cls", value);
        }

        /// <summary>
        /// The setter stores the reference as given; assigning null keeps the key in Attributes
        /// with a null value.
        /// </summary>
        [AttributeLogicalName("mtctb_from")]
        public EntityReference mtctb_From
        {
            get => GetAttributeValue<EntityReference>("mtctb_from");
            set => SetAttributeValue("mtctb_from", value);
        }

        /// <summary>
        /// Its LogicalName says which entity the reference points to, so readers take both
        /// LogicalName and Id from it.
        /// </summary>
        [AttributeLogicalName("mtctb_to")]
        public EntityReference mtctb_To
        {
            get => GetAttributeValue<EntityReference>("mtctb_to");
            set => SetAttributeValue("mtctb_to", value);
        }
    }

    [EntityLogicalName("mtctb_jobtasktemplate")]
    public partial class mtctb_jobtasktemplate : Entity
    {
        public const string EntityLogicalName = "mtctb_jobtasktemplate";

        public mtctb_jobtasktemplate() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_jobtasktemplateid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        [AttributeLogicalName("mtctb_name")]
        public string mtctb_name
        {
            get => GetAttributeValue<string>("mtctb_name");
            set => SetAttributeValue("mtctb_name", value);
        }

        [AttributeLogicalName("mtctb_jobtemplate")]
        public EntityReference mtctb_jobtemplate
        {
            get => GetAttributeValue<EntityReference>("mtctb_jobtemplate");
            set => SetAttributeValue("mtctb_jobtemplate", value);
        }

        /// <summary>
        /// Points to another row of the same entity; the getter returns null when the column is
        /// unset.
        /// </summary>
        [AttributeLogicalName("mtctb_parentjobtasktemplate")]
        public EntityReference mtctb_ParentJobTaskTemplate
        {
            get => GetAttributeValue<EntityReference>("mtctb_parentjobtasktemplate");
            set => SetAttributeValue("mtctb_parentjobtasktemplate", value);
        }

        /// <summary>
        /// Property names keep their own casing, which differs from the column names (mtctb_OffSet
        /// for mtctb_offset). The AttributeLogicalName mark and the string literal decide the
        /// column, so renaming a property changes no stored data, but both literals must agree.
        /// </summary>
        [AttributeLogicalName("mtctb_offset")]
        public int? mtctb_OffSet
        {
            get => GetAttributeValue<int?>("mtctb_offset");
            set => SetAttributeValue("mtctb_offset", value);
        }

        /// <summary>
        /// Held as int?, so only whole numbers fit; null means the column is unset.
        /// </summary>
        [AttributeLogicalName("mtctb_duration")]
        public int? mtctb_Duration
        {
            get => GetAttributeValue<int?>("mtctb_duration");
            set => SetAttributeValue("mtctb_duration", value);
        }

        /// <summary>
        /// An option-set column: the getter returns null or an OptionSetValue whose Value is the
        /// stored number.
        /// </summary>
        [AttributeLogicalName("mtctb_priority")]
        public OptionSetValue mtctb_Priority
        {
            get => GetAttributeValue<OptionSetValue>("mtctb_priority");
            set => SetAttributeValue("mtctb_priority", value);
        }

        /// <summary>
        /// A decimal column: GetAttributeValue&lt;decimal?&gt; needs a boxed decimal, so a
        /// PluginHost request must give it as {"decimal": 2.5}. A bare 2.5 fails in ToValue's int
        /// read, and a bare 2 becomes an int that this getter cannot cast.
        /// </summary>
        [AttributeLogicalName("mtctb_estimatedhours")]
        public decimal? mtctb_EstimatedHours
        {
            get => GetAttributeValue<decimal?>("mtctb_estimatedhours");
            set => SetAttributeValue("mtctb_estimatedhours", value);
        }
    }

    [EntityLogicalName("mtctb_jobtasktemplatedependency")]
    public partial class mtctb_jobtasktemplatedependency : Entity
    {
        public const string EntityLogicalName = "mtctb_jobtasktemplatedependency";

        public mtctb_jobtasktemplatedependency() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_jobtasktemplatedependencyid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        [AttributeLogicalName("mtctb_type")]
        public OptionSetValue mtctb_Type
        {
            get => GetAttributeValue<OptionSetValue>("mtctb_type");
            set => SetAttributeValue("mtctb_type", value);
        }

        [AttributeLogicalName("mtctb_lag")]
        public int? mtctb_Lag
        {
            get => GetAttributeValue<int?>("mtctb_lag");
            set => SetAttributeValue("mtctb_lag", value);
        }

        [AttributeLogicalName("mtctb_cls")]
        public string mtctb_Cls
        {
            get => GetAttributeValue<string>("mtctb_cls");
            set => SetAttributeValue("mtctb_cls", value);
        }

        [AttributeLogicalName("mtctb_from")]
        public EntityReference mtctb_From
        {
            get => GetAttributeValue<EntityReference>("mtctb_from");
            set => SetAttributeValue("mtctb_from", value);
        }

        [AttributeLogicalName("mtctb_to")]
        public EntityReference mtctb_To
        {
            get => GetAttributeValue<EntityReference>("mtctb_to");
            set => SetAttributeValue("mtctb_to", value);
        }
    }

    [EntityLogicalName("mtctb_project")]
    public partial class mtctb_project : Entity
    {
        public const string EntityLogicalName = "mtctb_project";

        public mtctb_project() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_projectid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        /// <summary>
        /// decimal? like the same-named column on mtctb_projecttask, so values move between the two
        /// without conversion.
        /// </summary>
        [AttributeLogicalName("mtctb_consumedhours")]
        public decimal? mtctb_consumedhours
        {
            get => GetAttributeValue<decimal?>("mtctb_consumedhours");
            set => SetAttributeValue("mtctb_consumedhours", value);
        }
    }

    [EntityLogicalName("mtctb_projecttask")]
    public partial class mtctb_projecttask : Entity
    {
        public const string EntityLogicalName = "mtctb_projecttask";

        public mtctb_projecttask() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_projecttaskid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        [AttributeLogicalName("mtctb_name")]
        public string mtctb_name
        {
            get => GetAttributeValue<string>("mtctb_name");
            set => SetAttributeValue("mtctb_name", value);
        }

        /// <summary>
        /// The property name keeps the column's lowercase spelling; the reference's LogicalName
        /// names the linked entity.
        /// </summary>
        [AttributeLogicalName("mtctb_projectid")]
        public EntityReference mtctb_projectid
        {
            get => GetAttributeValue<EntityReference>("mtctb_projectid");
            set => SetAttributeValue("mtctb_projectid", value);
        }

        [AttributeLogicalName("mtctb_accountid")]
        public EntityReference mtctb_AccountId
        {
            get => GetAttributeValue<EntityReference>("mtctb_accountid");
            set => SetAttributeValue("mtctb_accountid", value);
        }

        [AttributeLogicalName("mtctb_contactid")]
        public EntityReference mtctb_contactId
        {
            get => GetAttributeValue<EntityReference>("mtctb_contactid");
            set => SetAttributeValue("mtctb_contactid", value);
        }

        /// <summary>
        /// Returned as stored in Attributes; through PluginHost a {"date": ...} value arrives with
        /// Kind Utc and the getter passes it back unchanged.
        /// </summary>
        [AttributeLogicalName("mtctb_startdate")]
        public DateTime? mtctb_StartDate
        {
            get => GetAttributeValue<DateTime?>("mtctb_startdate");
            set => SetAttributeValue("mtctb_startdate", value);
        }

        [AttributeLogicalName("mtctb_enddate")]
        public DateTime? mtctb_EndDate
        {
            get => GetAttributeValue<DateTime?>("mtctb_enddate");
            set => SetAttributeValue("mtctb_enddate", value);
        }

        [AttributeLogicalName("mtctb_priority")]
        public OptionSetValue mtctb_priority
        {
            get => GetAttributeValue<OptionSetValue>("mtctb_priority");
            set => SetAttributeValue("mtctb_priority", value);
        }

        [AttributeLogicalName("mtctb_estimatedhours")]
        public decimal? mtctb_estimatedhours
        {
            get => GetAttributeValue<decimal?>("mtctb_estimatedhours");
            set => SetAttributeValue("mtctb_estimatedhours", value);
        }

        /// <summary>
        /// A self-reference among project tasks; the getter returns null when no parent is set.
        /// </summary>
        [AttributeLogicalName("mtctb_parentjobtask")]
        public EntityReference mtctb_ParentJobTask
        {
            get => GetAttributeValue<EntityReference>("mtctb_parentjobtask");
            set => SetAttributeValue("mtctb_parentjobtask", value);
        }

        /// <summary>
        /// Same name and type as mtctb_project.mtctb_consumedhours; GetAttributeValue throws
        /// InvalidCastException if the stored value is not a decimal.
        /// </summary>
        [AttributeLogicalName("mtctb_consumedhours")]
        public decimal? mtctb_consumedhours
        {
            get => GetAttributeValue<decimal?>("mtctb_consumedhours");
            set => SetAttributeValue("mtctb_consumedhours", value);
        }
    }

    [EntityLogicalName("mtctb_projecttemplate")]
    public partial class mtctb_projecttemplate : Entity
    {
        public const string EntityLogicalName = "mtctb_projecttemplate";

        public mtctb_projecttemplate() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// Only the key is declared for this entity, so other columns are read late-bound by name.
        /// </summary>
        [AttributeLogicalName("mtctb_projecttemplateid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_resource")]
    public partial class mtctb_resource : Entity
    {
        public const string EntityLogicalName = "mtctb_resource";

        public mtctb_resource() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_resourceid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_timeandbillingsettings")]
    public partial class mtctb_timeandbillingsettings : Entity
    {
        public const string EntityLogicalName = "mtctb_timeandbillingsettings";

        public static class Fields
        {
            /// <summary>
            /// Only customertype is published for this entity, and it has no property or Set here,
            /// so it is read late-bound by this name.
            /// </summary>
            public const string mtctb_customertype = "mtctb_customertype";
        }

        public mtctb_timeandbillingsettings() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_timeandbillingsettingsid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_timeposting")]
    public partial class mtctb_timeposting : Entity
    {
        public const string EntityLogicalName = "mtctb_timeposting";

        /// <summary>
        /// Constant names do not always match the column names' casing (mtctb_projectId holds
        /// "mtctb_projectid"); the values are what count. mtctb_totalhours and several others have
        /// no property, while mtctb_billablehours, mtctb_nonbillablehours and statuscode have a
        /// property and no constant.
        /// </summary>
        public static class Fields
        {
            public const string mtctb_name = "mtctb_name";
            public const string mtctb_projectId = "mtctb_projectid";
            public const string mtctb_projecttaskid = "mtctb_projecttaskid";
            public const string mtctb_caseid = "mtctb_caseid";
            public const string mtctb_accountId = "mtctb_accountid";
            public const string mtctb_contactid = "mtctb_contactid";
            public const string mtctb_accounttnb = "mtctb_accounttnb";
            public const string mtctb_contacttnb = "mtctb_contacttnb";
            public const string mtctb_worktypeid = "mtctb_worktypeid";
            public const string mtctb_actualbillablehours = "mtctb_actualbillablehours";
            /// <summary>
            /// A reference to a billing line item; mtctb_billinglineitems.Fields also declares an
            /// mtctb_timeposting column on the other side.
            /// </summary>
            public const string mtctb_billinglineitem = "mtctb_billinglineitem";
            public const string mtctb_totalhours = "mtctb_totalhours";
        }

        public mtctb_timeposting() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_timepostingid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        [AttributeLogicalName("mtctb_projectid")]
        public EntityReference mtctb_projectid
        {
            get => GetAttributeValue<EntityReference>("mtctb_projectid");
            set => SetAttributeValue("mtctb_projectid", value);
        }

        [AttributeLogicalName("mtctb_projecttaskid")]
        public EntityReference mtctb_projecttaskid
        {
            get => GetAttributeValue<EntityReference>("mtctb_projecttaskid");
            set => SetAttributeValue("mtctb_projecttaskid", value);
        }

        [AttributeLogicalName("mtctb_accounttnb")]
        public EntityReference mtctb_accounttnb
        {
            get => GetAttributeValue<EntityReference>("mtctb_accounttnb");
            set => SetAttributeValue("mtctb_accounttnb", value);
        }

        [AttributeLogicalName("mtctb_contactid")]
        public EntityReference mtctb_contactid
        {
            get => GetAttributeValue<EntityReference>("mtctb_contactid");
            set => SetAttributeValue("mtctb_contactid", value);
        }

        [AttributeLogicalName("mtctb_contacttnb")]
        public EntityReference mtctb_contacttnb
        {
            get => GetAttributeValue<EntityReference>("mtctb_contacttnb");
            set => SetAttributeValue("mtctb_contacttnb", value);
        }

        [AttributeLogicalName("mtctb_billinglineitem")]
        public EntityReference mtctb_billinglineitem
        {
            get => GetAttributeValue<EntityReference>("mtctb_billinglineitem");
            set => SetAttributeValue("mtctb_billinglineitem", value);
        }

        /// <summary>
        /// The hour columns here are int?, so only whole hours are held: 7.5 cannot be stored
        /// through these properties, and null means unset.
        /// </summary>
        [AttributeLogicalName("mtctb_billablehours")]
        public int? mtctb_billablehours
        {
            get => GetAttributeValue<int?>("mtctb_billablehours");
            set => SetAttributeValue("mtctb_billablehours", value);
        }

        [AttributeLogicalName("mtctb_nonbillablehours")]
        public int? mtctb_nonbillablehours
        {
            get => GetAttributeValue<int?>("mtctb_nonbillablehours");
            set => SetAttributeValue("mtctb_nonbillablehours", value);
        }

        /// <summary>
        /// Shares its column name with Fields.mtctb_actualbillablehours above, so the property and
        /// the constant address the same value.
        /// </summary>
        [AttributeLogicalName("mtctb_actualbillablehours")]
        public int? mtctb_actualbillablehours
        {
            get => GetAttributeValue<int?>("mtctb_actualbillablehours");
            set => SetAttributeValue("mtctb_actualbillablehours", value);
        }

        /// <summary>
        /// An OptionSetValue; the only status enum in this file belongs to billing line items and
        /// names just value 1.
        /// </summary>
        [AttributeLogicalName("statuscode")]
        public OptionSetValue statuscode
        {
            get => GetAttributeValue<OptionSetValue>("statuscode");
            set => SetAttributeValue("statuscode", value);
        }
    }

    [EntityLogicalName("mtctb_timesheet")]
    public partial class mtctb_timesheet : Entity
    {
        public const string EntityLogicalName = "mtctb_timesheet";

        public mtctb_timesheet() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// Only the key is declared for this entity, so its other columns are read late-bound.
        /// </summary>
        [AttributeLogicalName("mtctb_timesheetid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }
    }

    [EntityLogicalName("mtctb_worktypecost")]
    public partial class mtctb_worktypecost : Entity
    {
        public const string EntityLogicalName = "mtctb_worktypecost";

        public mtctb_worktypecost() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("mtctb_worktypecostid")]
        public override Guid Id
        {
            get => base.Id;
            set => base.Id = value;
        }

        [AttributeLogicalName("mtctb_name")]
        public string mtctb_name
        {
            get => GetAttributeValue<string>("mtctb_name");
            set => SetAttributeValue("mtctb_name", value);
        }

        /// <summary>
        /// Money columns: GetAttributeValue&lt;Money&gt; returns null when unset, so
        /// mtctb_cost?.Value gives the decimal amount or null. A PluginHost request writes such a
        /// value as {"money": 12.50}.
        /// </summary>
        [AttributeLogicalName("mtctb_cost")]
        public Money mtctb_cost
        {
            get => GetAttributeValue<Money>("mtctb_cost");
            set => SetAttributeValue("mtctb_cost", value);
        }

        /// <summary>
        /// Same shape as mtctb_cost; each of the two amounts is read and set on its own.
        /// </summary>
        [AttributeLogicalName("mtctb_price")]
        public Money mtctb_price
        {
            get => GetAttributeValue<Money>("mtctb_price");
            set => SetAttributeValue("mtctb_price", value);
        }

        [AttributeLogicalName("mtctb_worktype")]
        public EntityReference mtctb_worktype
        {
            get => GetAttributeValue<EntityReference>("mtctb_worktype");
            set => SetAttributeValue("mtctb_worktype", value);
        }

        [AttributeLogicalName("mtctb_resourceid")]
        public EntityReference mtctb_resourceid
        {
            get => GetAttributeValue<EntityReference>("mtctb_resourceid");
            set => SetAttributeValue("mtctb_resourceid", value);
        }

        /// <summary>
        /// These four customer references carry the same column names as the matching references on
        /// mtctb_timeposting, two of which (mtctb_accountid, mtctb_contactid) are listed there only
        /// in Fields.
        /// </summary>
        [AttributeLogicalName("mtctb_accountid")]
        public EntityReference mtctb_accountid
        {
            get => GetAttributeValue<EntityReference>("mtctb_accountid");
            set => SetAttributeValue("mtctb_accountid", value);
        }

        [AttributeLogicalName("mtctb_contactid")]
        public EntityReference mtctb_contactid
        {
            get => GetAttributeValue<EntityReference>("mtctb_contactid");
            set => SetAttributeValue("mtctb_contactid", value);
        }

        [AttributeLogicalName("mtctb_accounttnb")]
        public EntityReference mtctb_accounttnb
        {
            get => GetAttributeValue<EntityReference>("mtctb_accounttnb");
            set => SetAttributeValue("mtctb_accounttnb", value);
        }

        [AttributeLogicalName("mtctb_contacttnb")]
        public EntityReference mtctb_contacttnb
        {
            get => GetAttributeValue<EntityReference>("mtctb_contacttnb");
            set => SetAttributeValue("mtctb_contacttnb", value);
        }

        /// <summary>
        /// mtctb_jobid and mtctb_jobtaskid are plain references; the getter returns null when a
        /// column is unset.
        /// </summary>
        [AttributeLogicalName("mtctb_jobid")]
        public EntityReference mtctb_jobid
        {
            get => GetAttributeValue<EntityReference>("mtctb_jobid");
            set => SetAttributeValue("mtctb_jobid", value);
        }

        [AttributeLogicalName("mtctb_jobtaskid")]
        public EntityReference mtctb_jobtaskid
        {
            get => GetAttributeValue<EntityReference>("mtctb_jobtaskid");
            set => SetAttributeValue("mtctb_jobtaskid", value);
        }
    }
}
