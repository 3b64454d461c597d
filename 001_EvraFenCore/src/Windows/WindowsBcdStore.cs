/*
 * Reads, writes and deletes elements of the running system's boot entry through the BCD WMI
 * provider in root\WMI: the system store's {current} boot loader object, one element at a time by
 * its numeric type. The type's format bits (0x0F000000) give the value's shape: 6 boolean, 5
 * integer, anything else read as a string. Booleans travel as "true"/"false" and integers in
 * decimal, the forms the catalog's 'when' lists use. The provider answers only an elevated caller;
 * without it Available is false.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

public sealed class WindowsBcdStore : IBcdStore
{
    private const string Scope = @"\\.\root\WMI";
    /// <summary>The {current} alias: the boot entry the system started from.</summary>
    private const string CurrentEntry = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";
    private const uint FormatMask = 0x0F000000;
    private const uint FormatInteger = 0x05000000;
    private const uint FormatBoolean = 0x06000000;

    public bool Available
    {
        get
        {
            try
            {
                using var current = OpenCurrent();
                return true;
            }
            catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>Null when the entry does not hold the element.</summary>
    public BcdValue? Read(uint elementType)
    {
        using var current = OpenCurrent();
        ManagementBaseObject? output;
        try
        {
            output = Invoke(current, "GetElement", ("Type", elementType));
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound)
        {
            return null;
        }
        using (output)
        {
            if (!Succeeded(output) || output!["Element"] is not ManagementBaseObject element)
                return null;
            using (element)
            {
                return (elementType & FormatMask) switch
                {
                    FormatBoolean => new BcdValue(BcdValueKind.Boolean, element["Boolean"] is true ? "true" : "false"),
                    FormatInteger => new BcdValue(BcdValueKind.Integer,
                        Convert.ToString(element["Integer"], CultureInfo.InvariantCulture) ?? string.Empty),
                    _ => new BcdValue(BcdValueKind.Text, element["String"] as string ?? string.Empty),
                };
            }
        }
    }

    public void Delete(uint elementType)
    {
        using var current = OpenCurrent();
        using var output = Invoke(current, "DeleteElement", ("Type", elementType));
        if (!Succeeded(output))
            throw new InvalidOperationException($"BCD element 0x{elementType:X8} could not be deleted.");
    }

    /// <summary>The value is written in the shape its kind names, so a read value goes back unchanged.</summary>
    public void Write(uint elementType, BcdValue value)
    {
        using var current = OpenCurrent();
        using var output = value.Kind switch
        {
            BcdValueKind.Boolean => Invoke(current, "SetBooleanElement", ("Type", elementType), ("Boolean", bool.Parse(value.Text))),
            BcdValueKind.Integer => Invoke(current, "SetIntegerElement", ("Type", elementType),
                ("Integer", ulong.Parse(value.Text, NumberStyles.None, CultureInfo.InvariantCulture))),
            _ => Invoke(current, "SetStringElement", ("Type", elementType), ("String", value.Text)),
        };
        if (!Succeeded(output))
            throw new InvalidOperationException($"BCD element 0x{elementType:X8} could not be written.");
    }

    /// <summary>
    /// The {current} object of the system store (the empty store path), addressed by the id the
    /// store resolves the alias to.
    /// </summary>
    private static ManagementObject OpenCurrent()
    {
        var scope = new ManagementScope(Scope, new ConnectionOptions { EnablePrivileges = true });
        using var store = new ManagementObject(scope, new ManagementPath("BcdStore.FilePath=\"\""), null);
        using var output = Invoke(store, "OpenObject", ("Id", CurrentEntry));
        if (!Succeeded(output) || output!["Object"] is not ManagementBaseObject opened)
            throw new InvalidOperationException("The current boot entry could not be opened.");
        using (opened)
        {
            var id = opened["Id"] as string ?? CurrentEntry;
            return new ManagementObject(scope, new ManagementPath($"BcdObject.Id=\"{id}\",StoreFilePath=\"\""), null);
        }
    }

    private static ManagementBaseObject? Invoke(ManagementObject target, string method, params (string Name, object Value)[] arguments)
    {
        using var input = target.GetMethodParameters(method);
        foreach (var (name, value) in arguments)
            input[name] = value;
        return target.InvokeMethod(method, input, null);
    }

    /// <summary>Every BCD provider method reports success through a boolean ReturnValue.</summary>
    private static bool Succeeded(ManagementBaseObject? output) => output?["ReturnValue"] is true;
}
