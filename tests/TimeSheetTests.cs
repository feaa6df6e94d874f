/*
 * Tests for the timesheet plug-ins. They cover approving or reopening a timesheet through
 * SetState, linking postings when a timesheet is created, and a licence check that does nothing
 * when the licence is absent or false. Week seeds the user's time-zone settings, the timesheet and
 * postings placed around its edges, and a posting for another resource. The asserts then list, by
 * name, which postings the step touched.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TimeNBillingTimeSheet.PlugIn;
using Xunit;
using static PluginTests.Arrange;

namespace PluginTests
{
    public class TimeSheetTests
    {
        static readonly Guid User = Guid.NewGuid(), Resource = Guid.NewGuid(), Sheet = Guid.NewGuid();

        // A user 5:30 hours off UTC: the week starting at 18:30 UTC on 1 March runs from 2 to 8 March.
        static Entity[] Week(params Entity[] more)
        {
            // A bias of −330 minutes puts the user at UTC+5:30. A start of 18:30 UTC is local
            // midnight of day 2, and an end of 18:30 UTC is local midnight of day 8. Postings at
            // 09:00 UTC on days 2 and 8 count, so the end day is included, while days 1 and 9 fall
            // outside.
            return more.Concat(new[]
            {
                Rec("usersettings", Guid.NewGuid(), new { systemuserid = Ref("systemuser", User), timezonebias = -330 }),
                Rec("mtctb_timesheet", Sheet, new
                {
                    mtctb_startdate = new DateTime(2026, 3, 1, 18, 30, 0, DateTimeKind.Utc),
                    mtctb_enddate = new DateTime(2026, 3, 7, 18, 30, 0, DateTimeKind.Utc),
                    mtctb_resourceid = Ref("mtctb_resource", Resource),
                }),
                Posting("before", 1, Resource), Posting("first", 2, Resource), Posting("last", 8, Resource), Posting("after", 9, Resource),
                Posting("other resource", 3, Guid.NewGuid()),
            }).ToArray();
        }

        /// <summary>
        /// By default a posting is open, with state 0 and status 1.
        /// </summary>
        static Entity Posting(string name, int day, Guid resource, int state = 0, int status = 1)
        {
            return Rec("mtctb_timeposting", Guid.NewGuid(), new
            {
                mtctb_name = name,
                mtctb_timepostdate = new DateTime(2026, 3, day, 9, 0, 0, DateTimeKind.Utc),
                mtctb_resourceid = Ref("mtctb_resource", resource),
                statecode = new OptionSetValue(state),
                statuscode = new OptionSetValue(status),
            });
        }

        static string[] Names(PluginHost.Organization org, Func<Entity, bool> where)
        {
            return org.All("mtctb_timeposting").Where(where).Select(p => p.Value<string>("mtctb_name")).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void Approving_a_timesheet_approves_the_resource_postings_of_its_days_in_the_user_time_zone()
        {
            // UserId points at the seeded user settings, so the week is read in that user's time
            // zone. Approval means state 1 and status 2 on each matching posting.
            var org = Seed(Week(Licence("mtc"))).Run(new ApproveTimePosting(), "SetState", Rec("mtctb_timesheet", Sheet), state: 1, status: 468780002, arrange: c => c.UserId = User);

            Assert.Equal(new[] { "first", "last" }, Names(org, p => p.Value<int>("statuscode") == 2 && p.Value<int>("statecode") == 1));
        }

        [Fact]
        public void Reopening_a_timesheet_reopens_the_resource_postings_of_its_days()
        {
            // The posting on day 5 starts approved and must go back to state 0 when the timesheet
            // is reopened.
            var org = Seed(Week(Licence("mtc"), Posting("approved", 5, Resource, 1, 2)))
                .Run(new ApproveTimePosting(), "SetState", Rec("mtctb_timesheet", Sheet), state: 0, status: 1, arrange: c => c.UserId = User);

            Assert.Equal(0, org.All("mtctb_timeposting").Single(p => p.Value<string>("mtctb_name") == "approved").Value<int>("statecode"));
        }

        [Fact]
        public void A_new_timesheet_links_the_resource_postings_of_its_days()
        {
            var records = Week(Licence("mtc"));
            Entity sheet = records.Single(r => r.Id == Sheet);
            // The timesheet is left out of the seed because it is the target of the create.
            var org = Seed(records.Where(r => r != sheet).ToArray()).Run(new CreateTimeSheet(), "Create", sheet, arrange: c => c.UserId = User);

            Assert.Equal(new[] { "first", "last" }, Names(org, p => p.Contains("mtctb_timesheetid")));
            Assert.All(org.All("mtctb_timeposting").Where(p => p.Contains("mtctb_timesheetid")), p => Assert.Equal(Sheet, p.Value<Guid>("mtctb_timesheetid")));
        }

        [Fact]
        public void The_licence_check_does_nothing_without_a_record_or_with_a_false_flag_and_fails_without_a_flag()
        {
            // Unlike the other folders, a missing licence record or a false flag leaves every
            // posting unapproved without throwing. A missing flag throws InvalidProgramException.
            foreach (Entity[] licence in new[] { new Entity[0], new[] { Licence("mtc", false) } })
            {
                var org = Seed(Week(licence)).Run(new ApproveTimePosting(), "SetState", Rec("mtctb_timesheet", Sheet), state: 1, status: 468780002, arrange: c => c.UserId = User);
                Assert.Empty(Names(org, p => p.Value<int>("statuscode") == 2));
            }
            var failed = Assert.Throws<InvalidProgramException>(() => Seed(Week(Licence("mtc", null)))
                .Run(new ApproveTimePosting(), "SetState", Rec("mtctb_timesheet", Sheet), state: 1, status: 468780002, arrange: c => c.UserId = User));
            Assert.Equal(" Please Purchase the License From Veltrano ", failed.Message);
        }
    }
}
