/*
 * Tests that write CQI policy values under both HKLM and HKCU, rebuild the PolicyConfiguration
 * singleton, and check what it resolves. WithPolicy creates the keys, runs the test's writes,
 * resets the singleton so it reads them, and then runs the checks. Cleanup runs in finally, so the
 * keys go away even when an assertion fails.
 */
using Microsoft.Win32;
using Obrotro.Health.api;
using Obrotro.NetHealth.Messages;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class PolicyConfigurationTests
    {
        private const string CQIKey = @"SOFTWARE\Policies\Obrotro\VirtualDesktopAgent\CQI";

        /// <summary>
        /// The keys are closed before ResetInstance so the new Instance reads the written values.
        /// The finally block deletes both trees (false: no error if absent) and resets again, so
        /// later tests see defaults and not this policy.
        /// </summary>
        private static void WithPolicy(System.Action<RegistryKey, RegistryKey> write, System.Action<PolicyConfiguration> check)
        {
            try
            {
                using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(CQIKey))
                using (RegistryKey user = Registry.CurrentUser.CreateSubKey(CQIKey))
                {
                    write(machine, user);
                }
                PolicyConfiguration.ResetInstance();
                check(PolicyConfiguration.Instance);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(CQIKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(CQIKey, false);
                PolicyConfiguration.ResetInstance();
            }
        }

        [Fact]
        public void MachinePolicyComesBeforeUserPolicyAndDefaultsFillTheRest()
        {
            // LowLatencyUpperRange is 90 in the machine key and 50 in the user key, so 90 wins.
            // HighIcaRttLowerRange is set only for the user, so its 300 is used.
            // HighLatencyLowerRange is set nowhere and keeps its default.
            WithPolicy((machine, user) =>
            {
                using (RegistryKey thresholds = machine.CreateSubKey("Thresholds"))
                {
                    thresholds.SetValue("LowLatencyUpperRange", 90, RegistryValueKind.DWord);
                }
                using (RegistryKey thresholds = user.CreateSubKey("Thresholds"))
                {
                    thresholds.SetValue("LowLatencyUpperRange", 50, RegistryValueKind.DWord);
                    thresholds.SetValue("HighIcaRttLowerRange", 300, RegistryValueKind.DWord);
                }
                machine.SetValue("DoNotShowAllNotifications", 1, RegistryValueKind.DWord);
                machine.SetValue("WeakConnectionMsg", "Weak by policy");
                // A whitespace-only message falls back to Message.IdleMsg. Enable_CQI is unset
                // here and resolves to true.
                machine.SetValue("IdleMsg", "   ");
            },
            policy =>
            {
                Assert.Equal(90, policy.LowLatencyUpperRange);
                Assert.Equal(300, policy.HighIcaRttLowerRange);
                Assert.Equal(PolicyConfiguration.DefaultHighLatencyLowerRange, policy.HighLatencyLowerRange);
                Assert.True(policy.DoNotShowAllNotifications);
                Assert.True(policy.EnableCQI);
                Assert.Equal("Weak by policy", policy.WeakConnectionNotificationMsg);
                Assert.Equal(Message.IdleMsg, policy.IdleNotificationMsg);
            });
        }

        [Fact]
        public void AValueThatDoesNotConvertLeavesTheLaterSettingsAtTheirDefaults()
        {
            WithPolicy((machine, user) =>
            {
                // Enable_CQI 0 is read as false, and "high" does not convert as ProcessPriority.
                // The threshold set to 90 then stays at its default, so reading stops at the
                // failing value.
                machine.SetValue("Enable_CQI", 0, RegistryValueKind.DWord);
                machine.SetValue("ProcessPriority", "high");
                using (RegistryKey thresholds = machine.CreateSubKey("Thresholds"))
                {
                    thresholds.SetValue("LowLatencyUpperRange", 90, RegistryValueKind.DWord);
                }
            },
            policy =>
            {
                Assert.False(policy.EnableCQI);
                Assert.Equal(PolicyConfiguration.DefaultLowLatencyUpperRange, policy.LowLatencyUpperRange);
            });
        }
    }
}
