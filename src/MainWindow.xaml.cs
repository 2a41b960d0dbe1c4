/*
 * Drives a router over a TCP connection to port 8890, at the address typed into four octet boxes,
 * by sending Request objects on the connection's NetworkStream and printing each Response to the
 * Output box. The Connect button's label doubles as the connection state: Connect starts an
 * asynchronous connect, and Cancel or Disconnect closes the client. ConnectContinue is marshalled
 * onto the UI thread from the connect callback and enables sending once connected. Most requests
 * are sent and answered on the UI thread, but Dial and Hangup run on pool threads that poll status
 * every 500 ms and report through UpdateOutput.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Threading;

namespace RouterControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const int HEADER_LENGTH = 20;
        /// <summary>
        /// UI dispatcher captured by the constructor. Worker threads and the connect callback reach
        /// controls only through it, so it must be set before any of them run.
        /// </summary>
        public static Dispatcher dispatcher;

        /// <summary>
        /// The single live connection. Each Connect click closes and replaces it, and every
        /// request, dialog and worker shares its one stream.
        /// </summary>
        private TcpClient m_client;
        
        public MainWindow()
        {
            InitializeComponent();
            ConnectButton.Focus();
            dispatcher = this.Dispatcher;
        }

        /// <summary>
        /// Member names double as the ConnectButton labels and are read back with Enum.Parse, so a
        /// label must match a member name exactly.
        /// </summary>
        private enum ConnectState
        {
            Connect,
            Cancel,
            Disconnect
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it re-invokes itself synchronously through
        /// the dispatcher, so the caller waits until the text is appended. Each call starts a new
        /// line, and scrolling keeps the newest text in view.
        /// </summary>
        public void UpdateOutput(string text)
        {
            if (Dispatcher.CurrentDispatcher != dispatcher)
            {
                dispatcher.Invoke(new poplateTextBoxDelegate(UpdateOutput), text);
            }
            else
            {                
                Output.Text += string.Format("\n{0}", text);
                Output.ScrollToEnd();
            }

        }

        /// <summary>
        /// Runs on the UI thread after the connect attempt ends. A missing or unconnected client is
        /// turned into an exception, so that failure shares one path that resets the label to
        /// Connect and prints the reason.
        /// </summary>
        private void ConnectContinue()
        {
            try
            {
                if ((null == m_client) || (!m_client.Connected))
                {              
                    throw new Exception("Failed to Connect");
                }

                ConnectButton.Content = Enum.GetName(typeof(ConnectState), ConnectState.Disconnect);
                UpdateOutput("Connected\n");
                RequestSelect.IsEnabled = true;
                SendButton.IsEnabled = true;
                SendButton.Focus();                      
                
            }
            catch (Exception e)
            {
                ConnectButton.Content = Enum.GetName(typeof(ConnectState), ConnectState.Connect);
                UpdateOutput("Failed to connect. Error" + e.Message);
            }

        }
        /// <summary>
        /// Completion callback of BeginConnect, run on a pool thread. It forwards to
        /// ConnectContinue on the UI thread only while the client still has a socket. Any exception
        /// is printed instead of escaping the pool thread.
        /// </summary>
        private void OnConnect(IAsyncResult ar)
        {
            try
            {                
                if (m_client.Client != null)
                    dispatcher.Invoke(DispatcherPriority.Normal,
                    new Action(ConnectContinue));
            }
            catch (Exception e)
            {
                UpdateOutput("Program Error: " + e.Message);
            }
        }
        
        /// <summary>
        /// Scans every Interface element in the document and returns the first whose Name attribute
        /// equals name by ordinal, case-sensitive comparison, or null when none matches. Each
        /// Interface element is expected to carry a Name attribute.
        /// </summary>
        private XmlElement GetInterfaceNode(XmlDocument xmlDoc, string name)
        {
            XmlNodeList nl = xmlDoc.GetElementsByTagName("Interface");
            foreach (XmlElement el in nl)
            {
                XmlAttribute nameAttribute = el.GetAttributeNode("Name");
                if (name == nameAttribute.Value)
                    return el;
            }

            return null;
        }

        /// <summary>
        /// Pool-thread worker for Dial. It refuses to dial unless USB1 reports DevState 1 and
        /// ConnState Idle, then sends Start/Connect and requires OK. It then polls status every 500
        /// ms until the state leaves Conncecting and Reestablishing, and only a final Connected
        /// counts as success. Every failure, including exceptions from missing elements or
        /// unparsable values, ends as one output line.
        /// </summary>
        private void Dial(object threadContext)
        {
            NetworkStream stream = threadContext as NetworkStream;
            Response resp = null;
            XmlDocument doc = null;
            try
            {
                  Request req = new Request(Command.Get, OpCode.Status);
                    if (!req.Send(stream))
                        return;

                    doc = null;
                    if (req != null)
                    {
                        resp = new Response(stream);
                        doc = resp.getDoc();
                    }

                    // When no USB1 interface is listed, the device and state checks below are
                    // skipped and the dial goes ahead.
                    XmlElement iface = GetInterfaceNode(doc, "USB1");               

                    short devState = 0;
                    ConnectionStatus current = ConnectionStatus.Idle;
                    
                    if (null != iface)
                    {
                        //first check if there is a device.
                        devState = Int16.Parse(iface.GetElementsByTagName("DevState")[0].InnerText);
                        // DevState 1 is the only value accepted as a device being present; any
                        // other number stops here.
                        if (1 != devState)
                        {
                            UpdateOutput("\nThere is no device attatched to the router");
                            return;
                        }

                        // Enum.Parse accepts a member name or a number, so a numeric ConnState
                        // outside the enum reaches the default branch. Example: ConnState
                        // "Connected" maps to Connected and returns with "Modem already
                        // connected".
                        current = (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), iface.GetElementsByTagName("ConnState")[0].InnerText);
                        switch (current)
                        {
                            case ConnectionStatus.Idle:
                                break;
                            case ConnectionStatus.Conncecting:
                            case ConnectionStatus.Reestablishing:
                                UpdateOutput("\nModem already connecting");                                
                                return;
                            case ConnectionStatus.Connected:
                                UpdateOutput("\nModem already connected");                                
                                return;
                            case ConnectionStatus.Disconneting:
                                UpdateOutput("Must wait for modem to be disconnected before dialing");                                
                                return;
                            default:
                                UpdateOutput("Modem in Error State.");                                
                                return;
                        }
                    }

                    req = new Request(Command.Start, OpCode.Connect);
                    if (!req.Send(stream))
                        return;

					// Only the result code of the start reply is used; anything but OK stops
					// before polling.
					ResultCode result = new Response(stream).Result;
					if (ResultCode.OK != result)
					{
						string err = string.Format("\nDial Failed. Error: {0}", result);
						UpdateOutput(err);	
						return;
					}

                    // A sleep follows every poll, so a status that is already final still costs
                    // 500 ms before the loop ends. A missing USB1 interface inside the loop throws
                    // and is reported by the catch.
                    do
                    {
                        UpdateOutput("\nConnecting");
                        //periodically poll the connection status until we are connected
                        req = new Request(Command.Get, OpCode.Status);
                        if (!req.Send(stream))
                            return;

                        doc = null;
                        if (req != null)
                        {
                            resp = new Response(stream);
                            doc = resp.getDoc();
						    if (null == doc)
							    throw new Exception("\nNo Response from device");
                        }

                        iface = GetInterfaceNode(doc, "USB1");
                        current = (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), iface.GetElementsByTagName("ConnState")[0].InnerText);
                        devState = Int16.Parse(iface.GetElementsByTagName("DevState")[0].InnerText);
                        if (1 != devState)
                        {
                            throw new Exception("\nThere is no device attatched");
                        }

                        Thread.Sleep(500);  
                    } while (ConnectionStatus.Conncecting == current || ConnectionStatus.Reestablishing == current);

                    // The loop also ends on Idle, Disconneting or an out-of-range value, and each
                    // of these is reported here as a failed dial with that state.
                    if (ConnectionStatus.Connected != current)
                    {
                        UpdateOutput(string.Format("\nDial Failed. Modem state: {0}", current));
                        return;
                    }

                    UpdateOutput("\nModem connected");
            }
            catch (Exception ex)
            {
                UpdateOutput("\nFailed to connect. Error:" + ex.Message);
            }
            finally
            {
                //the request list is enabled while connected
                dispatcher.Invoke(new Action(() => SendButton.IsEnabled = RequestSelect.IsEnabled));
            }
        }
        /// <summary>
        /// Pool-thread worker for Hangup, mirroring Dial. It returns early when the modem is Idle
        /// or already Disconneting, sends End/Connect and requires OK. It then polls every 500 ms
        /// while the state reads Disconneting, and only a final Idle counts as success.
        /// </summary>
        private void Hangup(object threadContext)
        {
            NetworkStream stream = threadContext as NetworkStream;
            Response resp = null;
            XmlDocument doc = null;
            try
            {
                Request req = new Request(Command.Get, OpCode.Status);
                if (!req.Send(stream))
                    return;

                doc = null;
                if (req != null)
                {
                    resp = new Response(stream);
                    doc = resp.getDoc();
                }

                XmlElement iface = GetInterfaceNode(doc, "USB1");

                ConnectionStatus current = ConnectionStatus.Idle;
                short devState = 0;

                // Without a USB1 interface the state checks are skipped and the hangup request is
                // still sent.
                if (null != iface)
                {
                    current = (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), iface.GetElementsByTagName("ConnState")[0].InnerText);
                    devState = Int16.Parse(iface.GetElementsByTagName("DevState")[0].InnerText);
                    if (1 != devState)
                    {
                        UpdateOutput("\nThere is no device attatched to the router");
                        return;
                    }

                    //if we are not connected, simply return with no error.
                    switch (current)
                    {
                        case ConnectionStatus.Idle:
                            UpdateOutput("\nModem already disconnected");
                            return;
                        case ConnectionStatus.Conncecting:
                        case ConnectionStatus.Connected:
                        case ConnectionStatus.Reestablishing:
                            break;
                        case ConnectionStatus.Disconneting:
                            UpdateOutput("\nModem already disconnecting");
                            return;
                        default:
                            UpdateOutput("Modem in Error State.");                            
                            return;
                    }
                }

                req = new Request(Command.End, OpCode.Connect);
                if (!req.Send(stream))
                    return;

				ResultCode result = new Response(stream).Result;
				if (ResultCode.OK != result)
				{
					string err = string.Format("\nDial Failed. Error: {0}", result);
					UpdateOutput(err);
					return;
				}

                // The loop repeats only while the state is Disconneting. If the first poll still
                // shows Connected, the loop ends at once and the check below reports a failed
                // hangup with that state.
                do
                {
                    UpdateOutput("\nDisconnecting");                    
                    //periodically poll the connection status until we are disconnected
                    req = new Request(Command.Get, OpCode.Status);
                    if (!req.Send(stream))
                        return;

                    doc = null;
                    if (req != null)
                    {
                        resp = new Response(stream);
                        doc = resp.getDoc();
                    }

                    iface = GetInterfaceNode(doc, "USB1");
                    current = (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), iface.GetElementsByTagName("ConnState")[0].InnerText);
                    devState = Int16.Parse(iface.GetElementsByTagName("DevState")[0].InnerText);
                    // A vanished device here returns with a message rather than throwing, unlike
                    // the matching check in Dial's loop.
                    if (1 != devState)
                    {
                        UpdateOutput("\nThere is no device attatched to the router");
                        return;
                    }
                    Thread.Sleep(500);
                } while (ConnectionStatus.Disconneting == current);

                if (ConnectionStatus.Idle != current)
                {
                    UpdateOutput(string.Format("\nHangup Failed. Modem state: {0}", current));
                    return;
                }

                UpdateOutput("\nModem disconnected");            
            }
            catch (Exception ex)
            {
                UpdateOutput("\nFailed to disconnect. Error:" + ex.Message);
            }
            finally
            {
                //the request list is enabled while connected
                dispatcher.Invoke(new Action(() => SendButton.IsEnabled = RequestSelect.IsEnabled));
            }
       }


        /// <summary>
        /// The current label decides the action. Connect starts a new attempt and shows Cancel
        /// until the callback runs; Cancel or Disconnect closes the client and disables sending.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button b = sender as Button;
                if (ConnectState.Connect == (ConnectState)Enum.Parse(typeof(ConnectState), b.Content.ToString()))
                {
                    b.Content = Enum.GetName(typeof(ConnectState), ConnectState.Cancel);
                    UpdateOutput("Connecting...");

                    if (null != m_client)
                        m_client.Close();

                    m_client = new TcpClient();
                    // The four boxes are joined with dots and parsed. An empty box makes
                    // IPAddress.Parse throw, which the catch reports after the label has already
                    // become Cancel, so the next click takes the closing branch.
                    string ipString = string.Format("{0}.{1}.{2}.{3}", ipAddr_octet_1.Text, ipAddr_octet_2.Text, ipAddr_octet_3.Text, ipAddr_octet_4.Text);
                    IPAddress ip = IPAddress.Parse(ipString);
                    // BeginConnect returns at once; OnConnect runs when the attempt completes or
                    // fails.
                    m_client.BeginConnect(ip, 8890, OnConnect, null);
                }
                else
                {
                    b.Content = Enum.GetName(typeof(ConnectState), ConnectState.Connect);
                    m_client.Close();
                    UpdateOutput("\nDisconnected");
                    RequestSelect.IsEnabled = false;
                    SendButton.IsEnabled = false;
                    return;
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("error");
                UpdateOutput(string.Format("\nError: {0}", ex.Message));
            }

        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            Output.Text = string.Empty;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            if (null != m_client)
                m_client.Close();

            Close();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            //if not connected then show and update so the user knows the issue.
            if ((null == m_client)
                || (null == m_client.Client)
                || (!m_client.Connected))
            {
                // Resetting the label makes the next Connect click open a fresh connection instead
                // of closing this one.
                ConnectButton.Content = Enum.GetName(typeof(ConnectState), ConnectState.Connect);
                UpdateOutput("Not Connected");
                return;
            }

            try
            {
                // The selected item's text must match a Requests member name. Each case opens a
                // dialog, hands the stream to a worker, or sends one request whose reply is read
                // after the switch.
                string s = RequestSelect.SelectedItem.ToString();
                Requests option = (Requests)Enum.Parse(typeof(Requests), s);
                Request req = null;
                NetworkStream stream = m_client.GetStream();

                switch (option)
                {
                    case Requests.Authenticate:
                        // The dialog talks to the router over this same stream, both in its
                        // constructor and on login. Its DialogResult decides which message is
                        // printed.
                        Athenticate dlgAuth = new Athenticate(stream);
                        if (dlgAuth.ShowDialog() == true)
                            UpdateOutput("Authentication succeeded");
                        else
                            UpdateOutput("Authentication failed");
                        break;

                    case Requests.Dial:
                        //the worker polls over the same stream, so no other request may be sent until it ends
                        SendButton.IsEnabled = false;
                        ThreadPool.QueueUserWorkItem(Dial, stream);
                        break;

                    case Requests.Hangup:
                        SendButton.IsEnabled = false;
                        ThreadPool.QueueUserWorkItem(Hangup, stream);
                        break;                    
               
                    case Requests.KillFirst:
                        req = new Request(Command.Set, OpCode.KillFirst);
                        if (!req.Send(stream))
                            return;
                        break;

                    case Requests.Reboot:
                        req = new Request(Command.Set, OpCode.Reboot);
                        if (!req.Send(stream))
                            return;
                        // A reboot drops the connection, so the label goes back to Connect; the
                        // reply is still read below.
                        ConnectButton.Content = Enum.GetName(typeof(ConnectState), ConnectState.Connect);
                        break;

                    case Requests.GetInfo:
                        req = new Request(Command.Get, OpCode.Info);
                        if (!req.Send(stream))
                            return;
                        break;

                    case Requests.GetStatus:
                        req = new Request(Command.Get, OpCode.Status);
                        if (!req.Send(stream))
                            return;
                        break;

                    case Requests.GetDiag:
                        req = new Request(Command.Get, OpCode.Diag);
                        if (!req.Send(stream))
                            return;
                        break;

                    case Requests.GetConfig:
                        req = new Request(Command.Get, OpCode.Config);
                        if (!req.Send(stream))
                            return;
                        break;

                    case Requests.SetConfig:
                        req = new Request(Command.Set, OpCode.Config);
                        {                    
                            if (!req.Send(stream))
                                return;
                        }
                        break;

                    case Requests.Filters:
                        UpdateOutput("\nGetting port blocking rules...");                           
                        req = new Request(Command.Set, OpCode.Filters, stream);
                            if(!req.Send(stream))
                                return;
                        break;

                    case Requests.FilterInit:
                        UpdateOutput("\nRe-initializing port blocking rules...");
                        req = new Request(Command.Set, OpCode.InitFilters);
                        if (!req.Send(stream))
                            return;
                        break;
                }

                // req stays null for Authenticate, Dial and Hangup, which handle their own
                // replies. Directly sent requests print their result code, plus the XML body when
                // the response has one.
                if (null != req)
                {
                    Response resp = new Response(stream);
                    XmlDocument doc = resp.getDoc();
                    UpdateOutput(string.Format("\nResult: {0}", resp.Result));
                    if (null != doc)
                        UpdateOutput(doc.OuterXml);
                }
            }
            catch (Exception ex)
            {
                //a connection the router dropped, e.g. after a reboot, fails here
                UpdateOutput(string.Format("\nError: {0}", ex.Message));
            }
        }

        /// <summary>
        /// SelectionChanged can fire while the XAML is still loading, before SendButton is
        /// assigned, hence the null check.
        /// </summary>
        private void RequestSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //set focus to the send button after a selection
            if (null != SendButton)
             SendButton.Focus();
        }

        /// <summary>
        /// Filters keystrokes in the octet boxes. A dot never enters the text but moves to the next
        /// box, wrapping from the fourth box to the first, and any input that does not parse as an
        /// integer is swallowed.
        /// </summary>
        private void addr_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox tb = sender as TextBox;

            switch (e.Text)
            {
                case ".":
                    if (ipAddr_octet_4.IsFocused)
                        ipAddr_octet_1.Focus();
                    else
                        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));            
                    e.Handled = true;
                    return;
            }

            int i;

            if (!int.TryParse(e.Text, out i))
                e.Handled = true;
        }

        /// <summary>
        /// Example: typing "256" replaces the text with "255". That assignment re-enters this
        /// handler, which sees three characters and moves focus on, so the Focus call that follows
        /// brings focus back with the text selected for retyping. Any three-digit value up to 255
        /// moves straight to the next box, and empty or non-numeric text is ignored.
        /// </summary>
        private void addr_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            int i;

            if (!int.TryParse(tb.Text, out i))
                return;
            
            if (255 < int.Parse(tb.Text))
            {
                //change it
                tb.Text = "255";
                tb.SelectAll();
                tb.Focus();
            }
            else if (3 == tb.Text.Length)
            {
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Backspace at the start of a box steps back to the previous box and puts the caret after
        /// its last character, so further backspaces keep deleting across boxes. Return moves focus
        /// forward.
        /// </summary>
        private void addr_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox tb = sender as TextBox;

            switch (e.Key)
            {
                case Key.Back:
                    if (0 == tb.CaretIndex)
                    {
                        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                        TextBox tmp = FocusManager.GetFocusedElement(this) as TextBox;
                        if (null != tmp)
                            tmp.CaretIndex = tmp.Text.Length;
                    }
                    break;

                case Key.Return:
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    break;
            }
        }
    }

}
