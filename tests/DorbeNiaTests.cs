/*
 * Tests for the project plug-ins. They cover copying job tasks, resources and dependencies into
 * estimate baselines, allowing only one settings record, switching the customer type in the
 * sitemap and views, building job tasks from a template, and validating and totalling time
 * postings. The suite ends with the licence check. Every test seeds a fresh organization with a
 * licence record, unless it tests a missing one, and runs a single step, sometimes with a
 * pre-image added through the arrange callback.
 */
using System;
using System.Linq;
using DorbeNia;
using Microsoft.Xrm.Sdk;
using Xunit;
using static PluginTests.Arrange;

namespace PluginTests
{
    public class DorbeNiaTests
    {
        /// <summary>
        /// These ids are shared by the tests so that seeded references match, while each test still
        /// gets its own organization.
        /// </summary>
        static readonly Guid Job = Guid.NewGuid(), TaskA = Guid.NewGuid(), TaskB = Guid.NewGuid(), Settings = Guid.NewGuid(), Resource = Guid.NewGuid();

        [Fact]
        public void A_new_estimate_copies_the_job_tasks_their_resources_and_dependencies_into_baselines()
        {
            // Two tasks belong to Job. Task A has one resource assignment, and one dependency runs
            // from A to B.
            var org = Seed(Licence("lantebex"),
                Rec("mtctb_projecttask", TaskA, new { mtctb_name = "A", mtctb_projectid = Ref("mtctb_project", Job), mtctb_estimatedhours = 16m,
                    mtctb_startdate = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc), mtctb_enddate = new DateTime(2026, 3, 3, 20, 0, 0, DateTimeKind.Utc) }),
                Rec("mtctb_projecttask", TaskB, new { mtctb_name = "B", mtctb_projectid = Ref("mtctb_project", Job) }),
                Rec("mtctb_jobtaskresource", Guid.NewGuid(), new { mtctb_jobtask = Ref("mtctb_projecttask", TaskA), mtctb_units = 2m,
                    mtctb_resource = new EntityReference("mtctb_resource", Resource) { Name = "Ann" } }),
                Rec("mtctb_jobtaskdependencie", Guid.NewGuid(), new { mtctb_from = Ref("mtctb_projecttask", TaskA), mtctb_to = Ref("mtctb_projecttask", TaskB) }));

            org.Run(new CreateBaselines(), "Create", Rec("mtctb_estimate", Guid.NewGuid(), new { mtctb_projectid = Ref("mtctb_project", Job) }));

            // The baselines are keyed by the task they came from. ToDictionary throws if two
            // baselines share a task, so this line also checks that there is one baseline per
            // task.
            var baselines = org.All("mtctb_estimatelineitems").ToDictionary(b => b.Value<Guid>("mtctb_projecttaskid"));
            Assert.Equal(16m, baselines[TaskA].Value<decimal>("mtctb_hours"));
            Assert.Equal(2.5, baselines[TaskA].Value<double>("mtctb_days"));
            // Single requires exactly one resource record with a baseline link, and that link must
            // point at task A's baseline.
            Entity resource = org.All("mtctb_jobtaskresource").Single(r => r.Contains("mtctb_baseline"));
            Assert.Equal(baselines[TaskA].Id, resource.Value<Guid>("mtctb_baseline"));
            Assert.Equal("Ann", resource.Value<string>("mtctb_name"));
            // The copied dependency must point at baseline ids rather than the original task ids.
            Entity dependency = Assert.Single(org.All("mtctb_baselinedependencie"));
            Assert.Equal(baselines[TaskA].Id, dependency.Value<Guid>("mtctb_from"));
            Assert.Equal(baselines[TaskB].Id, dependency.Value<Guid>("mtctb_to"));
        }

        [Fact]
        public void Estimates_created_at_once_through_one_plug_in_instance_each_get_their_own_baseline_dependencies()
        {
            // All 40 parallel runs share one plug-in instance. Any state kept in its fields is
            // therefore visible to the concurrent runs, and a run that ends with other than five
            // baseline dependencies is counted as wrong.
            var plugin = new CreateBaselines();
            int wrong = 0;
            System.Threading.Tasks.Parallel.For(0, 40, i =>
            {
                Guid job = Guid.NewGuid();
                Guid[] tasks = Enumerable.Range(0, 6).Select(_ => Guid.NewGuid()).ToArray();
                var org = Seed(tasks.Select(t => Rec("mtctb_projecttask", t, new { mtctb_projectid = Ref("mtctb_project", job) }))
                    .Concat(tasks.Skip(1).Select((t, k) => Rec("mtctb_jobtaskdependencie", Guid.NewGuid(), new { mtctb_from = Ref("mtctb_projecttask", tasks[k]), mtctb_to = Ref("mtctb_projecttask", t) })))
                    .Append(Licence("lantebex")).ToArray());
                org.Run(plugin, "Create", Rec("mtctb_estimate", Guid.NewGuid(), new { mtctb_projectid = Ref("mtctb_project", job) }));
                if (org.All("mtctb_baselinedependencie").Count != 5)
                    System.Threading.Interlocked.Increment(ref wrong);
            });
            Assert.Equal(0, wrong);
        }

        [Fact]
        public void The_first_settings_record_is_created_and_a_second_one_is_refused()
        {
            // The first create, at stage 20, passes because no settings record exists yet. The
            // second create on the same organization finds one and is refused.
            var org = Seed(Licence("lantebex")).Run(new RENVINIASettingsPlugin(), "Create", Rec("mtctb_timeandbillingsettings", Settings), stage: 20);
            Assert.Single(org.All("mtctb_timeandbillingsettings"));

            var refused = Assert.Throws<InvalidPluginExecutionException>(() => org.Run(new RENVINIASettingsPlugin(), "Create", Rec("mtctb_timeandbillingsettings", Guid.NewGuid()), stage: 20));
            Assert.Equal("Cannot Create morethan One record", refused.Message);
        }

        /// <summary>
        /// With 3 the accounts entry points at mtctb_account, views switch to mtctb_accounttnb and
        /// there is no incident link. With 1 it is the reverse. A pre-image without the attribute
        /// is treated like a change from 1.
        /// </summary>
        [Theory]
        [InlineData(1, 3, "mtctb_account", "mtctb_accountid", "mtctb_accounttnb", false)]
        [InlineData(3, 1, "account", "mtctb_accounttnb", "mtctb_accountid", true)]
        [InlineData(null, 3, "mtctb_account", "mtctb_accountid", "mtctb_accounttnb", false)]
        public void A_changed_customer_type_rewrites_the_sitemap_and_renames_the_customer_columns_of_views(int? before, int after, string accounts, string oldColumn, string newColumn, bool caseLink)
        {
            var org = Seed(Licence("lantebex"),
                Rec("mtctb_timeandbillingsettings", Settings, new { mtctb_customertype = new OptionSetValue(after) }),
                Rec("sitemap", Guid.NewGuid(), new { sitemapxml = "<SiteMap><Area Id='TimeandBilling'><Group Id='Customers' /><Group Id='TimeandBilling' /></Area></SiteMap>" }),
                Rec("savedquery", Guid.NewGuid(), new { returnedtypecode = "mtctb_timeposting", fetchxml = $"<attribute name='{oldColumn}' />", layoutxml = $"<cell name='{oldColumn}' />" }));

            org.Run(new SiteMapUpdate(), "Update", Rec("mtctb_timeandbillingsettings", Settings),
                arrange: c => c.PreEntityImages["PreImage"] = Rec("mtctb_timeandbillingsettings", Settings, before == null ? null : new { mtctb_customertype = new OptionSetValue(before.Value) }));

            string sitemap = org.All("sitemap").Single().Value<string>("sitemapxml");
            Assert.Contains($"Id=\"nav_accts\" Entity=\"{accounts}\"", sitemap);
            Assert.Equal(caseLink, sitemap.Contains("Entity=\"incident\""));
            Entity view = org.All("savedquery").Single();
            Assert.Equal($"<attribute name='{newColumn}' />", view.Value<string>("fetchxml"));
            Assert.Equal($"<cell name='{newColumn}' />", view.Value<string>("layoutxml"));
        }

        [Fact]
        public void A_job_given_a_template_gets_its_tasks_with_parents_dates_and_dependencies()
        {
            Guid template = Guid.NewGuid(), parent = Guid.NewGuid(), child = Guid.NewGuid();
            // The template tasks are seeded children first: Wireframes, then its parent Design,
            // then Design's parent Phase 1. This covers a parent that appears after its child.
            var org = Seed(Licence("lantebex"), Rec("mtctb_projecttemplate", template),
                Rec("mtctb_jobtasktemplate", Guid.NewGuid(), new { mtctb_name = "Wireframes", mtctb_jobtemplate = Ref("mtctb_projecttemplate", template), mtctb_parentjobtasktemplate = Ref("mtctb_jobtasktemplate", child) }),
                Rec("mtctb_jobtasktemplate", child, new { mtctb_name = "Design", mtctb_jobtemplate = Ref("mtctb_projecttemplate", template), mtctb_parentjobtasktemplate = Ref("mtctb_jobtasktemplate", parent), mtctb_estimatedhours = 12m }),
                Rec("mtctb_jobtasktemplate", parent, new { mtctb_name = "Phase 1", mtctb_jobtemplate = Ref("mtctb_projecttemplate", template), mtctb_offset = 2, mtctb_duration = 3 }),
                Rec("mtctb_jobtasktemplatedependency", Guid.NewGuid(), new { mtctb_type = new OptionSetValue(2), mtctb_lag = 1, mtctb_from = Ref("mtctb_jobtasktemplate", parent), mtctb_to = Ref("mtctb_jobtasktemplate", child) }));

            org.Run(new TemplatesonJobCreation(), "Create", Rec("mtctb_project", Job, new { mtctb_jobtemplate = Ref("mtctb_projecttemplate", template) }));

            var tasks = org.All("mtctb_projecttask").ToDictionary(t => t.Value<string>("mtctb_name"));
            Assert.All(tasks.Values, t => Assert.Equal(Job, t.Value<Guid>("mtctb_projectid")));
            Assert.Equal(tasks["Phase 1"].Id, tasks["Design"].Value<Guid>("mtctb_parentjobtask"));
            Assert.Equal(tasks["Design"].Id, tasks["Wireframes"].Value<Guid>("mtctb_parentjobtask"));
            Assert.Equal(12m, tasks["Design"].Value<decimal>("mtctb_estimatedhours"));
            // Only the date part is compared, against today in UTC plus the offset of 2 days.
            Assert.Equal(DateTime.UtcNow.Date.AddDays(2), tasks["Phase 1"].Value<DateTime>("mtctb_startdate").Date);
            // The third argument is xUnit's decimal precision, so the start-to-end span must be 3
            // days to three decimal places.
            Assert.Equal(3, (tasks["Phase 1"].Value<DateTime>("mtctb_enddate") - tasks["Phase 1"].Value<DateTime>("mtctb_startdate")).TotalDays, 3);
            Entity dependency = Assert.Single(org.All("mtctb_jobtaskdependencie"));
            Assert.Equal(tasks["Phase 1"].Id, dependency.Value<Guid>("mtctb_from"));
            Assert.Equal(tasks["Design"].Id, dependency.Value<Guid>("mtctb_to"));
            Assert.Equal(2, dependency.Value<int>("mtctb_type"));
        }

        [Fact]
        public void An_update_copies_template_tasks_only_when_the_job_gets_another_template_that_has_tasks()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), empty = Guid.NewGuid();
            var org = Seed(Licence("lantebex"), Rec("mtctb_project", Job, new { mtctb_jobtemplate = Ref("mtctb_projecttemplate", first) }),
                Rec("mtctb_projecttemplate", first), Rec("mtctb_projecttemplate", second), Rec("mtctb_projecttemplate", empty),
                Rec("mtctb_jobtasktemplate", Guid.NewGuid(), new { mtctb_name = "Design", mtctb_jobtemplate = Ref("mtctb_projecttemplate", first) }),
                Rec("mtctb_jobtasktemplate", Guid.NewGuid(), new { mtctb_name = "Build", mtctb_jobtemplate = Ref("mtctb_projecttemplate", second) }));
            // The same pre-image, holding template first, is reused for all three updates, so each
            // update compares against first.
            Entity pre = Rec("mtctb_project", Job, new { mtctb_jobtemplate = Ref("mtctb_projecttemplate", first) });

            // The template is unchanged from the pre-image, so no tasks are expected.
            org.Run(new TemplatesonJobCreation(), "Update", Rec("mtctb_project", Job, new { mtctb_jobtemplate = Ref("mtctb_projecttemplate", first) }), arrange: c => c.PreEntityImages["Pre"] = pre);
            Assert.Empty(org.All("mtctb_projecttask"));

            // A different template with one task adds exactly that task.
            org.Run(new TemplatesonJobCreation(), "Update", Rec("mtctb_project", Job, new { mtctb_jobtemplate = Ref("mtctb_projecttemplate", second) }), arrange: c => c.PreEntityImages["Pre"] = pre);
            Assert.Equal("Build", Assert.Single(org.All("mtctb_projecttask")).Value<string>("mtctb_name"));

            // The empty template adds nothing and removes nothing, so the task copied from the
            // second template is still the only one.
            org.Run(new TemplatesonJobCreation(), "Update", Rec("mtctb_project", Job, new { mtctb_jobtemplate = Ref("mtctb_projecttemplate", empty) }), arrange: c => c.PreEntityImages["Pre"] = pre);
            Assert.Single(org.All("mtctb_projecttask"));
        }

        /// <summary>
        /// A time posting for Resource on TaskA. The hours object is optional and adds its
        /// properties as attributes.
        /// </summary>
        static Entity Posting(DateTime date, object hours = null)
        {
            Entity posting = Rec("mtctb_timeposting", Guid.NewGuid(), hours);
            posting["mtctb_resourceid"] = Ref("mtctb_resource", Resource);
            posting["mtctb_timepostdate"] = date;
            posting["mtctb_projecttaskid"] = Ref("mtctb_projecttask", TaskA);
            return posting;
        }

        [Fact]
        public void A_new_time_posting_gets_its_actual_billable_hours_as_billable_less_non_billable()
        {
            // The posting is dated a day back, so it is not in the future, and the resource may
            // post for job tasks. Actual billable hours are then 120 − 30 = 90.
            Entity posting = Posting(DateTime.UtcNow.AddDays(-1), new { mtctb_billablehours = 120, mtctb_nonbillablehours = 30 });
            var org = Seed(Licence("lantebex"), Rec("mtctb_resource", Resource, new { mtctb_cantimepostforjobtask = true }))
                .Run(new ValidateTimepostForFutureDates(), "Create", posting, stage: 20);

            Assert.Equal(90, org.Get("mtctb_timeposting", posting.Id).Value<int>("mtctb_actualbillablehours"));
        }

        [Fact]
        public void A_time_posting_is_refused_for_a_future_date_or_a_job_task_without_the_resource_privilege_dated_or_not()
        {
            // A date 40 days ahead, with only the job-task privilege, gives the future-date
            // refusal.
            var future = Assert.Throws<InvalidPluginExecutionException>(() => Seed(Licence("lantebex"), Rec("mtctb_resource", Resource, new { mtctb_cantimepostforjobtask = true }))
                .Run(new ValidateTimepostForFutureDates(), "Create", Posting(DateTime.Now.AddDays(40)), stage: 20));
            Assert.Equal("You do not have privilages to time post for future dates", future.Message);

            // With only the future-date privilege, the same date gives the job-task refusal
            // instead.
            var jobTask = Assert.Throws<InvalidPluginExecutionException>(() => Seed(Licence("lantebex"), Rec("mtctb_resource", Resource, new { mtctb_cantimepostforfuturedates = true }))
                .Run(new ValidateTimepostForFutureDates(), "Create", Posting(DateTime.Now.AddDays(40)), stage: 20));
            Assert.Equal("Do not have privilages to TimePost for JobTask", jobTask.Message);

            // When the date is removed and the resource has no flags, the job-task refusal is
            // expected. A missing date by itself does not trigger the future-date refusal.
            Entity undated = Posting(DateTime.UtcNow);
            undated.Attributes.Remove("mtctb_timepostdate");
            var withoutDate = Assert.Throws<InvalidPluginExecutionException>(() => Seed(Licence("lantebex"), Rec("mtctb_resource", Resource))
                .Run(new ValidateTimepostForFutureDates(), "Create", undated, stage: 20));
            Assert.Equal("Do not have privilages to TimePost for JobTask", withoutDate.Message);
        }

        [Fact]
        public void An_updated_time_keeps_the_other_part_from_the_pre_image_and_sets_billable_to_their_sum()
        {
            // The pre-image holds billable 120, non-billable 30 and actual 90. The update changes
            // only non-billable, to 60.
            Entity posting = Posting(DateTime.UtcNow.AddDays(-1), new { mtctb_billablehours = 120, mtctb_nonbillablehours = 30, mtctb_actualbillablehours = 90 });
            var org = Seed(Licence("lantebex"), posting).Run(new ValidateTimepostForFutureDates(), "Update",
                Rec("mtctb_timeposting", posting.Id, new { mtctb_nonbillablehours = 60 }), stage: 20, arrange: c => c.PreEntityImages["preimage"] = posting);

            Entity updated = org.Get("mtctb_timeposting", posting.Id);
            Assert.Equal(90, updated.Value<int>("mtctb_actualbillablehours"));
            // Actual billable stays 90, taken from the pre-image, and billable becomes 90 + 60 =
            // 150.
            Assert.Equal(150, updated.Value<int>("mtctb_billablehours"));

            // Non-billable is missing from both the pre-image and the update. Setting actual to 90
            // should therefore give billable 90 + 0 = 90.
            Entity withoutNonBillable = Posting(DateTime.UtcNow.AddDays(-1), new { mtctb_billablehours = 60, mtctb_actualbillablehours = 60 });
            org = Seed(Licence("lantebex"), withoutNonBillable).Run(new ValidateTimepostForFutureDates(), "Update",
                Rec("mtctb_timeposting", withoutNonBillable.Id, new { mtctb_actualbillablehours = 90 }), stage: 20, arrange: c => c.PreEntityImages["preimage"] = withoutNonBillable);
            Assert.Equal(90, org.Get("mtctb_timeposting", withoutNonBillable.Id).Value<int>("mtctb_billablehours"));
        }

        [Fact]
        public void The_licence_check_refuses_without_a_record_or_with_a_false_flag_and_fails_without_a_flag()
        {
            // In this folder a missing record or a false flag gives an
            // InvalidPluginExecutionException without spaces in the message, while a missing flag
            // gives a plain Exception with spaces.
            foreach (Entity[] licence in new[] { new Entity[0], new[] { Licence("lantebex", false) } })
            {
                var refused = Assert.Throws<InvalidPluginExecutionException>(() => Seed(licence).Run(new ValidateTimepostForFutureDates(), "Create", Posting(DateTime.UtcNow), stage: 20));
                Assert.Equal("Please Purchase the License From LANTEBEX", refused.Message);
            }
            var failed = Assert.Throws<Exception>(() => Seed(Licence("lantebex", null)).Run(new ValidateTimepostForFutureDates(), "Create", Posting(DateTime.UtcNow), stage: 20));
            Assert.Equal(" Please Purchase the License From LANTEBEX ", failed.Message);
        }
    }
}
