/*
 * Lists, creates and deletes Windows network QoS policies through WMI, each call opening a fresh
 * scope on the local root/StandardCimv2 namespace. List turns every policy into a name, an app
 * path condition and a DSCP value. Create writes one new instance with the profile value named
 * AllProfiles, and Delete removes every policy whose Name equals the given one.
 */
using System.Globalization;
using System.Management;

using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

// MSFT_NetQosPolicySettingData lives in root/StandardCimv2.
public sealed class WindowsQosPolicies : IQosPolicies
{
    private const string Class = "MSFT_NetQosPolicySettingData";
    private const uint AllProfiles = 7;

    private static ManagementScope Scope() => new(@"\\.\root\StandardCimv2");

    public IReadOnlyList<QosPolicyEntry> List()
    {
        using var searcher = new ManagementObjectSearcher(
            Scope(),
            new ObjectQuery("SELECT Name, AppPathNameMatchCondition, DSCPAction FROM " + Class));
        var policies = new List<QosPolicyEntry>();
        foreach (ManagementObject policy in searcher.Get())
        {
            using (policy)
            {
                var dscpValue = policy["DSCPAction"];
                // A policy without a DSCPAction value is reported with dscp -1, so callers can
                // tell it from a real value.
                var dscp = dscpValue is null ? -1 : Convert.ToInt32(dscpValue, CultureInfo.InvariantCulture);
                policies.Add(new QosPolicyEntry(
                    (string)policy["Name"],
                    policy["AppPathNameMatchCondition"] as string,
                    dscp));
            }
        }
        return policies;
    }

    public void Create(string name, string appPath, int dscp)
    {
        using var klass = new ManagementClass(Scope(), new ManagementPath(Class), null);
        using var instance = klass.CreateInstance()!;
        instance["Name"] = name;
        instance["AppPathNameMatchCondition"] = appPath;
        // dscp must lie in sbyte range, which DSCP values 0 to 63 do; outside it the unchecked
        // cast would wrap.
        instance["DSCPAction"] = (sbyte)dscp;
        instance["NetworkProfile"] = AllProfiles;
        instance.Put();
    }

    public void Delete(string name)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        // quote is not doubled again. For example, a\b'c becomes a\\b\'c inside the WQL string
        // literal.
        var escaped = name.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("'", @"\'", StringComparison.Ordinal);
        using var searcher = new ManagementObjectSearcher(
            Scope(),
            new ObjectQuery("SELECT * FROM " + Class + " WHERE Name = '" + escaped + "'"));
        foreach (ManagementObject policy in searcher.Get())
        {
            using (policy)
            {
                policy.Delete();
            }
        }
    }
}
