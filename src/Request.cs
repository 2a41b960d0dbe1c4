using System.Net.Sockets;

namespace RouterControl
{
    /// <summary>
    /// Numeric values are sent to the router, so existing members must keep their numbers.
    /// </summary>
    public enum Command
    {
        None = 0,
        Auth = 1,
        Get = 2,
        Set = 3,
        Start = 4,
        End = 5
    };
    public enum BoolValues
    {
        False = 0,
        True = 1 
    };
    public enum ConfigVariable
    {
        All = 0,
        userLogin = 1,
        pppUsername = 2,
        pppPassword = 3,
        connectMode = 4,
        pppIdleTime = 5,
        dialScript = 6
    };
    public enum ReconnectValues
    {
        Always = 0,
        Demand = 1, 
        Mannual = 2
    };
    /// <summary>
    /// The numbering must match the router's operation codes; append new members rather than
    /// renumbering.
    /// </summary>
    public enum OpCode
    {
        None = 0,
        Config = 1,
        Status = 2,
        Info = 3,
        Connect = 4,
        Reboot = 5,
        KillFirst = 6, //linked to status connect
        Diag = 7,
        InitFilters = 8,
        Filters = 9
    };
    public enum DiagValues
    {
        All = 0,
        MFG = 1,
        PRD = 2,
        SS = 3,
        CARRID = 4,
        CS = 5,
        GSN = 6
    };
    public enum ConnectionStatus
    {
        Idle = 0,
        Conncecting = 1,
        Connected = 2,
        Disconneting = 3,
        Connect_Error = 4,
        Unauthorized = 5,
        Unrecoverable = 6,
        Reestablishing = 7
    };
    /// <summary>
    /// Codes the router returns in its responses; the values mirror the router's table.
    /// </summary>
    public enum ResultCode
    {
        OK = 0,
        Fail_NoAuth = 1,
        Fail_NoFirst = 2,
        Fail_NoWan = 3,
        Fail_NoConnect = 4,
        Fail_Mode = 5,
        Fail_Invalid = 6,
        Fail_Syntax = 7,
        Fail_Memory = 8,
        Fail_ReqXML = 9,
        Fail_Num = 10
    };
    public enum Requests
    {
        Authenticate = 0,
        Dial = 1,
        Hangup = 2,
        Reboot = 3,
        KillFirst = 4,
        GetInfo = 5,
        GetStatus = 6,
        GetConfig = 7,
        GetDiag = 8,
        SetConfig = 9,
        Filters = 10,
        FilterInit = 11,
    };
}
