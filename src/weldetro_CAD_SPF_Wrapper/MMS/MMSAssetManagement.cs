/*
 * Records one machine's activity on the SPF server. Each Start method creates a record object
 * under a UID the caller gives, stamps it with the start time and the machine UID, links it below
 * its parent, sets the machine's state and commits all of this in one container. The matching End
 * method finds the record by its UID, stamps the end time and sets the machine's next state.
 * Records nest login, then execution, then exception, so each start needs its parent's UID to
 * exist already. The user's factories and their machines are read once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SPF.Client.Administration;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;

internal class MMSMachine
{
    public readonly IObject IObject;

    public MMSMachine(IObject machine)
    {
        IObject = machine;
    }
}

internal class MMSFactory
{
    public readonly IObject IObject;
    public readonly List<MMSMachine> Machines = new List<MMSMachine>();

    public MMSFactory(IObject factory)
    {
        IObject = factory;
        // A factory's machines are the end-2 objects of its MMSPlantMachine relationships, read
        // once here.
        IObjectEnumerator machines = factory.GetEnd1Relationships().GetRels("MMSPlantMachine").GetEnd2s().GetEnumerator();
        while (machines.MoveNext())
            Machines.Add(new MMSMachine(machines.Value));
    }
}

/// <summary>
/// MMS asset management of one machine: its logins, executions, exceptions and signs of life, recorded on the SPF server
/// </summary>
internal class MMSAssetManagement
{
    private readonly SPFSession session;
    private readonly IObject machine;
    private readonly string factoryUID;
    private readonly string userUID;

    public readonly List<MMSFactory> Factories = new List<MMSFactory>();

    public MMSAssetManagement(SPFSession session, string factoryUID, string machineUID, string userUID)
    {
        this.session = session;
        this.factoryUID = factoryUID;
        this.userUID = userUID;
        // Find throws ArgumentException for an unknown machine or user UID, so construction fails
        // in that case.
        machine = Find(machineUID);
        IObjectEnumerator factories = Find(userUID).GetEnd1Relationships().GetRels("SPFUserPlant").GetEnd2s().GetEnumerator();
        while (factories.MoveNext())
            Factories.Add(new MMSFactory(factories.Value));
    }

    public void StartLogin(string loginUID, string clientName)
    {
        // A login hangs below the machine, sets it Idle and also stores the factory and user UIDs.
        Record("MMSMachineLogin", loginUID, clientName, "MMSMachineLogins", machine, "Idle", "MMSFactoryUID", factoryUID, "MMSUserUID", userUID);
    }

    public void EndLogin(string loginUID)
    {
        Close(loginUID, "Offline");
    }

    public void StartExecuteLocal(string executionUID, string loginUID, string partProgramName)
    {
        // An execution needs the UID of an existing login, which becomes its parent; the machine
        // turns Busy.
        Record("MMSMachineExecution", executionUID, partProgramName, "MMSLoginExecutions", Find(loginUID), "Busy");
    }

    public void EndExecute(string executionUID)
    {
        Close(executionUID, "Idle");
    }

    public void EndExecuteReport(string executionUID, string reportFile, string serial, string nTolCount, string pTolCount, string iTolCount)
    {
        // The report values are stored as given, as strings on the execution's own interface.
        Close(executionUID, "Idle", "MMSReportFile", reportFile, "MMSSerialNumber", serial, "MMSNTolCount", nTolCount, "MMSPTolCount", pTolCount, "MMSITolCount", iTolCount);
    }

    public void StartExecuteException(string exceptionUID, string executionUID, string message)
    {
        // An exception hangs below its execution and sets the machine's state to Exception.
        Record("MMSMachineException", exceptionUID, message, "MMSExecutionExceptions", Find(executionUID), "Exception");
    }

    public void EndExecuteException(string exceptionUID)
    {
        // Ending an exception puts the machine back to Busy, the state of the execution that is
        // still open above it.
        Close(exceptionUID, "Busy");
    }

    public void SendAliveMessage()
    {
        // Only the machine's last-alive time changes, and the machine is committed alone.
        SetValues(machine, "IMMSMachine", "MMSLastAlive", Now());
        Commit(machine);
    }

    private IObject Find(string uid)
    {
        IObject obj = session.GetObjectByUIDAndDomain(uid, "");
        if (obj == null)
            throw new ArgumentException("Unknown object: " + uid);
        return obj;
    }

    private static string Now()
    {
        // Local time in the sortable yyyy-MM-ddTHH:mm:ss form, with no time zone.
        return DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
    }

    private static void SetValues(IObject obj, string interfaceName, params string[] properties)
    {
        // properties holds name and value pairs: ("MMSStart", t, "MMSMachineUID", u) sets two
        // properties. An odd count makes the last name read past the end of the array and throw.
        for (int i = 0; i < properties.Length; i += 2)
            obj.Interfaces[interfaceName, true].Properties[properties[i]].SetValue(properties[i + 1]);
    }

    /// <summary>
    /// a new record of the class, started now, below its parent; the machine in the state given
    /// </summary>
    private void Record(string classDefinitionUID, string uid, string name, string relDefUID, IObject parent, string state, params string[] properties)
    {
        SPFSession spfSession = session;
        ContainerObjectDictionary container = new ContainerObjectDictionary(ref spfSession);
        // The created object's UID is replaced by the caller's, so later Find calls on that UID
        // reach this record.
        IObject record = container.CreateObject(classDefinitionUID, name, name);
        record.UID = uid;
        SetValues(record, "I" + classDefinitionUID, "MMSStart", Now(), "MMSMachineUID", machine.UID);
        SetValues(record, "I" + classDefinitionUID, properties);
        container.CreateRel(relDefUID, parent, record);
        SetValues(machine, "IMMSMachine", "MMSMachineState", state);
        // The machine joins the container, so its new state is committed together with the record
        // and its relationship.
        container.Add(machine);
        container.Commit();
    }

    /// <summary>
    /// closes a record now; the machine in the state given
    /// </summary>
    private void Close(string uid, string state, params string[] properties)
    {
        IObject record = Find(uid);
        // The interface name follows the record's own class, so one Close serves logins,
        // executions and exceptions alike.
        SetValues(record, "I" + record.ClassDefinitionUID, "MMSEnd", Now());
        SetValues(record, "I" + record.ClassDefinitionUID, properties);
        SetValues(machine, "IMMSMachine", "MMSMachineState", state);
        Commit(record, machine);
    }

    private void Commit(params IObject[] objects)
    {
        SPFSession spfSession = session;
        // Objects changed in place are committed by adding them to a fresh ObjectDictionary.
        ObjectDictionary changed = new ObjectDictionary(ref spfSession);
        foreach (IObject obj in objects)
            changed.Add(obj);
        changed.Commit();
    }
}
