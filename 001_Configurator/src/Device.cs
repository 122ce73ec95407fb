/*
 * Holds one device's connection and register settings as bindable properties and opens DataFeeder
 * sessions from them. Every setter stores a value only when it differs from the current one and
 * then raises PropertyChanged with the property name, so bound views refresh only on real changes.
 * OpenFeeder and OpenFeederEnableEeprom read the port, address, timeout, Delay, Retry, RetryDelay
 * and ConnectionProtocol at call time and return either an initialised feeder or null, and
 * CloseFeeder releases it. LoadSettings looks for its file in the project file's folder, so
 * projectFileName must be set first, which the constructor does. CloseViews has views to close
 * only after InitViews has supplied them.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using Configurator.Annotations;
using DataFeeder;
using static DataFeeder.DataFeeder;
using ElneVik;

namespace Configurator
{
    /// <summary>
    ///     Viewmodel, но используется как для хранения данных, так и для model.xml
    ///     Валидность ограничена
    /// </summary>
    public class Device : IDevice, INotifyPropertyChanged
    {
        /// <summary>
        /// Serial address passed to both EnableEepromWrite and Init.
        /// </summary>
        private int _address;
        /// <summary>
        /// Backs timeout, which is the value the feeder calls receive; _timeOut below backs
        /// TimeOut, a separate value with its own default of 200 that this class never passes to
        /// DataFeeder.
        /// </summary>
        private int _timeout;
        private bool _version3;
        private bool _isMobile;
        private string _apName;
        private string _password;
        private Port _port;
        private IFVC _mcSelviro;
        private string _name;
        private string _comment;
        private bool _isWork;
        private int _timeOut = 200;
        /// <summary>
        /// Retry, RetryDelay and Delay are forwarded to DataFeeder.Init; these initial values apply
        /// until a setter overwrites them.
        /// </summary>
        private int _retry = 1;
        private int _retryDelay = 50;
        private int _delay = 5;
        private int _checkTimeOut = 500;

        /// <summary>
        /// With no argument the project path falls back to Program.projectFileName. It is stored
        /// through the property, but no handler can be attached yet, so no event is observed.
        /// </summary>
        public Device(string fileName = null)
        {
            if (fileName == null) fileName = Program.projectFileName;
            projectFileName = fileName;
        }

        /// <summary>
        /// Replaces settings with a new document loaded from file inside the project file's folder,
        /// e.g. projectFileName C:\work\p.cfg and file model.xml give C:\work\model.xml. If Load
        /// throws, settings has already been replaced by the new empty document.
        /// </summary>
        public void LoadSettings(string file)
        {
            settings = new XmlDocument();
            settings.Load(Path.GetDirectoryName(projectFileName) + @"\" + file);
        }

        /// <summary>
        /// On an online port, EnableEepromWrite runs first on a new instance, and a false result
        /// returns null. That same instance is then passed to OpenFeeder for Init. On an offline
        /// port no EEPROM call is made, and OpenFeeder itself returns null.
        /// </summary>
        public virtual DataFeeder.DataFeeder OpenFeederEnableEeprom()
        {
            var df = new DataFeeder.DataFeeder();
            if (!port.isOffline)
                if (!df.EnableEepromWrite(port.portname, port.baud, port.parity,
                    port.databits, port.stopbits, address, timeout))
                    return null;
            return OpenFeeder(df);
        }

        /// <summary>
        /// Reuses the supplied feeder or creates one, then initialises it from the current port and
        /// device settings. It returns the feeder only when the port is online and Init reports
        /// success, and null otherwise, so callers must check the result before use.
        /// </summary>
        public virtual DataFeeder.DataFeeder OpenFeeder(DataFeeder.DataFeeder d = null)
        {
            var fed = d == null ? new DataFeeder.DataFeeder() : d;
            if (!port.isOffline)
                if (fed.Init(port.portname, port.baud, port.parity,
                    port.databits, port.stopbits, address, timeout,
                    Delay, Retry, RetryDelay, ConnectionProtocol, false)) return fed;
            return null;
        }
        /// <summary>
        /// Accepts null, so the result of a failed OpenFeeder can be passed straight back.
        /// </summary>
        public virtual void CloseFeeder(DataFeeder.DataFeeder df)
        {
            df?.Uninit();
        }

        #region interface IDevice

        public int address
        {
            get { return _address; }
            set
            {
                // Every setter follows this pattern: an equal value returns early so no event
                // fires; otherwise the value is stored and PropertyChanged is raised, with the
                // name supplied by CallerMemberName.
                if (_address == value) return;
                _address = value;
                OnPropertyChanged();
            }
        }

        public int timeout
        {
            get { return _timeout; }
            set
            {
                if (_timeout == value) return;
                _timeout = value;
                OnPropertyChanged();
            }
        }

        public bool version3
        {
            get { return _version3; }
            set
            {
                if (_version3 == value) return;
                _version3 = value;
                OnPropertyChanged();
            }
        }

        public bool isMobile
        {
            get { return _isMobile; }
            set
            {
                if (_isMobile == value) return;
                _isMobile = value;
                OnPropertyChanged();
            }
        }

        public string ApName
        {
            get { return _apName; }
            set
            {
                // Strings compare ordinally, so a change in letter case alone counts as a change
                // and raises the event; two nulls count as equal.
                if (string.Equals(_apName, value, System.StringComparison.Ordinal)) return;
                _apName = value;
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (string.Equals(_password, value, System.StringComparison.Ordinal)) return;
                _password = value;
                OnPropertyChanged();
            }
        }

        public Port port
        {
            get { return _port; }
            set
            {
                // Equals(object, object) treats two nulls as equal and otherwise calls the Port
                // type's own Equals, which is reference equality unless Port overrides it.
                if (Equals(_port, value)) return;
                _port = value;
                OnPropertyChanged();
            }
        }

        public IFVC McSelviro
        {
            get { return _mcSelviro; }
            set
            {
                if (Equals(_mcSelviro, value)) return;
                _mcSelviro = value;
                OnPropertyChanged();
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (string.Equals(_name, value, System.StringComparison.Ordinal)) return;
                _name = value;
                OnPropertyChanged();
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                if (string.Equals(_comment, value, System.StringComparison.Ordinal)) return;
                _comment = value;
                OnPropertyChanged();
            }
        }

        public bool IsWork
        {
            get { return _isWork; }
            set
            {
                if (_isWork == value) return;
                _isWork = value;
                OnPropertyChanged();
            }
        }

        public int TimeOut
        {
            get { return _timeOut; }
            set
            {
                if (_timeOut == value) return;
                _timeOut = value;
                OnPropertyChanged();
            }
        }

        public int Retry
        {
            get { return _retry; }
            set
            {
                if (_retry == value) return;
                _retry = value;
                OnPropertyChanged();
            }
        }

        public int RetryDelay
        {
            get { return _retryDelay; }
            set
            {
                if (_retryDelay == value) return;
                _retryDelay = value;
                OnPropertyChanged();
            }
        }

        public int Delay
        {
            get { return _delay; }
            set
            {
                if (_delay == value) return;
                _delay = value;
                OnPropertyChanged();
            }
        }

        public int CheckTimeOut
        {
            get { return _checkTimeOut; }
            set
            {
                if (_checkTimeOut == value) return;
                _checkTimeOut = value;
                OnPropertyChanged();
            }
        }

        public int StartDelay
        {
            get { return _startDelay; }
            set
            {
                if (_startDelay == value) return;
                _startDelay = value;
                OnPropertyChanged();
            }
        }

        public int HoldingCount
        {
            get { return _holdingCount; }
            set
            {
                if (_holdingCount == value) return;
                _holdingCount = value;
                OnPropertyChanged();
            }
        }

        public int InputCount
        {
            get { return _inputCount; }
            set
            {
                if (_inputCount == value) return;
                _inputCount = value;
                OnPropertyChanged();
            }
        }

        public int MaxAddressRange
        {
            get { return _maxAddressRange; }
            set
            {
                if (_maxAddressRange == value) return;
                _maxAddressRange = value;
                OnPropertyChanged();
            }
        }

        public bool ReadSingle
        {
            get { return _readSingle; }
            set
            {
                if (_readSingle == value) return;
                _readSingle = value;
                OnPropertyChanged();
            }
        }

        public bool WriteSingle
        {
            get { return _writeSingle; }
            set
            {
                if (_writeSingle == value) return;
                _writeSingle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Passed to DataFeeder.Init as the protocol argument on each OpenFeeder call, so a change
        /// takes effect on the next open.
        /// </summary>
        public Protocol ConnectionProtocol
        {
            get { return _connectionProtocol; }
            set
            {
                if (_connectionProtocol == value) return;
                _connectionProtocol = value;
                OnPropertyChanged();
            }
        }

        public int ActiveSetup
        {
            get { return _activeSetup; }
            set
            {
                if (_activeSetup == value) return;
                _activeSetup = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region settings

        private int _startDelay;
        private int _holdingCount;
        private int _inputCount;
        private int _maxAddressRange;
        private bool _readSingle;
        private bool _writeSingle;
        private Protocol _connectionProtocol;
        private int _activeSetup;
        /// <summary>
        /// Public and null until LoadSettings runs; each LoadSettings call swaps in a new document
        /// rather than merging into the old one.
        /// </summary>
        public XmlDocument settings; //base data

        #endregion

        #region BindableProperties
        #region ProjectFileName
        private string _projectFileName;

        /// <summary>
        /// Only the directory part of this path is used, as the folder where LoadSettings looks for
        /// its file.
        /// </summary>
        public string projectFileName
        {
            get { return _projectFileName; }
            set
            {
                if (string.Equals(_projectFileName, value, System.StringComparison.Ordinal)) return;
                _projectFileName = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region Views
        private IView[] _views;

        /// <summary>
        /// Settable only through InitViews. The array is compared by reference, so a new array
        /// holding the same items still raises PropertyChanged.
        /// </summary>
        public IView[] Views
        {
            get { return _views; }
            private set
            {
                if (Equals(_views, value)) return;
                _views = value;
                OnPropertyChanged();
            }
        }

        private int _selectedViewIndex;

        /// <summary>
        /// Not range-checked against Views; any int is stored.
        /// </summary>
        public int SelectedViewIndex
        {
            get { return _selectedViewIndex; }
            set
            {
                if (_selectedViewIndex == value) return;
                _selectedViewIndex = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #endregion


        /// <summary>
        /// The disconnect runs first and waits at most 1000 ms. A timeout does not throw, and the
        /// views are closed anyway. A faulted disconnect surfaces as an exception here. It is
        /// written to the console so the views still get closed. McSelviro is not cleared afterwards.
        /// </summary>
        public void CloseViews()
        {
            if (McSelviro != null)
            {
                try
                {
                    McSelviro.Disconnect().Wait(1000);
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine(e);
                }
            }
            if (Views == null) return;
            foreach (var view in Views)
                view?.Close();
        }
        #region INotifyPropertyChanged implementation
        /// <summary>
        /// The only way to assign Views. It replaces the whole array and raises PropertyChanged for
        /// Views unless the same array instance is passed again.
        /// </summary>
        public void InitViews(IView[] views)
        {
            Views = views;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Handlers run synchronously on the thread that called the setter; with no subscribers
            // the null-conditional call does nothing, so the setter is a plain store.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
