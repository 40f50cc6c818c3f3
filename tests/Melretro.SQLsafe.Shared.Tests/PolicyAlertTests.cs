/*
 * Tests PolicyNotificationEventSettings, which holds a notification frequency per operation status
 * for one policy. One test saves settings through mc_SetPolicyAlertStatuses and loads them back
 * into an equal instance. The other test checks SetEvent, Apply from keywords or from another
 * instance, UpdateEvents, Clone, the Changed event and equality.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    [Collection("SqlServer")]
    public class PolicyAlertTests
    {
        private readonly SqlServerFixture server;

        public PolicyAlertTests(SqlServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void AlertsAreSavedAndLoaded()
        {
            Guid policy = Guid.NewGuid();
            PolicyNotificationEventSettings settings = new PolicyNotificationEventSettings(policy);
            settings.SetEvent(OperationStatusCode.Success, NotificationFrequency.Once);
            settings.SetEvent(OperationStatusCode.Cancelled, NotificationFrequency.Always);
            // Setting Skipped to Once and then Never leaves it unset, so only Success and
            // Cancelled are saved.
            settings.SetEvent(OperationStatusCode.Skipped, NotificationFrequency.Once);
            settings.SetEvent(OperationStatusCode.Skipped, NotificationFrequency.Never);
            using (SqlConnection connection = SqlServerHelper.OpenConnection(server.Connection("SQLsafeRepository")))
            {
                settings.Save(connection, null);
                // Load replaces the empty Guid with the policy's and reads its events, so the
                // loaded instance equals the saved one.
                PolicyNotificationEventSettings loaded = new PolicyNotificationEventSettings(Guid.Empty);
                loaded.Load(policy, connection);
                Assert.Equal(settings, loaded);
                Assert.Equal(NotificationFrequency.Once, loaded.GetEvent(OperationStatusCode.Success));
                Assert.Equal(NotificationFrequency.Always, loaded.GetEvent(OperationStatusCode.Cancelled));
            }
            // The saved call lists two statuses and their limits: 1 for Once and NULL for Always.
            Assert.Contains("rpc mc_SetPolicyAlertStatuses @policy_guid=" + policy + ", @status=1,4, @notify_limit=1,NULL", server.Output());
        }

        [Fact]
        public void AlertSettingsFollowTheirRules()
        {
            PolicyNotificationEventSettings settings = new PolicyNotificationEventSettings(Guid.NewGuid());
            int changes = 0;
            settings.Changed += (s, e) => changes++;
            // Never counts as unset, so IsAnyEventSet stays false after this call.
            settings.SetEvent(OperationStatusCode.Skipped, NotificationFrequency.Never);
            Assert.False(settings.IsAnyEventSet());
            // Keywords are matched without regard to case. After Apply, Warning, Error and Skipped
            // are set to Always and listed in status order, and three Changed events have fired in
            // all.
            settings.Apply(new[] { "onskip", "OnWarning", "other" });
            Assert.Equal(new[] { OperationStatusCode.SuccessWithWarning, OperationStatusCode.Error, OperationStatusCode.Skipped }, settings.GetEvents().ToArray());
            // GetEventKeywords returns each keyword in its own spelling, not as it was passed in.
            Assert.Equal(new[] { "OnWarning", "OnError", "OnSkip" }, settings.GetEventKeywords().ToArray());
            Assert.Equal(3, changes);
            Assert.True(settings.IsAnyEventSet(NotificationFrequency.Always));

            PolicyNotificationEventSettings clone = settings.Clone();
            Assert.Equal(settings, clone);
            // UpdateEvents resets the frequency of every set event. Once on all of them makes the
            // clone differ from the original and leaves no event at Always.
            clone.UpdateEvents(NotificationFrequency.Once);
            Assert.NotEqual(settings, clone);
            Assert.False(clone.IsAnyEventSet(NotificationFrequency.Always));
            // Apply with another instance copies its events across, which restores equality.
            settings.Apply(clone);
            Assert.Equal(clone, settings);
            bool cleared = false;
            clone.Changed += (s, e) => cleared = true;
            // Never clears every event and raises Changed.
            clone.UpdateEvents(NotificationFrequency.Never);
            Assert.False(clone.IsAnyEventSet());
            Assert.True(cleared);
            // Instances for different policy Guids are never equal, even with the same empty
            // events.
            Assert.False(new PolicyNotificationEventSettings(Guid.NewGuid()).Equals(new PolicyNotificationEventSettings(Guid.NewGuid())));
        }
    }
}
