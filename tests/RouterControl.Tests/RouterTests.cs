using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using RouterStub;
using Xunit;

namespace RouterControl.Tests
{
    /// <summary>
    /// Request and Response, as the windows use them, against the router stand-in on loopback.
    /// </summary>
    public class RouterTests : IDisposable
    {
        private readonly TcpClient m_client = new TcpClient();
        private readonly NetworkStream m_stream;

        public RouterTests()
        {
            Router router = new Router(0);
            router.Start();
            m_client.Connect(IPAddress.Loopback, router.Port);
            m_stream = m_client.GetStream();
            // With a 5000 ms timeout, a reply that never arrives makes the read throw instead of
            // hanging the test run.
            m_stream.ReadTimeout = 5000;
        }

        public void Dispose()
        {
            m_client.Close();
        }

        private Response Send(Request req)
        {
            Assert.True(req.Send(m_stream));
            return new Response(m_stream);
        }

        private string[] Vars(Response resp)
        {
            return resp.getDoc().GetElementsByTagName("Var").Cast<XmlElement>()
                .Select(v => v.GetAttribute("name") + "=" + v.InnerText).ToArray();
        }

        private ResultCode Authenticate(string password)
        {
            XmlDocument info = Send(new Request(Command.Get, OpCode.Info)).getDoc();
            string salt = info.GetElementsByTagName("Salt")[0].InnerText;
            return Send(new Request(Command.Auth, OpCode.None, Router.Hash(salt, password))).Result;
        }

        private string ConnState()
        {
            XmlDocument doc = Send(new Request(Command.Get, OpCode.Status)).getDoc();
            // Picks the USB1 interface by its Name attribute, and requires its DevState to be "1"
            // before reporting ConnState.
            XmlElement iface = (XmlElement)doc.SelectSingleNode("//Interface[@Name='USB1']");
            Assert.Equal("1", iface["DevState"].InnerText);
            return iface["ConnState"].InnerText;
        }

        [Fact]
        public void Authenticate_AcceptsOnlyTheHashOfTheHardwarePassword()
        {
            XmlDocument info = Send(new Request(Command.Get, OpCode.Info)).getDoc();
            string password = info.GetElementsByTagName("HWAddr")[0].InnerText.Substring(6);

            // The wrong attempt comes first; the second call fetches a fresh salt, so the earlier
            // failure does not block the correct login.
            Assert.Equal(ResultCode.Fail_NoAuth, Authenticate("wrong"));
            Assert.Equal(ResultCode.OK, Authenticate(password));
        }

        [Fact]
        public void SetBeforeAuthenticate_IsRefusedWithNoBody()
        {
            Response resp = Send(new Request(Command.Set, OpCode.Config, "<var name=\"pppUsername\">me</var>\n"));

            Assert.Equal(ResultCode.Fail_NoAuth, resp.Result);
            Assert.Null(resp.getDoc());
        }

        [Fact]
        public void DialAndHangup_TakeTheModemToConnectedAndBackToIdle()
        {
            Authenticate(Router.HWAddr.Substring(6));

            // The modem starts Idle, so a hang-up before any dial fails with Fail_NoConnect.
            Assert.Equal(ResultCode.Fail_NoConnect, Send(new Request(Command.End, OpCode.Connect)).Result);
            Assert.Equal(ResultCode.OK, Send(new Request(Command.Start, OpCode.Connect)).Result);
            Assert.Equal("Conncecting", ConnState());
            Assert.Equal("Connected", ConnState());
            // A second dial while Connected is refused with Fail_Mode.
            Assert.Equal(ResultCode.Fail_Mode, Send(new Request(Command.Start, OpCode.Connect)).Result);

            Assert.Equal(ResultCode.OK, Send(new Request(Command.End, OpCode.Connect)).Result);
            Assert.Equal("Disconneting", ConnState());
            Assert.Equal("Idle", ConnState());
        }

        [Fact]
        public void Reboot_AnswersOkThenDropsTheConnection()
        {
            Authenticate(Router.HWAddr.Substring(6));
            Assert.Equal(ResultCode.OK, Send(new Request(Command.Set, OpCode.KillFirst)).Result);

            Assert.Equal(ResultCode.OK, Send(new Request(Command.Set, OpCode.Reboot)).Result);
            Assert.Throws<IOException>(() => new Response(m_stream));
        }

        [Fact]
        public void GetConfig_AnswersTheNamesInTheOrderAskedOrEveryVariable()
        {
            // The reply lists the names in the order they were asked, not in the router's own
            // order.
            Assert.Equal(new[] { "filtersEnabled=True", "filterCount=4" },
                Vars(Send(new Request(Command.Get, OpCode.Config, "filtersEnabled", "filterCount"))));
            // Asking for no names returns every ConfigVariable name except the first, in enum
            // order.
            Assert.Equal(Enum.GetNames(typeof(ConfigVariable)).Skip(1),
                Vars(Send(new Request(Command.Get, OpCode.Config))).Select(v => v.Split('=')[0]));
            // One unknown name fails the whole request, even though filterCount alone would
            // succeed.
            Assert.Equal(ResultCode.Fail_Invalid, Send(new Request(Command.Get, OpCode.Config, "filterCount", "nosuch")).Result);
        }

        [Fact]
        public void GetDiag_WithNoNamesAnswersEveryDiagValue()
        {
            // Expects every DiagValues name except the first.
            Assert.Equal(Enum.GetNames(typeof(DiagValues)).Skip(1),
                Vars(Send(new Request(Command.Get, OpCode.Diag, ""))).Select(v => v.Split('=')[0]));
        }

        [Fact]
        public void SetConfig_IsReadBackByGetConfig()
        {
            Authenticate(Router.HWAddr.Substring(6));

            Assert.Equal(ResultCode.OK, Send(new Request(Command.Set, OpCode.Config, "<var name=\"pppUsername\">me &amp; you</var>\n")).Result);
            Assert.Equal(new[] { "pppUsername=me & you" }, Vars(Send(new Request(Command.Get, OpCode.Config, new[] { "pppUsername" }))));
        }

        [Fact]
        public void Filters_SavedRulesAreReadBackAndFilterInitEmptiesTheTable()
        {
            Authenticate(Router.HWAddr.Substring(6));

            Assert.Equal(ResultCode.OK, Send(new Request(Command.Set, OpCode.Filters,
                "<var name=\"filtersEnabled\">False</var>\n<var name=\"filterRule[1].used\">1</var>\n<var name=\"filterRule[1].dest_port_start\">80</var>\n")).Result);
            Assert.Equal(new[] { "filtersEnabled=False", "filterRule[1].used=1", "filterRule[1].dest_port_start=80" },
                Vars(Send(new Request(Command.Get, OpCode.Config, "filtersEnabled", "filterRule[1].used", "filterRule[1].dest_port_start"))));

            Assert.Equal(ResultCode.OK, Send(new Request(Command.Set, OpCode.InitFilters)).Result);
            Assert.Equal(new[] { "filterRule[3].used=0", "filterRule[1].used=0" },
                Vars(Send(new Request(Command.Get, OpCode.Config, "filterRule[3].used", "filterRule[1].used"))));
        }
    }
}
