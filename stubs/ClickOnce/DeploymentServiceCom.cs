// Stand-in for ClickOnce's System.Deployment.Application.DeploymentServiceCom (Mono's
// System.Deployment is empty). Only what SSMInstallUpgradeApp reaches, by reflection as it does:
// GetSubscriptionState(id) -> SubscriptionState.SubscriptionStore -> UninstallSubscription(state).
// A subscription is an application's entry under HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall
// (Mono's registry) whose UninstallString names it; uninstalling it removes that entry.
using System;
using Microsoft.Win32;

namespace System.Deployment.Application
{
    public class DeploymentServiceCom
    {
        private SubscriptionState GetSubscriptionState(string textualSubId)
        {
            return new SubscriptionState(textualSubId);
        }
    }

    internal class SubscriptionState
    {
        public SubscriptionState(string textualSubId)
        {
            SubscriptionId = textualSubId.Trim();
        }

        public string SubscriptionId { get; }

        public SubscriptionStore SubscriptionStore => new SubscriptionStore();
    }

    internal class SubscriptionStore
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public void UninstallSubscription(SubscriptionState subState)
        {
            using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
            {
                foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    using (var entry = uninstall.OpenSubKey(name))
                    {
                        var command = entry.GetValue("UninstallString") as string;
                        if (command == null || !command.EndsWith(subState.SubscriptionId, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    uninstall.DeleteSubKeyTree(name);
                    return;
                }
            }
            throw new InvalidOperationException($"Subscription {subState.SubscriptionId} is not installed.");
        }
    }
}
