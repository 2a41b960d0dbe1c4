// Router stand-in: a plain replacement for the modem router device, not its firmware. It speaks
// RouterControl's protocol on loopback and keeps its state in memory, so the program and its
// tests have a router to talk to. Start: mono RouterStub.exe [port]  (port 8890 by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using RouterControl;

namespace RouterStub
{
    public class Router
    {
        public const string HWAddr = "000AE4C0FFEE";
        private const int FilterCount = 4;

        private readonly TcpListener m_listener;
        private readonly Dictionary<string, string> m_config = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_diag = new Dictionary<string, string>();
        private ConnectionStatus m_modem = ConnectionStatus.Idle;
        private int m_polls;

        public Router(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_config["userLogin"] = "True";
            m_config["pppUsername"] = "guest";
            m_config["pppPassword"] = "guest";
            m_config["connectMode"] = "Mannual";
            m_config["pppIdleTime"] = "600";
            m_config["dialScript"] = "ATD*99#";
            m_config["filterCount"] = FilterCount.ToString();
            m_config["filtersEnabled"] = "True";
            m_config["filtersAction"] = "0";
            InitFilters();
            SetRule(FilterCount - 2, 1, "True", 6, 25, 25);
            SetRule(FilterCount - 1, 1, "False", 17, 137, 139);
            foreach (DiagValues value in Enum.GetValues(typeof(DiagValues)))
                if (DiagValues.All != value)
                    m_diag[value.ToString()] = "stand-in " + value;
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            Router router = new Router(args.Length > 0 ? int.Parse(args[0]) : 8890);
            router.Start();
            Console.WriteLine("Router stand-in on 127.0.0.1:{0}, password {1}; Ctrl+C stops it.", router.Port, HWAddr.Substring(6));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// What a client sends in Auth: the salt, then the MD5 in hex of salt and password padded
        /// with 0x01 to 64 characters.
        /// </summary>
        public static string Hash(string salt, string password)
        {
            string text = (salt + password).PadRight(64, '\x01');
            byte[] digest = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text));
            return salt + string.Concat(digest.Select(b => b.ToString("x2")));
        }

        private void InitFilters()
        {
            for (int i = 0; i < FilterCount; i++)
                SetRule(i, 0, "False", 6, 0, 0);
        }

        private void SetRule(int slot, int used, string enabled, int protocol, int start, int end)
        {
            string rule = string.Format("filterRule[{0}].", slot);
            m_config[rule + "used"] = used.ToString();
            m_config[rule + "enabled"] = enabled;
            m_config[rule + "protocol"] = protocol.ToString();
            m_config[rule + "dest_port_start"] = start.ToString();
            m_config[rule + "dest_port_end"] = end.ToString();
        }

        private void Serve(TcpClient client)
        {
            string salt = null;
            bool authenticated = false;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int[] header = new int[5];
                        byte[] raw = ReadExactly(stream, 4 * header.Length);
                        for (int i = 0; i < header.Length; i++)
                            header[i] = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(raw, 4 * i));
                        Command command = (Command)header[0];
                        OpCode opCode = (OpCode)header[1];
                        string text = Encoding.UTF8.GetString(ReadExactly(stream, header[3]));
                        XmlDocument doc = new XmlDocument();

                        StringBuilder reply = new StringBuilder();
                        ResultCode result;
                        lock (this)
                        {
                            try
                            {
                                doc.LoadXml(text);
                            }
                            catch (XmlException)
                            {
                                doc = null;
                            }
                            if (null == doc)
                                result = ResultCode.Fail_ReqXML;
                            else if (Command.Auth == command)
                            {
                                authenticated = null != salt && Hash(salt, HWAddr.Substring(6)) == doc.DocumentElement.InnerText;
                                result = authenticated ? ResultCode.OK : ResultCode.Fail_NoAuth;
                            }
                            else if (Command.Get != command && !authenticated)
                                result = ResultCode.Fail_NoAuth;
                            else if (Command.Get == command && OpCode.Info == opCode)
                            {
                                salt = Guid.NewGuid().ToString("N").Substring(0, 8);
                                reply.AppendFormat("<Salt>{0}</Salt><HWAddr>{1}</HWAddr>", salt, HWAddr);
                                result = ResultCode.OK;
                            }
                            else
                                result = Answer(command, opCode, doc.DocumentElement, reply);
                        }

                        string body = ResultCode.OK == result ? "<Response>" + reply + "</Response>" : string.Empty;
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        byte[] message = new byte[MainWindow.HEADER_LENGTH + bytes.Length];
                        int[] fields = { (int)command, (int)opCode, (int)result, bytes.Length };
                        for (int i = 0; i < fields.Length; i++)
                            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(fields[i])).CopyTo(message, 4 * i);
                        bytes.CopyTo(message, MainWindow.HEADER_LENGTH);
                        stream.Write(message, 0, message.Length);

                        if (Command.Set == command && OpCode.Reboot == opCode && ResultCode.OK == result)
                            return;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(data, done, count - done);
                if (n <= 0)
                    throw new IOException("client gone");
                done += n;
            }
            return data;
        }

        private ResultCode Answer(Command command, OpCode opCode, XmlElement request, StringBuilder reply)
        {
            List<XmlElement> vars = request.SelectNodes("var").Cast<XmlElement>().ToList();
            switch (command.ToString() + opCode)
            {
                case "GetStatus":
                    if ((ConnectionStatus.Conncecting == m_modem || ConnectionStatus.Disconneting == m_modem) && ++m_polls >= 2)
                        m_modem = ConnectionStatus.Conncecting == m_modem ? ConnectionStatus.Connected : ConnectionStatus.Idle;
                    reply.AppendFormat("<Interface Name=\"USB1\"><DevState>1</DevState><ConnState>{0}</ConnState></Interface>", m_modem);
                    return ResultCode.OK;
                case "GetConfig":
                case "GetDiag":
                    Dictionary<string, string> table = OpCode.Diag == opCode ? m_diag : m_config;
                    IEnumerable<string> names = vars.Select(v => v.GetAttribute("name"));
                    if (0 == vars.Count)
                        names = OpCode.Diag == opCode ? m_diag.Keys : Enum.GetNames(typeof(ConfigVariable)).Skip(1);
                    if (names.Any(n => !table.ContainsKey(n)))
                        return ResultCode.Fail_Invalid;
                    foreach (string name in names)
                        reply.AppendFormat("<Var name=\"{0}\">{1}</Var>", name, SecurityElement.Escape(table[name]));
                    return ResultCode.OK;
                case "SetConfig":
                case "SetFilters":
                    if (vars.Any(v => !m_config.ContainsKey(v.GetAttribute("name")) || "filterCount" == v.GetAttribute("name")))
                        return ResultCode.Fail_Invalid;
                    foreach (XmlElement v in vars)
                        m_config[v.GetAttribute("name")] = v.InnerText;
                    return ResultCode.OK;
                case "SetInitFilters":
                    InitFilters();
                    return ResultCode.OK;
                case "SetKillFirst":
                    return ResultCode.OK;
                case "SetReboot":
                    m_modem = ConnectionStatus.Idle;
                    return ResultCode.OK;
                case "StartConnect":
                case "EndConnect":
                    ConnectionStatus from = Command.Start == command ? ConnectionStatus.Idle : ConnectionStatus.Connected;
                    if (from != m_modem && !(Command.End == command && ConnectionStatus.Conncecting == m_modem))
                        return Command.Start == command ? ResultCode.Fail_Mode : ResultCode.Fail_NoConnect;
                    m_modem = Command.Start == command ? ConnectionStatus.Conncecting : ConnectionStatus.Disconneting;
                    m_polls = 0;
                    return ResultCode.OK;
                default:
                    return ResultCode.Fail_Invalid;
            }
        }
    }
}
