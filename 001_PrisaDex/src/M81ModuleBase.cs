/*
 * Shared base for drivers of one module hosted on a mainframe. Each command is addressed by a
 * prefix built from the subclass's module-type mnemonic and a number parsed from the selected
 * channel name. Identity and status properties first require a connection, then either read the
 * simulator object or send a query and strip double quotes from the reply. Subclasses supply the
 * mnemonic, register periodic queries and interpret the operation-condition register that
 * OperationStatusRaw reads.
 */
using System;
using System.Linq;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Exceptions;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;

namespace PrisaDex;

[Scriptable]
public abstract class M81ModuleBase : HostedDriverBase, IM81ModuleBase
{
    public event EventHandler DisconnectionComplete;
    /// <summary>
    /// Example: a mnemonic of "ABC" and module 2 give "ABC2", so the name query becomes
    /// "ABC2:NAME?".
    /// </summary>
    public string ModuleScpiAddress => $"{ModuleTypeScpi}{ModuleNumber}";
    protected abstract string ModuleTypeScpi { get; }

    public virtual int ModuleNumber
    {
        get
        {
            var hostedSettings = (M81HostedSettings)Settings.CurrentInterfaceSettings;
            // The number is the last space-separated word: "Source 3" yields "3", and a name
            // without spaces is parsed whole.
            var channelNumberText = hostedSettings.SelectedChannelName.Split(' ').LastOrDefault();

            // Name-based references are rejected even when the channel text would parse.
            if (hostedSettings.IsReferencedByModuleName)
                throw new NotImplementedException("Resolving channels by name not implemented.");

            if (int.TryParse(channelNumberText, out var moduleNumber))
                return moduleNumber;

            // Non-numeric text such as "Source A" throws instead of yielding a default number.
            throw new OperationFailedException("Invalid channel selection: " + channelNumberText);
        }
    }

    [Scriptable]
    public string ModuleName
    {
        get
        {
            ThrowIfNotConnected();
            if (IsSimulated)
                return SimulatorBase.ModuleName;

            // A null reply stays null because the Trim call is null-conditional.
            return Query<string>($"{ModuleScpiAddress}:NAME?")?.Trim('\"');
        }

        set
        {
            ThrowIfNotConnected();
            if (IsSimulated)
            {
                SimulatorBase.ModuleName = value;
                return;
            }

            // The name is written as a quoted string.
            Write($"{ModuleScpiAddress}:NAME \"{value}\"");
        }
    }

    [Scriptable]
    public string Model
    {
        get
        {
            ThrowIfNotConnected();
            if (IsSimulated)
                return SimulatorBase.Model;

            return Query<string>($"{ModuleScpiAddress}:MOD?")?.Trim('\"');
        }
    }

    [Scriptable]
    public string SerialNumber
    {
        get
        {
            ThrowIfNotConnected();
            if (IsSimulated)
                return SimulatorBase.SerialNumber;

            return Query<string>($"{ModuleScpiAddress}:SER?")?.Trim('\"');
        }
    }

    [Scriptable]
    public string HardwareVersion
    {
        get
        {
            ThrowIfNotConnected();
            if (IsSimulated)
                return SimulatorBase.HardwareVersion;

            return Query<string>($"{ModuleScpiAddress}:HWV?")?.Trim('\"');
        }
    }

    public override int FirmwareVersion => GetXipFirmwareVersion();

    public int OperationStatusRaw
    {
        get
        {
            ThrowIfNotConnected();

            // Simulated modules report zero, with no status bits set.
            if (IsSimulated)
                return 0;

            // Unlike the identity queries, this one places the module address inside the STAT:OPER
            // path instead of in front of it.
            return Query<int>($"STAT:OPER:{ModuleScpiAddress}:COND?");
        }
    }

    protected M81ModuleSimulatorBase SimulatorBase { get; set; }

    public abstract void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder);

    public abstract void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder);

    public abstract void UpdateOperationCondition(int conditionRegister);

    /// <summary>
    /// The explicit interface implementation forwards to the inherited formatting Query, so callers
    /// that hold only the interface can issue queries.
    /// </summary>
    TY IM81ModuleBase.Query<TY>(string fmt, object[] args)
    {
        return Query<TY>(fmt, args);
    }

    /// <summary>
    /// Empty by default; subclasses override it to add work.
    /// </summary>
    public virtual void DoAdditionalPeriodicUpdates()
    {
    }

    protected virtual void OnDisconnectionComplete()
    {
        // The null-conditional invoke makes raising the event with no subscribers a no-op.
        DisconnectionComplete?.Invoke(this, EventArgs.Empty);
    }
}
