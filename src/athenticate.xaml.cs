/*
 * Logs the user in to the router over the already open stream. The constructor asks for device
 * info and keeps its Salt and HWAddr values, the latter prefilled as the password. The login
 * button sends a salted MD5 digest of the entered password and closes the dialog with the router's
 * verdict.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Windows.Threading;

namespace RouterControl
{
    /// <summary>
    /// Interaction logic for athenticate.xaml
    /// </summary>
    public partial class Athenticate : Window
    {
        private string m_salt;
        private string m_password;
        private NetworkStream m_stream;

        public Athenticate(NetworkStream stream)
        {
            m_stream = stream;
            Request req = new Request(Command.Get, OpCode.Info);
            if (!req.Send(stream))
                return;

            Response resp = new Response(stream);
            XmlDocument doc = resp.getDoc();
            
            XmlNodeList nl = doc.GetElementsByTagName("Salt");
            m_salt = nl[0].InnerText;
            
            nl = doc.GetElementsByTagName("HWAddr");
            m_password = nl[0].InnerText;

            //strip 6 chars from front.
            m_password = m_password.Substring(6);
                       
            InitializeComponent();

            LoginButton.Focus();            
            PasswordTextBox.Text = m_password;
            Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Joins salt and password, pads with 0x01 characters up to 64 characters, hashes the ASCII
        /// bytes with MD5, and prefixes the lowercase hex digest with the salt. Example: salt "ab"
        /// and password "cd" hash "abcd" plus 60 padding characters and yield "ab" followed by 32
        /// hex digits. Joined input of 64 or more characters gets no padding.
        /// </summary>
        private string CreateHash(string salt, string password)
        {
            StringBuilder sb = new StringBuilder(salt);
            sb.Append(password);
            sb.Append('\x01', System.Math.Max(0, 64 - sb.Length));
           
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(sb.ToString()));
            sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }

            sb.Insert(0, salt);
            return sb.ToString();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            m_password = PasswordTextBox.Text;

            string hash = CreateHash(m_salt, m_password);

            Request req = new Request(Command.Auth, OpCode.None, hash);

            if (!req.Send(m_stream))
                return;

            Response resp = new Response(m_stream);


            // The DialogResult set here closes the dialog and becomes the ShowDialog value that
            // MainWindow turns into its success or failure message.
            if (ResultCode.OK == resp.Result)
                this.DialogResult = true;
            else
                this.DialogResult = false;
        }
    }
}
