/*
 * Lets the user view and edit the router's outbound filter table, then turns the edits into var
 * lines that Request.AskUser returns as the request body. The constructor starts a background load
 * over the shared stream. It first asks for the table size and global settings, then for five
 * fields of each slot, and adds live rules on the UI thread. Edit, Delete and Add change entries
 * of m_FilterCollection and mark them Changed. Save writes only changed rules, plus the globals if
 * they were touched, into ResponseText and closes with DialogResult true.
 */
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using System;
using System.Collections.ObjectModel;

namespace RouterControl
{
    /// <summary>
    /// Interaction logic for OutboundFilters.xaml
    /// </summary>
    public partial class OutboundFilters : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the live rules read from the router and those added, including deleted ones with
        /// Used set to 0; Save walks this list, so a deleted rule stays here and is sent with Used 0
        /// unless a new rule takes its slot.
        /// </summary>
        private ObservableCollection<FilterData> m_FilterCollection = new ObservableCollection<FilterData>();

        /// <summary>
        /// Each read builds a new collection of only the rules with Used 1, so the view picks up
        /// added or deleted rules only after a FilterCollection change is raised, as the loader,
        /// Add and Delete do.
        /// </summary>
        public ObservableCollection<FilterData> FilterCollection
        {
            get { return new ObservableCollection<FilterData>(m_FilterCollection.Where(q => q.Used == 1)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Each Send on this stream is followed by reading its Response, so replies pair with
        /// queries in order.
        /// </summary>
        private NetworkStream m_Stream = null;

        /// <summary>
        /// Empty until Save fills it; Request.AskUser reads it through ResponseText once ShowDialog
        /// returns true.
        /// </summary>
        private string m_Results = string.Empty;

        /// <summary>
        /// Slot count from the router; new rules get Index values from 0 to this minus 1. It stays
        /// 0 if the first reply fails, and Add then reports the table full.
        /// </summary>
        private Int16 m_FilterCount;

        /// <summary>
        /// Rule picked by the last Edit; it is written only while AddButton shows Save.
        /// </summary>
        private FilterData m_EditFilter;

        /// <summary>
        /// Each slot is five consecutive vars in the order used, enabled, protocol, start port, end
        /// port; the request names and the reply node indexes both rely on this order.
        /// </summary>
        private const UInt16 FILTER_FIELDS = 5;

        private bool globalEnabled;
        public bool GlobalEnabled
        {
            get { return globalEnabled; }
            set { globalEnabled = value; RaisePropertyChanged("GlobalEnabled"); }
        }

        private Int16 globalAction;
        public Int16 GlobalAction
        {
            get { return globalAction; }
            set { globalAction = value; RaisePropertyChanged("GlobalAction"); }
        }

        public string ResponseText { get { return m_Results; } }

        /// <summary>
        /// One slot of the router's rule table: Index is the slot number, Used 1 marks a live rule
        /// and 0 a free one, and Changed marks the slot to be written on Save. Every setter except
        /// Index raises PropertyChanged, so bound rows follow in-place edits.
        /// </summary>
        public class FilterData : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void RaisePropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            public Int16 Index { get; set; }
            private bool changed;
            public bool Changed
            {
                get { return changed; }
                set { changed = value; RaisePropertyChanged("Changed"); }
            }
            private Int16 used;
            public Int16 Used
            {
                get { return used; }
                set { used = value; RaisePropertyChanged("Used"); }
            }
            private bool enabled;
            public bool Enabled
            {
                get { return enabled; }
                set { enabled = value; RaisePropertyChanged("Enabled"); }
            }
            private Int16 protocol;
            public Int16 Protocol
            {
                get { return protocol; }
                set { protocol = value; RaisePropertyChanged("Protocol"); }
            }
            private UInt16 portStart;
            public UInt16 PortStart
            {
                get { return portStart; }
                set { portStart = value; RaisePropertyChanged("PortStart"); }
            }
            private UInt16 portEnd;
            public UInt16 PortEnd
            {
                get { return portEnd; }
                set { portEnd = value; RaisePropertyChanged("PortEnd"); }
            }
        }

        /// <summary>
        /// Returns before any rules arrive. The worker loads them while Loading is enabled, and the
        /// completed handler clears Loading whether or not the load succeeded.
        /// </summary>
        public OutboundFilters(NetworkStream stream)
        {
            InitializeComponent();
            this.Owner = System.Windows.Application.Current.MainWindow;

            m_Stream = stream;
            CloseButton.Focus();

            Loading.IsEnabled = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += GetRules;
            worker.RunWorkerCompleted += (e,q) => {
                Loading.IsEnabled = false;
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs off the UI thread, so it sets properties from that thread; rules are added on the UI
        /// thread. Any send, receive or parse failure just stops loading and leaves whatever rules
        /// were read so far.
        /// </summary>
        private void GetRules(object sender, DoWorkEventArgs e)
        {
            //First get the size of the table
            Request req = new Request(Command.Get,OpCode.Config,"filterCount","filtersEnabled","filtersAction");
            if (!req.Send(m_Stream))
                return;

            XmlDocument resDoc = null;
            if (req != null)
            {
                Response res = new Response(m_Stream);
                resDoc = res.getDoc();

                if(null == resDoc)
                    return;
            }
            try
            {            

                var nodes = resDoc.GetElementsByTagName("Var");
                // The reply's Var nodes follow the requested names, so nodes 0, 1 and 2 are
                // filterCount, filtersEnabled and filtersAction; Boolean.Parse accepts only true
                // or false text.
                m_FilterCount = Int16.Parse(nodes[0].InnerText);

                GlobalEnabled = Boolean.Parse(nodes[1].InnerText);
                GlobalAction = Int16.Parse(nodes[2].InnerText);

                // Example: a count of 3 gives 15 names, with rule 2's fields at indexes 10 to 14.
                String[] variables = new String[m_FilterCount * FILTER_FIELDS];
                Int16 i = 0;
                for (; i < m_FilterCount; i++)
                {
                    variables[(i * FILTER_FIELDS) + 0] = String.Format("filterRule[{0}].used", i);
                    variables[(i * FILTER_FIELDS) + 1] = String.Format("filterRule[{0}].enabled", i);
                    variables[(i * FILTER_FIELDS) + 2] = String.Format("filterRule[{0}].protocol", i);
                    variables[(i * FILTER_FIELDS) + 3] = String.Format("filterRule[{0}].dest_port_start", i);
                    variables[(i * FILTER_FIELDS) + 4] = String.Format("filterRule[{0}].dest_port_end", i);
                }

                //Get the array data
                req = new Request(Command.Get, OpCode.Config, variables);
                if (!req.Send(m_Stream))   // do the work
                    return;


                resDoc = null;
                if (req != null)
                {
                    Response res = new Response(m_Stream);
                    resDoc = res.getDoc();
                }

                nodes = resDoc.GetElementsByTagName("Var");

                // Field k of rule i is node i*5+k, so rule 2's protocol is node 12. Slots whose
                // used value is not 1 never enter the collection.
                for (i = 0; i < m_FilterCount; i++)
                {
                    Int16 used = Int16.Parse(nodes[(i * FILTER_FIELDS) + 0].InnerText);

                    if (used == 1)
                    {
                        FilterData newFilter = new FilterData()
                        {
                            Index = i,
                            Used = used,
                            Enabled = Boolean.Parse(nodes[(i * FILTER_FIELDS) + 1].InnerText),
                            Protocol = Int16.Parse(nodes[(i * FILTER_FIELDS) + 2].InnerText),
                            PortStart = UInt16.Parse(nodes[(i * FILTER_FIELDS) + 3].InnerText),
                            PortEnd = UInt16.Parse(nodes[(i * FILTER_FIELDS) + 4].InnerText)
                        };
                        // Added and raised on the UI thread, which reads the collection, so the view
                        // shows rows as they arrive.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            m_FilterCollection.Add(newFilter);
                            RaisePropertyChanged("FilterCollection");
                        }));
                    }
                }
            }
            catch(Exception){}
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult makes ShowDialog return false, so Request.Send sends nothing
            // and the edits are dropped.
            this.DialogResult = false;
            this.Close();
            return;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {

            // With nothing changed the text stays empty, yet DialogResult is still true, so a
            // request with an empty body is sent.
            StringBuilder b = new StringBuilder();
            // Set by ticking or unticking filtering and by the default action combo.
            if (globalChanged)
            {
                b.AppendFormat("<var name=\"filtersEnabled\">{0}</var>\n", globalEnabled);
                b.AppendFormat("<var name=\"filtersAction\">{0}</var>\n",globalAction);
            }

            foreach (FilterData rule in m_FilterCollection)
            {
                if (!rule.Changed)
                    continue;

                // Bools print as True or False. Example: a deleted slot 3 gives used 0, enabled
                // False, its old protocol, and both ports 0.
                b.AppendFormat("<var name=\"filterRule[{0}].used\">{1}</var>\n",rule.Index,rule.Used);
                b.AppendFormat("<var name=\"filterRule[{0}].enabled\">{1}</var>\n", rule.Index, rule.Enabled);
                b.AppendFormat("<var name=\"filterRule[{0}].protocol\">{1}</var>\n", rule.Index, rule.Protocol);
                b.AppendFormat("<var name=\"filterRule[{0}].dest_port_start\">{1}</var>\n", rule.Index, rule.PortStart);
                b.AppendFormat("<var name=\"filterRule[{0}].dest_port_end\">{1}</var>\n", rule.Index, rule.PortEnd);
            }
            m_Results = b.ToString();
            this.DialogResult = true;
        }

        private void Protocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            return;
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // AddButton_Click compares against this exact text to choose editing over adding.
            AddButton.Content = "Save";

            FilterData q = (sender as FrameworkElement).DataContext as FilterData;
            m_EditFilter = q;

            EnabledCB.IsChecked = q.Enabled;

            // Other codes leave the previous selection. This mapping must agree with the
            // ComboBoxItem Tags, which AddButton_Click parses back into Protocol.
            switch (q.Protocol)
            {
                case 6:
                    Protocol.SelectedIndex = 0;
                    break;
                case 0x11:
                    Protocol.SelectedIndex = 1;
                    break;
            }
            StartPort.Text = String.Format("{0}", q.PortStart);
            EndPort.Text = String.Format("{0}", q.PortEnd);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            FilterData q = (sender as FrameworkElement).DataContext as FilterData;
            // Clearing first returns AddButton to Add, so a pending edit cannot later write into
            // the rule being deleted.
            ClearButton_Click(sender, e);

            // The rule stays in m_FilterCollection, so Save sends used 0 and zero ports for its
            // slot; Protocol is left unchanged.
            q.Used = 0;
            q.Changed = true;
            q.Enabled = false;
            q.PortStart = 0;
            q.PortEnd = 0;

            RaisePropertyChanged("FilterCollection");
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            UInt16 startPort = 0;
            UInt16 endPort = 0;
            // UInt16 holds ports 0 to 65535; negative or non-numeric text is rejected before
            // anything changes.
            if (!UInt16.TryParse(StartPort.Text, out startPort) ||
                !UInt16.TryParse(EndPort.Text, out endPort))
            {
                System.Windows.MessageBox.Show("Invalid Entry");
                return;
            }

            // Edits the rule in place. Its own PropertyChanged updates the row, so no
            // FilterCollection change is raised here.
            if (AddButton.Content.ToString() == "Save")
            {
                // The rule whose Edit button was pressed.
                FilterData myFilter = m_EditFilter;
                myFilter.Enabled = EnabledCB.IsChecked.Value;
                myFilter.Protocol = Int16.Parse((Protocol.SelectedItem as ComboBoxItem).Tag.ToString());
                myFilter.PortStart = UInt16.Parse(StartPort.Text);
                myFilter.PortEnd = UInt16.Parse(EndPort.Text);
                ClearButton_Click(sender, e);
                myFilter.Changed = true;
            }
            else
            {
                // Each new rule takes the highest slot below filterCount that holds no live rule,
                // and is inserted at the front; a deleted rule in that slot is dropped, as the new
                // rule overwrites it. When every slot is live the table is reported full.
                Int16 newInx = (Int16)(m_FilterCount - 1);
                // Example: with filterCount 4 and live rules in slots 3 and 2, the loop stops at
                // 1. With a count of 0, as after a failed load, it starts at -1 and reports the
                // table full.
                while (newInx >= 0 && m_FilterCollection.Any(f => f.Index == newInx && 1 == f.Used))
                    newInx--;
                if (newInx < 0)
                {
                    System.Windows.MessageBox.Show("Table is full");
                    return;
                }
                // FirstOrDefault gives null when no rule has this index, and removing null just
                // returns false.
                m_FilterCollection.Remove(m_FilterCollection.FirstOrDefault(f => f.Index == newInx));

                FilterData q = new FilterData()
                {
                    Index = newInx,
                    Enabled = EnabledCB.IsChecked.Value,
                    Protocol = Int16.Parse((Protocol.SelectedItem as ComboBoxItem).Tag.ToString()),
                    PortStart = startPort,
                    PortEnd = endPort,
                    Changed = true,
                    Used = 1
                };
                // Inserted at the front, so the newest rule heads the list.
                m_FilterCollection.Insert(0, q);
                ClearButton_Click(sender, e);

                RaisePropertyChanged("FilterCollection");           
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves edit mode. m_EditFilter keeps its old rule but is not written again until the
            // next Edit.
            EnabledCB.IsChecked = false;
            Protocol.SelectedIndex = 0;
            StartPort.Text = String.Empty;
            EndPort.Text = String.Empty;

            AddButton.Content = "Add";
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Marks the row's rule for Save; it does not set Enabled itself.
            FilterData q = (sender as FrameworkElement).DataContext as FilterData;
            q.Changed = true;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            globalChanged = true;
        }

        /// <summary>
        /// Never reset, so once either global control fires, Save sends both global values.
        /// </summary>
        private bool globalChanged = false;
        private void GlobalAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            globalChanged = true;
        }
    }
}
