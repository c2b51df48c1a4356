/*
 * Reports state changes of services to subscribers of one shared monitor, whose concrete type is
 * chosen by platform the first time it is read. On Windows a WMI event watcher pushes
 * modifications of service instances, and their properties are read and forwarded. On Linux a
 * timer runs the service status listing every ten seconds, parses the lines that pass the grep
 * filter and forwards only services whose state differs from the previous poll. Both paths end in
 * CallOnServiceStateChange, which logs the change and raises OnServiceStateChange; no event
 * arrives before Start.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

using System.ServiceProcess;
using System.Management;

namespace Ozeki
{
    /// <summary>
    /// ServiceBinary holds the executable path on Windows and an init script path on Linux.
    /// </summary>
    public class OzServiceStateArgs : EventArgs
    {
        public string ServiceName;
        public string ServiceBinary;
        public OzServiceState ServiceState;
    }

    public abstract class OzServiceMonitor
    {
        private static readonly object _sync = new object();
        private static OzServiceMonitor _instance = null;

        protected string LogSource = "ServiceMonitor";

        protected OzServiceMonitor()
        {
        }

        public virtual void Start()
        {

        }

        public virtual void Stop()
        {

        }

        public event EventHandler<OzServiceStateArgs> OnServiceStateChange;

        /// <summary>
        /// Drops changes that carry no service name. The handler is copied to a local before the
        /// null check, so an unsubscribe between check and call cannot leave it null. Handlers run
        /// with a null sender on the watcher's or the timer's thread; an exception in one of them
        /// stops the handlers after it and is only logged at Debug level.
        /// </summary>
        protected void CallOnServiceStateChange(string serviceName, string serviceBinary, OzServiceState serviceState)
        {
            if (string.IsNullOrEmpty(serviceName))
                return;

            OzLogger.Log(LogSource, LogLevel.Debug, "Service state change for service " + serviceName + ". " + serviceState.ToString());

            var callBack = OnServiceStateChange;
            if (callBack == null)
                return;

            try
            {
                callBack(null, new OzServiceStateArgs
                {
                    ServiceName = serviceName,
                    ServiceBinary = serviceBinary,
                    ServiceState = serviceState
                });
            }
            catch(Exception ex)
            {
                OzLogger.Log(LogSource, LogLevel.Debug, "Error while processing service state changed event " + serviceName + ". " + serviceState.ToString() + ". " + ex.Message);
            }
        }

        public static OzServiceMonitor Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_sync)
                    {
                        if (_instance == null)
                        {
                            SetInstance();
                        }
                    }
                }

                return _instance;
            }
        }

        private static void SetInstance()
        {
            //Check if we are running on Linux here:
            if(OzCommonOs.IsRunningOnLinux())
            {
                _instance = new OzServiceMonitorLinux();
            }
            else
            {
                _instance = new OzServiceMonitorWindows();
            }
        }
    }

    public class OzServiceMonitorLinux : OzServiceMonitor
    {
        /// <summary>
        /// _lastState maps each name to its state at the previous poll; null means no poll has run
        /// since Start.
        /// </summary>
        private Timer _watcher;
        private ManualResetEvent _manualEvent;
        private Dictionary<string, OzServiceState> _lastState;

        //Because our current timer implementation does not wait for the previous
        //to finish, this switch will prevent multiple calls:
        private bool _isWorking = false;

        /// <summary>
        /// Does nothing if already started. The timer fires at once and then every 10000 ms on
        /// thread-pool threads.
        /// </summary>
        public override void Start()
        {
            if (_watcher != null)
                return;

            _manualEvent = new ManualResetEvent(false);
            _watcher = new Timer(checkForServiceChanges, _manualEvent, 0, 10000);
        }

        /// <summary>
        /// Clearing _lastState makes the first poll after a later Start only record a baseline
        /// again.
        /// </summary>
        public override void Stop()
        {
            if (_watcher == null)
                return;

            //To signal the exit of the timer.
            _manualEvent.Set();
            _watcher.Dispose();
            _manualEvent.Dispose();
            _lastState = null;
            _manualEvent = null;
            _watcher = null;
            _isWorking = false;
        }

        private void checkForServiceChanges(object stateInfo)
        {
            // The flag is read and set without a lock; a tick that finds it set is skipped, not
            // queued.
            if (_isWorking)
                return;

            _isWorking = true;

            //If Linux, use one approach:
            var newLineSplitter = new string[] { Environment.NewLine };
            Dictionary<string, OzServiceState> currentState = new Dictionary<string, OzServiceState>();

            //Create lines:
            var serviceLines = OzLinuxServiceManager.RunBashCommand("service --status-all | grep -i \"ozeki\"").Split(newLineSplitter, StringSplitOptions.RemoveEmptyEntries);

            // Greedy matching takes the text inside the last bracket pair as the status and the
            // rest of the line as the name; for example " [ + ]  demo" gives status "+" and name
            // "demo" after trimming. Any status other than "+" or "-" becomes Undefined.
            Regex reg = new Regex(@"^.*\[(?<ServiceStatus>.*)\](?<ServiceName>.*)$");
            foreach (string serviceLine in serviceLines)
            {
                var match = reg.Match(serviceLine);
                if (match.Success)
                {
                    string serviceName = match.Groups["ServiceName"].Value.Trim();
                    string svcStatus = match.Groups["ServiceStatus"].Value.Trim();

                    //Process into Status enum:
                    var serviceState = OzServiceState.Undefined;
                    if (svcStatus == "+")
                        serviceState = OzServiceState.Running;
                    if (svcStatus == "-")
                        serviceState = OzServiceState.Stopped;

                    //Gluing to the state of the system:
                    if (currentState.ContainsKey(serviceName))
                        currentState.Remove(serviceName);

                    // A name listed twice keeps the state from its last line.
                    currentState.Add(serviceName, serviceState);
                }
            }

            //In case this is the first initialization of the service system:
            if (_lastState == null)
            {
                // On the first poll the baseline is the current map itself, so the comparison
                // below finds no differences and raises nothing.
                _lastState = currentState;
            }

            //We need to process the first initialization as well.

            //Now compare to last state:
            compareToLastStateAndRaiseEvent(currentState);
            //Finally, assign:
            _lastState = currentState;

            _isWorking = false;
        }

        /// <summary>
        /// Raises for every service that is new or whose state has changed since the last poll;
        /// services missing from the current poll are not reported.
        /// </summary>
        private void compareToLastStateAndRaiseEvent(Dictionary<string, OzServiceState> currentState)
        {
            // Stop may clear _lastState during a poll; the poll then finishes against its current map.
            var lastState = _lastState ?? currentState;
            foreach (var serviceEntry in currentState)
            {
                var serviceName = serviceEntry.Key;
                var svcState = serviceEntry.Value;

                if (!lastState.ContainsKey(serviceName))
                {
                    raiseEvent(serviceEntry);
                }
                else
                {
                    if (lastState[serviceName] != svcState)
                    {
                        raiseEvent(serviceEntry);

                    }
                }
            }
        }

        private void raiseEvent(KeyValuePair<string, OzServiceState> serviceEntry)
        {
            OzWindowsService svcDescriptor;
            // Raised only when OzServiceManager.Instance.TryGetService knows the name. The name
            // passed on comes from its result, and the binary is an init script path built from
            // the name in the listing.
            if (!OzServiceManager.Instance.TryGetService(serviceEntry.Key, out svcDescriptor))
                return;

            CallOnServiceStateChange(svcDescriptor.ServiceName, @"/etc/init.d/" + serviceEntry.Key, serviceEntry.Value);
        }
    }

    class OzServiceMonitorWindows : OzServiceMonitor
    {
        /// <summary>
        /// Set by Start and read by Stop, so Stop has to come after Start.
        /// </summary>
        private static ManagementEventWatcher watcher;

        public override void Start()
        {
            EventQuery q = new EventQuery();
            // WITHIN 2 makes WMI check Win32_Service instances for changes every two seconds. Any
            // property change raises an event, so the same state may be reported more than once.
            q.QueryString = "SELECT * FROM __InstanceModificationEvent within 2 WHERE targetinstance isa 'Win32_Service'";

            watcher = new ManagementEventWatcher(q);

            watcher.Options.Timeout = new TimeSpan(1, 0, 0);
            watcher.EventArrived += new EventArrivedEventHandler(Watcher_EventArrived);
            watcher.Start();
        }

        private void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            PropertyDataCollection props = ((ManagementBaseObject)e.NewEvent["targetinstance"]).Properties;
            string serviceName, servicePathName;
            OzServiceState serviceStatusEvent;

            processServiceEventProps(props, out serviceName, out servicePathName, out serviceStatusEvent);

            CallOnServiceStateChange(serviceName, servicePathName, serviceStatusEvent);
        }

        public override void Stop()
        {
            // Removing a new delegate instance works because delegates bound to the same target
            // and method compare equal.
            watcher.EventArrived -= new EventArrivedEventHandler(Watcher_EventArrived);
            watcher.Stop();
        }

        /// <summary>
        /// Starts from defaults and overwrites them from the Name, PathName and State properties. A
        /// property whose value is null throws in ToString, which the empty catch swallows, leaving
        /// that default in place. States other than the four handled, such as Paused, stay
        /// Undefined. The default name is not empty, so such an event still passes the name check
        /// in CallOnServiceStateChange.
        /// </summary>
        private void processServiceEventProps(PropertyDataCollection props, out string serviceName, out string serviceBinary, out OzServiceState serviceStatusEvent)
        {
            serviceName = "Unkonwn service";
            serviceBinary = null;
            serviceStatusEvent = OzServiceState.Undefined;

            foreach (PropertyData prop in props)
            {
                try
                {
                    if (prop.Name == "Name")
                        serviceName = prop.Value.ToString();

                    if (prop.Name == "PathName")
                        serviceBinary = prop.Value.ToString();

                    if (prop.Name == "State")
                    {
                        switch (prop.Value.ToString())
                        {
                            case "Stopped":
                                serviceStatusEvent = OzServiceState.Stopped;
                                break;

                            case "Running":
                                serviceStatusEvent = OzServiceState.Running;
                                break;

                            case "Starting":
                                serviceStatusEvent = OzServiceState.Starting;
                                break;

                            case "Stopping":
                                serviceStatusEvent = OzServiceState.Stopping;
                                break;
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }

}
