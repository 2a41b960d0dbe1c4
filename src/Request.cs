using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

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

    /// <summary>
    /// One request to the router: a header of MainWindow.HEADER_LENGTH bytes holding the Command,
    /// the OpCode, the ResultCode and the body's length as network-order Int32s, then an XML body
    /// that wraps the var lines. Get Diag, Set Config and Set Filters ask the user for their lines.
    /// </summary>
    public class Request
    {
        private Command m_command;
        private OpCode m_opCode;
        private string m_body;
        private NetworkStream m_filterStream;

        public Request(Command command, OpCode opCode)
        {
            m_command = command;
            m_opCode = opCode;
        }

        /// <summary>
        /// The body's content as it is sent, inside the request element.
        /// </summary>
        public Request(Command command, OpCode opCode, string body)
            : this(command, opCode)
        {
            m_body = body;
        }

        /// <summary>
        /// Asks for the named variables; the reply's Var nodes come in the same order.
        /// </summary>
        public Request(Command command, OpCode opCode, params string[] names)
            : this(command, opCode, string.Concat(names.Select(n => string.Format("<var name=\"{0}\"/>\n", n))))
        {
        }

        /// <summary>
        /// The stream is handed to the OutboundFilters dialog, which reads the rules over it.
        /// </summary>
        public Request(Command command, OpCode opCode, NetworkStream stream)
            : this(command, opCode)
        {
            m_filterStream = stream;
        }

        /// <summary>
        /// Returns false, and sends nothing, when the user closed the request's dialog without
        /// Done or Save.
        /// </summary>
        public bool Send(NetworkStream stream)
        {
            bool asksUser = (null != m_filterStream)
                || (Command.Get == m_command && OpCode.Diag == m_opCode)
                || (Command.Set == m_command && OpCode.Config == m_opCode);
            if (null == m_body && asksUser)
            {
                m_body = AskUser();
                if (null == m_body)
                    return false;
            }

            byte[] body = Encoding.UTF8.GetBytes(string.Format("<Request>{0}</Request>", m_body));
            byte[] message = new byte[MainWindow.HEADER_LENGTH + body.Length];
            int[] header = { (int)m_command, (int)m_opCode, (int)ResultCode.OK, body.Length };
            for (int i = 0; i < header.Length; i++)
                BitConverter.GetBytes(IPAddress.HostToNetworkOrder(header[i])).CopyTo(message, i * 4);
            body.CopyTo(message, MainWindow.HEADER_LENGTH);

            stream.Write(message, 0, message.Length);
            return true;
        }

        /// <summary>
        /// Kept apart from Send, so that only requests with a dialog load the window types.
        /// </summary>
        private string AskUser()
        {
            if (null != m_filterStream)
            {
                OutboundFilters dlgFilters = new OutboundFilters(m_filterStream);
                return dlgFilters.ShowDialog() == true ? dlgFilters.ResponseText : null;
            }
            if (OpCode.Diag == m_opCode)
            {
                GetDiagnostics dlgDiag = new GetDiagnostics();
                return dlgDiag.ShowDialog() == true ? dlgDiag.ResponseText : null;
            }
            SetConfiguration dlgConfig = new SetConfiguration();
            return dlgConfig.ShowDialog() == true ? dlgConfig.ResponseText : null;
        }
    }

    /// <summary>
    /// One reply from the router, read whole from the stream.
    /// </summary>
    public class Response
    {
        private ResultCode m_result;
        private string m_body;

        public Response(NetworkStream stream)
        {
            byte[] header = Read(stream, MainWindow.HEADER_LENGTH);
            m_result = (ResultCode)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 8));
            m_body = Encoding.UTF8.GetString(Read(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 12))));
        }

        public ResultCode Result
        {
            get { return m_result; }
        }

        /// <summary>
        /// The XML body, or null when the reply has none.
        /// </summary>
        public XmlDocument getDoc()
        {
            if (string.IsNullOrEmpty(m_body))
                return null;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(m_body);
            return doc;
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            byte[] buffer = new byte[length];
            for (int got = 0, n; got < length; got += n)
            {
                n = stream.Read(buffer, got, length - got);
                if (0 == n)
                    throw new IOException("The router closed the connection");
            }
            return buffer;
        }
    }
}
