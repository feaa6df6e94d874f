/*
 * Test helpers that turn anonymous objects into records, seed an Organization with them and the
 * Xrm.XrmContext assembly, run one plug-in step through a faked execution context, and read the
 * results back. A test builds records with Rec, Ref and Licence, passes them to Seed, and then
 * chains Run calls, because Run returns the same organization. It then checks the outcome with Get
 * or All, and Value unwraps the SDK wrapper types into plain values that the asserts can compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using PluginHost;

namespace PluginTests
{
    /// <summary>
    /// Builds an organization from records and runs plug-in steps on it as the example host does.
    /// </summary>
    static class Arrange
    {
        public static Entity Rec(string logicalName, Guid id, object attributes = null)
        {
            Entity entity = new Entity(logicalName, id);
            // Each public property of the anonymous object becomes an attribute of the same name.
            // A null object leaves the record with no attributes at all.
            foreach (PropertyInfo property in attributes?.GetType().GetProperties() ?? new PropertyInfo[0])
                entity[property.Name] = property.GetValue(attributes);
            return entity;
        }

        public static EntityReference Ref(string logicalName, Guid id)
        {
            return new EntityReference(logicalName, id);
        }

        /// <summary>
        /// The licensing record of a folder's check: prefix lantebex (TimeAndBillingCustomEntities.PlugIn,
        /// DorbeNia) or mtc (TimeNBillingTimeSheet.PlugIn, RENVINIAWorkTypeCost);
        /// a null flag leaves the validity attribute out.
        /// </summary>
        public static Entity Licence(string prefix, bool? valid = true)
        {
            Entity licence = Rec(prefix + "_licensing", Guid.NewGuid());
            licence[prefix + "_name"] = "TimeNBilling";
            // Passing null skips the attribute, so a test can see how a check behaves when the
            // flag is missing rather than false.
            if (valid != null)
                licence[prefix + "_isvalid"] = valid.Value;
            return licence;
        }

        public static Organization Seed(params Entity[] records)
        {
            return new Organization(typeof(Xrm.XrmContext).Assembly, records);
        }

        public static Organization Run(this Organization org, IPlugin plugin, string message, Entity target, int stage = 40, int state = 0, int status = 0, Action<XrmFakedPluginExecutionContext> arrange = null)
        {
            XrmFakedPluginExecutionContext context = org.NewContext(message, target, stage, state, status);
            // This runs after the context is built and before the plug-in runs, which lets a test
            // add pre-images or set UserId.
            arrange?.Invoke(context);
            org.Run(plugin, context);
            return org;
        }

        public static Entity Get(this Organization org, string logicalName, Guid id)
        {
            return org.Context.GetEntityById(logicalName, id);
        }

        public static List<Entity> All(this Organization org, string logicalName)
        {
            return org.Context.CreateQuery(logicalName).ToList();
        }

        public static T Value<T>(this Entity entity, string attribute)
        {
            object value = entity.GetAttributeValue<object>(attribute);
            // Money becomes its decimal, OptionSetValue its int and EntityReference its Id. Any
            // other value is cast as it is, so reading a missing attribute as a value type throws
            // when null is unboxed.
            return (T)(value is Money money ? money.Value : value is OptionSetValue option ? option.Value : value is EntityReference reference ? (object)reference.Id : value);
        }
    }
}
