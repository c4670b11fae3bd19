/*
 * Holds the data model behind the station editor and device dialog. StationEntry converts between
 * a station and a "name;frequency" text line, and StationEntries keeps a bindable list of them
 * that loads from and saves to settings string collections or text streams. On every change,
 * StationEntries re-tells each entry its owner and index. StationEntryValidationRule checks names
 * and frequencies and records the outcome in each entry's IsValid, which the list combines with a
 * 100-entry limit. PortInfo lists serial ports and remembers the chosen one in settings, while
 * KRT2Status holds device values that raise change notifications for binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using KRT2Manager.Properties;

namespace KRT2Manager.Data {
    #region VersionInformation
    public class VersionInformation {
        public VersionInformation() {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            AssemblyName myAssemblyName = myAssembly.GetName();

            VersionText = "Version " + myAssemblyName.Version;

            object[] cAttributes = myAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            CopyrightText = (cAttributes[0] as AssemblyCopyrightAttribute).Copyright;

            cAttributes = myAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            CompanyText = (cAttributes[0] as AssemblyCompanyAttribute).Company;
        }

        public string VersionText { get; set; }

        public string CopyrightText { get; set; }

        public string CompanyText { get; set; }
    }
    #endregion
    #region StationEntry
    public class StationEntry : INotifyPropertyChanged {
        #region Implementation
        public StationEntry(string station, double freq) {
            // Every constructor starts an entry as valid; only StationEntryValidationRule sets
            // IsValid to false.
            IsValid = true;
            Station = station;
            Frequency = freq;
        }

        public StationEntry(StationEntry source) {
            IsValid = true;
            Station = source.Station;
            Frequency = source.Frequency;
        }

        public StationEntry(string source) {
            IsValid = true;
            Parse(source);
        }

        /// <summary>
        /// Set by StationEntries whenever its collection changes, so Index can be computed on
        /// demand.
        /// </summary>
        public IList<StationEntry> Owner { get; set; }

        public string Station { get; set; }

        public double Frequency { get; set; }

        public bool IsValid { get; set; }

        [NonSerialized]
        private PropertyChangedEventHandler propertyChangedHandler;

        /// <summary>
        /// this is a 0-based index, -1 when the entry has no owner
        /// </summary>
        public int Index {
            get {
                if(Owner == null)
                    return -1;

                // StationEntry does not override Equals, so IndexOf matches this exact instance;
                // each read scans the list.
                return Owner.IndexOf(this);
            }
        }
        #endregion

        public override string ToString() {
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled again; for example, a"b becomes a\"b.
            string station = Station.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // en-US keeps '.' as the decimal mark whatever the user's culture. N3 pads to three
            // decimals, so ("TWR", 122.1) gives "TWR;122.100".
            return String.Format(new CultureInfo("en-US"), "{0};{1,-7:N3}", station, Frequency);
        }

        public string Name {
            // Unlike ToString, this uses the current culture and Double's default format, so 122.1
            // shows as "TWR 122.1" and may use a comma elsewhere.
            get { return Station + " " + Frequency.ToString(); }
        }

        public void Parse(string source) {
            if(source == null || source.Trim().Length == 0)
                throw new StationEntryParseException("Empty input string");

            // The last ';' is used, so a ';' inside the name stays in the name. With no ';' at
            // all, sep is -1 and the whole line is parsed as the frequency; for "123" this
            // succeeds, then Substring(0, -1) throws, which is reported as a station format error.
            int sep = source.LastIndexOf(@";");

            string strFreq = source.Substring(sep + 1);
            try {
                // Default NumberStyles allow leading and trailing white space, so the padding
                // written by ToString parses back. Frequency is already overwritten if the station
                // part fails below.
                Frequency = Double.Parse(strFreq, new CultureInfo("en-US"));
            }
            catch(Exception e) {
                throw new StationEntryParseException("Frequency format invalid: " + e.Message);
            }

            try {
                string strStation = source.Substring(0, sep);
                // Undoes the escaping from ToString, then trims surrounding spaces, so a name made
                // only of spaces ends up empty and is rejected.
                Station = strStation.Replace("\\\"", "\"").Replace("\\\\", "\\").Trim();
            }
            catch(Exception e) {
                throw new StationEntryParseException("Station format invalid: " + e.Message);
            }
            if(Station.Length == 0)
                throw new StationEntryParseException("Station empty");
            }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// The handler is kept in a private field so NotfyIndexChanged can raise the event
        /// directly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged {
            add { propertyChangedHandler += value; }
            remove { propertyChangedHandler -= value; }
        }

        /// <summary>
        /// Only "Index" is ever announced; changes to Station or Frequency raise no notification
        /// from this class.
        /// </summary>
        public void NotfyIndexChanged() {
            if(propertyChangedHandler != null)
                propertyChangedHandler(this, new PropertyChangedEventArgs("Index"));
        }

        #endregion
    }
    public class StationEntryParseException : Exception {
        public StationEntryParseException(string cause) : base(cause) {
        }
    }
    #endregion
    #region StationEntries
    public class StationEntries : ObservableCollection<StationEntry> {
        #region Implementation
        public bool IsValid {
            get {
                bool valid = true;
                foreach(StationEntry entry in this) {
                    if(!entry.IsValid)
                        valid = false;
                }
                // True for an empty list. False if any entry failed validation or the list holds
                // more than 100 entries, the number of slots the device transfers.
                return valid && !(Count > 100);
            }
        }

        public StationEntries() {
            // Both constructors subscribe, so ownership and index updates hold however the list
            // was created.
            CollectionChanged += StationEntries_CollectionChanged;
        }

        public StationEntries(IList source) {
            CollectionChanged += StationEntries_CollectionChanged;
            CopyFrom(source);
        }

        /// <summary>
        /// An insert or removal shifts the positions of other entries, so every entry gets its
        /// Owner set again and an Index notification, not just the changed one.
        /// </summary>
        private void StationEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            foreach(StationEntry entry in this) {
                entry.Owner = this;
                entry.NotfyIndexChanged();
            }
        }

        /// <summary>
        /// A null source leaves the list empty. A line that fails to parse throws
        /// StationEntryParseException, leaving the earlier lines loaded.
        /// </summary>
        public void LoadFromList(StringCollection source) {
            Clear();
            if(source == null)
                return;

            foreach(string strItem in source) {
                Add(new StationEntry(strItem));
            }
        }

        public StringCollection SaveToList() {
            var result = new StringCollection();
            result.Clear();
            foreach(StationEntry entry in this) {
                result.Add(entry.ToString());
            }
            return result;
        }

        public void LoadFromStream(TextReader reader) {
            Clear();
            string strItem;
            int line = 0;
            // Every line must parse: a bad or blank line raises StationEntriesParseException with
            // its 1-based line number, leaving the lines before it loaded.
            while((strItem = reader.ReadLine()) != null) {
                line++;
                try {
                    Add(new StationEntry(strItem));
                }
                catch(StationEntryParseException e) {
                    throw new StationEntriesParseException(e.Message, line);
                }
            }
            }

        /// <summary>
        /// Writes one ToString line per entry, the same format that LoadFromStream parses back.
        /// </summary>
        public void SaveToStream(TextWriter writer) {
            foreach(var entry in this) {
                writer.WriteLine(entry.ToString());
            }
        }

        /// <summary>
        /// Copies each item into a new StationEntry, so source items keep their own Owner, and the
        /// copies start valid again. Every item in source must be a StationEntry or the foreach
        /// cast throws.
        /// </summary>
        public void CopyFrom(IList source) {
            Clear();
            foreach(StationEntry entry in source) {
                Add(new StationEntry(entry));
            }
        }

        #endregion
    }
        #endregion
    #region StationDnDEntries
    public class StationDnDEntries : List<StationEntry> {
        public StationDnDEntries() {
        }

        /// <summary>
        /// Collects the grid's selected entries in list order, not in the order they were selected.
        /// </summary>
        public StationDnDEntries(DataGrid grid, StationEntries stationList) {
            foreach(StationEntry entry in stationList) {
                if(grid.SelectedItems.Contains(entry))
                    Add(entry);
                }
        }

        /// <summary>
        /// Gives "--" for nothing, the entry's Name for one entry, and for example "3 Stations" for
        /// three.
        /// </summary>
        public string PopupDescription {
            get {
                if(Count == 0)
                    return "--";

                if(Count == 1)
                    return this[0].Name;

                else
                    return String.Format("{0} Stations", Count);
            }
        }
        }
    #endregion
    #region StationEntriesParseException
    public class StationEntriesParseException : Exception {
        private readonly int line;

        public int Line {
            get { return line; }
        }

        public StationEntriesParseException(string cause, int ln) : base(cause) {
            line = ln;
        }

        public override string Message {
            get { return String.Format("Line: {0,-4} - {1}", Line, base.Message); }
        }
    }
    #endregion
    #region StationEntryValidationRule
    public class StationEntryValidationRule : ValidationRule {
        /// <summary>
        /// value must be a BindingGroup. Each entry is marked invalid first and set back to valid
        /// only after passing every check. The first failing entry ends the loop, so later entries
        /// keep their earlier IsValid.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var list = (value as BindingGroup).Items;
            foreach(StationEntry entry in list) {
                entry.IsValid = false;

                string str = entry.Station;
                if(str.Length > 8)
                    return new ValidationResult(false, "Station names must not be longer than 8 characters!");
                bool isValid = true;
                // Allows only code points 32 to 127, so every character fits in one byte when the
                // name is sent to the device.
                for(int i = 0; i < str.Length; i++)
                    if(str[i] < ' ' || str[i] > 127)
                        isValid = false;
                if(!isValid)
                    return new ValidationResult(false, "Invalid character in station name!");

                double dFreq = entry.Frequency;

                if (dFreq > 136.98 || dFreq < 118.0)
                    return new ValidationResult(false, "Frequency has to be in the range of 118.000 - 136.980 MHz!");
                else {
                    // Takes the two kHz digits below 100 kHz, and the + 0.5 absorbs binary
                    // rounding error. For example, 118.025 gives 1180.25 - 1180 = 0.25, times 100
                    // plus 0.5, which is 25 and accepted. 118.020 gives 20 and 118.045 gives 45,
                    // and both are rejected. 118.012 gives 12, which is not a multiple of 5 and is
                    // rejected.
                    int iFreqE3 = (int)((dFreq * 10 - (int)(dFreq * 10)) * 100 + 0.5);
                    if((iFreqE3 % 5 != 0) || (iFreqE3 == 45 || iFreqE3 == 95 || iFreqE3 == 70 || iFreqE3 == 20))
                        return new ValidationResult(false, "Frequency is invalid (kHz value)!");
                }
                entry.IsValid = true;
            }
            return new ValidationResult(true, null);
        }
    }
    #endregion
    #region ErrorsToMessageConverter
    public class ErrorsToMessageConverter : IValueConverter {
        /// <summary>
        /// Joins the non-null error contents one per line; any value that is not a ValidationError
        /// collection gives an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var result = new StringBuilder();
            var errors = value as ReadOnlyCollection<ValidationError>;
            if(errors != null) {
                foreach(var validationError in errors.Where(e => e.ErrorContent != null)) {
                    result.AppendLine(validationError.ErrorContent.ToString());
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Only Convert is usable; binding back through this converter throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
    #endregion
    #region PortInfo
    public class PortInfo {
        private int selectedPort;

        public ObservableCollection<string> AvailablePorts { get; set; }

        public int SelectedPort {
            get { return selectedPort; }
            // Any value other than the current one must index into AvailablePorts, because the
            // setter stores that port's name as the last used port.
            set
            {
                if(value != selectedPort) {
                    selectedPort = value;
                    Settings.Default.LastPort = AvailablePorts[SelectedPort];
                    }
                }
            }

        public PortInfo() {
            try {
                AvailablePorts = new ObservableCollection<string>();
                string[] ports = SerialPort.GetPortNames();
                foreach(string port in ports)
                    AvailablePorts.Add(port);

                string lastPort = Settings.Default.LastPort;
                int index = AvailablePorts.IndexOf(lastPort);
                // Restores the port saved by name. A single available port is picked instead, and
                // otherwise selectedPort keeps its initial 0, even when the list is empty.
                if(index >= 0)
                    SelectedPort = index;
                else if(AvailablePorts.Count == 1)
                    SelectedPort = 0;
            }
            catch(Exception e) {
                // A failure here is only shown to the user; the port list may then be partly
                // filled.
                MessageBox.Show("Exception: " + e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
    #endregion
    #region KRT2Status
    /// <summary>
    /// Each setter raises PropertyChanged only when the value really changes. StatusColor holds a
    /// color name such as "red" or "green", and Progress runs from 0 to 100.
    /// </summary>
    public class KRT2Status : INotifyPropertyChanged {
        private string status;

        public string Status {
            get { return status; }
            set
            {
                if(value != status) {
                    status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }

        private string statusColor;

        public string StatusColor
        {
            get { return statusColor; }
            set
            {
                if (value != statusColor)
                {
                    statusColor = value;
                    NotifyPropertyChanged("StatusColor");
                }
            }
        }

        private int progress;

        public int Progress
        {
            get { return progress; }
            set
            {
                if (value != progress)
                {
                    progress = value;
                    NotifyPropertyChanged("Progress");
                }
            }
        }

        private string deviceType;

        public string DeviceType
        {
            get { return deviceType; }
            set
            {
                if (value != deviceType)
                {
                    deviceType = value;
                    NotifyPropertyChanged("DeviceType");
                }
            }
        }

        private string year;

        public string Year
        {
            get { return year; }
            set
            {
                if (value != year)
                {
                    year = value;
                    NotifyPropertyChanged("Year");
                }
            }
        }

        private string hardware;

        public string Hardware
        {
            get { return hardware; }
            set
            {
                if (value != hardware)
                {
                    hardware = value;
                    NotifyPropertyChanged("Hardware");
                }
            }
        }

        private string serialNr;

        public string SerialNr
        {
            get { return serialNr; }
            set
            {
                if (value != serialNr)
                {
                    serialNr = value;
                    NotifyPropertyChanged("SerialNr");
                }
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName) {
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    #endregion
}
