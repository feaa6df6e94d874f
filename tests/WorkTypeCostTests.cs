/*
 * Exercises the time-posting and work-type-cost plugins against an in-memory organisation built by
 * the Arrange helpers. Each fact seeds records with Seed, Rec and Ref, runs one plugin for a
 * message with Run, then reads records back through All and Get. TimePosting is driven by
 * SetState: approval (state 1, status 2) books minutes onto billing line items and consumed hours,
 * and reopening (state 0, status 1) takes them off again. GettingWTCForJob and
 * GettingWTCForJobTasks are driven by Create and copy work-type-cost rows onto the new job or job
 * task. The last fact covers the licence check that guards TimePosting.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using RENVINIAWorkTypeCost;
using Xunit;
using static PluginTests.Arrange;

namespace PluginTests
{
    public class WorkTypeCostTests
    {
        /// <summary>
        /// Ids shared by every fact and the helpers below. Sharing them is harmless because each
        /// fact seeds its own organisation.
        /// </summary>
        static readonly Guid Job = Guid.NewGuid(), Task = Guid.NewGuid(), WorkType = Guid.NewGuid();

        /// <summary>
        /// Builds an active posting (state 0, status 1) on the shared job and work type, and on the
        /// shared task unless another is given. The minutes value fills both billable fields. The
        /// tests show it is read as minutes: 90 becomes 1.5 hours on the line.
        /// </summary>
        static Entity Posting(Guid id, int minutes, Guid? task = null)
        {
            return Rec("mtctb_timeposting", id, new
            {
                mtctb_name = "Mockups",
                mtctb_projectid = Ref("mtctb_project", Job),
                mtctb_projecttaskid = Ref("mtctb_projecttask", task ?? Task),
                mtctb_worktypeid = Ref("mtctb_worktype", WorkType),
                mtctb_billablehours = minutes,
                mtctb_actualbillablehours = minutes,
                mtctb_nonbillablehours = 0,
                statecode = new OptionSetValue(0),
                statuscode = new OptionSetValue(1),
            });
        }

        /// <summary>
        /// Builds a cost row for the shared work type with the given price. The parent lookup is
        /// set through the indexer because its field name differs between the task-level and
        /// job-level rows.
        /// </summary>
        static Entity WorkTypeCost(string parentField, string parent, Guid parentId, decimal price)
        {
            Entity cost = Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_price = new Money(price), mtctb_worktype = Ref("mtctb_worktype", WorkType) });
            cost[parentField] = Ref(parent, parentId);
            return cost;
        }

        [Fact]
        public void Approved_postings_create_and_grow_a_billing_line_item_and_reopened_ones_reduce_and_delete_it()
        {
            // Both postings share job, task and work type, so they should land on one line item.
            // The task holds a price of 120 and the job a price of 100, so the chosen price shows
            // which level wins.
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            var org = Seed(Licence("mtc"), Posting(first, 90), Posting(second, 30),
                Rec("mtctb_project", Job, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_projecttask", Task, new { mtctb_projectid = Ref("mtctb_project", Job) }),
                WorkTypeCost("mtctb_jobtaskid", "mtctb_projecttask", Task, 120), WorkTypeCost("mtctb_jobid", "mtctb_project", Job, 100));

            // Approving the first posting creates the line: 90 minutes gives 1.5 hours at the task
            // price of 120, not the job price. The posting and the line point at each other, and
            // the project's consumed hours rise by 1.5.
            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", first), state: 1, status: 2);
            Entity line = Assert.Single(org.All("mtctb_billinglineitems"));
            Assert.Equal(1.5m, line.Value<decimal>("mtctb_totalhours"));
            Assert.Equal(120m, line.Value<decimal>("mtctb_perhourcost"));
            Assert.Equal(1, line.Value<int>("statuscode"));
            Assert.Equal(first, line.Value<Guid>("mtctb_timeposting"));
            Assert.Equal(line.Id, org.Get("mtctb_timeposting", first).Value<Guid>("mtctb_billinglineitem"));
            Assert.Equal(1.5m, org.Get("mtctb_project", Job).Value<decimal>("mtctb_consumedhours"));

            // The second approval adds to the existing line instead of creating a new one: 1.5 +
            // 30/60 = 2 hours. The posting gets the same line id, and the task's consumed hours
            // also reach 2.
            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", second), state: 1, status: 2);
            Assert.Equal(2m, Assert.Single(org.All("mtctb_billinglineitems")).Value<decimal>("mtctb_totalhours"));
            Assert.Equal(line.Id, org.Get("mtctb_timeposting", second).Value<Guid>("mtctb_billinglineitem"));
            Assert.Equal(2m, org.Get("mtctb_projecttask", Task).Value<decimal>("mtctb_consumedhours"));

            // Reopening the second posting subtracts its 0.5 hours back to 1.5 and clears its
            // lookup to the line.
            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", second), state: 0, status: 1);
            Assert.Equal(1.5m, Assert.Single(org.All("mtctb_billinglineitems")).Value<decimal>("mtctb_totalhours"));
            Assert.False(org.Get("mtctb_timeposting", second).Contains("mtctb_billinglineitem"));

            // Reopening the last posting on the line deletes the line and returns the project's
            // consumed hours to 0.
            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", first), state: 0, status: 1);
            Assert.Empty(org.All("mtctb_billinglineitems"));
            Assert.Equal(0m, org.Get("mtctb_project", Job).Value<decimal>("mtctb_consumedhours"));
        }

        [Fact]
        public void A_new_billing_line_item_takes_the_job_price_when_its_task_has_no_work_type_cost()
        {
            // No task-level cost row is seeded, so the price must come from the job-level row.
            Guid posting = Guid.NewGuid();
            var org = Seed(Licence("mtc"), Posting(posting, 60),
                Rec("mtctb_project", Job, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_projecttask", Task, new { mtctb_projectid = Ref("mtctb_project", Job) }),
                WorkTypeCost("mtctb_jobid", "mtctb_project", Job, 100));

            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", posting), state: 1, status: 2);

            Assert.Equal(100m, Assert.Single(org.All("mtctb_billinglineitems")).Value<decimal>("mtctb_perhourcost"));
        }

        [Fact]
        public void Approved_postings_on_two_tasks_of_one_job_get_a_billing_line_item_each()
        {
            // Both postings share job and work type but sit on different tasks, so each task gets
            // its own line.
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), otherTask = Guid.NewGuid();
            var org = Seed(Licence("mtc"), Posting(first, 60), Posting(second, 30, otherTask),
                Rec("mtctb_project", Job, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_projecttask", Task, new { mtctb_projectid = Ref("mtctb_project", Job) }),
                Rec("mtctb_projecttask", otherTask, new { mtctb_projectid = Ref("mtctb_project", Job) }));

            // Run returns the organisation, so the two approvals chain.
            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", first), state: 1, status: 2)
                .Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", second), state: 1, status: 2);

            // Sorting the hours (30/60 = 0.5 and 60/60 = 1) keeps the assertion independent of the
            // order in which the lines were created.
            Assert.Equal(new[] { 0.5m, 1m }, org.All("mtctb_billinglineitems").Select(l => l.Value<decimal>("mtctb_totalhours")).OrderBy(h => h));
        }

        [Fact]
        public void An_approved_unnamed_posting_on_an_account_without_billing_type_gets_a_billing_line_item_of_the_account()
        {
            Guid posting = Guid.NewGuid(), account = Guid.NewGuid();
            // This posting has no name, project, task or work type, only an account, and the
            // account carries no billing type.
            var org = Seed(Licence("mtc"), Rec("account", account), Rec("mtctb_timeposting", posting, new
            {
                mtctb_accountid = Ref("account", account),
                mtctb_actualbillablehours = 45,
                statecode = new OptionSetValue(0),
                statuscode = new OptionSetValue(1),
            }));

            org.Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", posting), state: 1, status: 2);

            // 45 minutes gives 0.75 hours, and the line is tied to the posting's account through
            // mtc_account.
            Entity line = Assert.Single(org.All("mtctb_billinglineitems"));
            Assert.Equal(0.75m, line.Value<decimal>("mtctb_totalhours"));
            Assert.Equal(account, line.Value<Guid>("mtc_account"));
        }

        [Fact]
        public void A_job_billed_by_work_type_gets_the_rows_of_its_account_and_contact()
        {
            Guid account = Guid.NewGuid(), contact = Guid.NewGuid();
            // No licence record is seeded here, unlike in the TimePosting facts. The account and
            // the contact each hold one cost row, and both carry billing type 468780004.
            var org = Seed(
                Rec("account", account, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("contact", contact, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_name = "Design", mtctb_price = new Money(90), mtctb_accountid = Ref("account", account) }),
                Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_name = "Support", mtctb_price = new Money(60), mtctb_contactid = Ref("contact", contact) }));

            // Creating a job that has billing type 468780004 and links to both parties should copy
            // each party's rows onto the job.
            org.Run(new GettingWTCForJob(), "Create", Rec("mtctb_project", Job, new
            {
                mtctb_billingtype = new OptionSetValue(468780004),
                mtctb_account = Ref("account", account),
                mtctb_contactid = Ref("contact", contact),
            }));

            // Filtering on the job lookup separates the copies from the seeded originals, which
            // have none.
            var copies = org.All("mtctb_worktypecost").Where(w => w.Contains("mtctb_jobid")).ToList();
            Assert.Equal(new[] { "Design", "Support" }, copies.Select(w => w.Value<string>("mtctb_name")).OrderBy(n => n));
            Assert.All(copies, w => Assert.Equal(Job, w.Value<Guid>("mtctb_jobid")));
        }

        [Fact]
        public void A_job_of_customer_type_3_gets_the_rows_of_its_time_and_billing_account()
        {
            Guid account = Guid.NewGuid();
            // The settings row with customer type 3 moves the customer lookup from account to the
            // mtctb_account entity, reached through mtctb_accounttnb.
            var org = Seed(
                Rec("mtctb_timeandbillingsettings", Guid.NewGuid(), new { mtctb_customertype = new OptionSetValue(3) }),
                Rec("mtctb_account", account, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_name = "Design", mtctb_price = new Money(90), mtctb_accounttnb = Ref("mtctb_account", account) }));

            org.Run(new GettingWTCForJob(), "Create", Rec("mtctb_project", Job, new { mtctb_billingtype = new OptionSetValue(468780004), mtctb_accounttnb = Ref("mtctb_account", account) }));

            // Single also proves that exactly one row was copied, and that its price of 90 came
            // across.
            Assert.Equal(90m, org.All("mtctb_worktypecost").Single(w => w.Contains("mtctb_jobid")).Value<decimal>("mtctb_price"));
        }

        [Fact]
        public void A_job_task_outside_a_project_gets_its_account_rows_and_not_its_contact_rows()
        {
            Guid account = Guid.NewGuid(), contact = Guid.NewGuid();
            // The task links to both an account and a contact, each holding one row, but only the
            // account's row is expected to be copied.
            var org = Seed(
                Rec("account", account, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("contact", contact, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_name = "Design", mtctb_accountid = Ref("account", account) }),
                Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_name = "Support", mtctb_contactid = Ref("contact", contact) }));

            org.Run(new GettingWTCForJobTasks(), "Create", Rec("mtctb_projecttask", Task, new
            {
                mtctb_billingtype = new OptionSetValue(468780004),
                mtctb_accountid = Ref("account", account),
                mtctb_contactid = Ref("contact", contact),
            }));

            // Single fails if the contact's Support row was copied as well.
            Assert.Equal("Design", org.All("mtctb_worktypecost").Single(w => w.Contains("mtctb_jobtaskid")).Value<string>("mtctb_name"));
        }

        [Fact]
        public void A_job_task_of_customer_type_3_gets_the_rows_of_its_time_and_billing_contact()
        {
            Guid contact = Guid.NewGuid();
            // With customer type 3, the task reaches its customer through mtctb_contacttnb, which
            // points at the mtctb_contact entity.
            var org = Seed(
                Rec("mtctb_timeandbillingsettings", Guid.NewGuid(), new { mtctb_customertype = new OptionSetValue(3) }),
                Rec("mtctb_contact", contact, new { mtctb_billingtype = new OptionSetValue(468780004) }),
                Rec("mtctb_worktypecost", Guid.NewGuid(), new { mtctb_name = "Support", mtctb_contacttnb = Ref("mtctb_contact", contact) }));

            org.Run(new GettingWTCForJobTasks(), "Create", Rec("mtctb_projecttask", Task, new { mtctb_billingtype = new OptionSetValue(468780004), mtctb_contacttnb = Ref("mtctb_contact", contact) }));

            Assert.Equal(Task, org.All("mtctb_worktypecost").Single(w => w.Contains("mtctb_jobtaskid")).Value<Guid>("mtctb_jobtaskid"));
        }

        [Fact]
        public void The_licence_check_refuses_without_a_record_or_with_a_false_flag_and_fails_without_a_flag()
        {
            // The same posting id is reused because each Seed builds a fresh organisation.
            Guid posting = Guid.NewGuid();
            // The first case seeds no licence record at all, and the second seeds one whose flag
            // is false.
            foreach (Entity[] licence in new[] { new Entity[0], new[] { Licence("mtc", false) } })
            {
                // Assert.Throws matches the exact exception type, so the refusal must be an
                // InvalidPluginExecutionException and not a subclass.
                var refused = Assert.Throws<InvalidPluginExecutionException>(() => Seed(licence.Append(Posting(posting, 60)).ToArray())
                    .Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", posting), state: 1, status: 2));
                // The message is compared exactly, including its leading space.
                Assert.Equal(" Please Purchase the License From Fabrikam", refused.Message);
            }
            // A licence record with a null flag leads to a plain Exception instead of the refusal
            // type.
            var failed = Assert.Throws<Exception>(() => Seed(Licence("mtc", null), Posting(posting, 60))
                .Run(new TimePosting(), "SetState", Rec("mtctb_timeposting", posting), state: 1, status: 2));
            // This message differs from the refusal only by its trailing space, so the exact
            // comparison tells the two paths apart.
            Assert.Equal(" Please Purchase the License From Fabrikam ", failed.Message);
        }
    }
}
