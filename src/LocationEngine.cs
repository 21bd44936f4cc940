/*
 * Runs a UDP service that reads a configuration file named in the local machine registry, builds
 * anchor, tag, estimator and GPS conversion objects from it, and then answers incoming messages.
 * The constructor loads the configuration, and Start launches a background receive thread. That
 * thread parses each datagram by type: it answers heartbeats, reloads the configuration on update
 * messages and turns compute-location messages into publish-location messages. Replies and status
 * notifications leave through SendMessage to the configured transmit address and port, and can be
 * copied to a separate logging address. ServiceState, set by Start, Stop, Pause, Continue and
 * Shutdown, decides whether the receive thread processes or discards each datagram.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Xml;


namespace LocationEngine
{
    class LocationEngine
    {

        /// <summary>
        /// Printed by the constructor and sent as a debug status string each time ListenThread
        /// starts the receive thread.
        /// </summary>
        private String version_string = "Version:'14.10.15.1'"; // Version 
        private enum EngineState { ready = 0, no_gps_cartesian_conversion = 1, no_rssi_engine = 2, bad_configuration = 3, not_initialized = 4};
        /// <summary>
        /// Holds one of the ix.Service* codes and starts as stopped. It is written by the
        /// constructor and the start/stop/pause/continue/shutdown methods, and read on the receive
        /// thread, which processes a datagram only while this equals ix.ServiceRun.
        /// </summary>
        private byte ServiceState = ix.ServiceStop;

        private String config_file_name = ix.UninitializedConfigFileName; // keep in case  command specifies bad configuration xml file 
        /// <summary>
        /// Replaced with a fresh document on every LoadConfiguration call that gets past the file
        /// checks, so it holds the most recently attempted configuration, which is not always one
        /// that parsed.
        /// </summary>
        private XmlDocument xml_configuration;

        /// <summary>
        /// These four objects are rebuilt by LoadConfiguration and used when handling
        /// compute-location messages. They stay null if no configuration file was ever read, which
        /// is why ParseComputeLocationMessage null-checks anchor_manager and
        /// coordinate_conversion_to_gps.
        /// </summary>
        private AnchorManager anchor_manager;
        private LocationEstimator location_estimator;
        private TagManager tag_manager;
        private CoordinateConversionGps coordinate_conversion_to_gps;

        /// <summary>
        /// Created by ListenThread and aborted by Shutdown, so Shutdown depends on Start having run
        /// first.
        /// </summary>
        private Thread receive_thread;

        // From the configuration file, parameters for sending and logging of UDP messages
        private String TxIPAddress = "127.0.0.1";
        /// <summary>
        /// The defaults stay in force until a configuration's LocationConfigList attributes
        /// override them. On a later reload, a missing or unparsable attribute keeps the value from
        /// the previous load rather than returning to these initial values.
        /// </summary>
        private int TxPort = 50008;
        private int RxPort = 50007;
        /// <summary>
        /// Logging flags are compared against exactly 1. LogAll mirrors every incoming and outgoing
        /// message, while LogCLM and LogPLM mirror only compute-location input and publish-location
        /// output, and only when LogAll is not 1, so nothing is sent to the log port twice.
        /// </summary>
        private int LogAll = 0;
        private int LogCLM = 0;
        private int LogPLM = 0;
        /// <summary>
        /// Destination for the mirrored copies sent by SendDebugMessageUDP, kept separate from the
        /// TxIPAddress/TxPort pair that real replies use.
        /// </summary>
        private String LogIPAddress = "127.0.0.1";
        private int LogPort = 49999;

        public LocationEngine()
        {
            // Startup order matters: first the registry supplies the file name, then the
            // configuration is loaded, and only then is the state set to running. Status messages
            // sent during this first load go to the default TxIPAddress and TxPort, because the
            // configured ones are not parsed yet.
            config_file_name = GetConfigFileString();
            if (config_file_name == null)
            {
                if (ix.DebugLevel >= ix.Verbocity.High)
                {
                    Console.WriteLine("WARNING: ConfigFileUninitialized: \".\"");
                }
                // A missing registry value is replaced with ix.UninitializedConfigFileName both in
                // the field and in the registry. LoadConfiguration then rejects that name as not
                // found, reports CONFIG_FILE_NOT_FOUND and leaves the managers null.
                SetConfigFileString(ix.UninitializedConfigFileName);
            }

            if (ix.DebugLevel >= ix.Verbocity.Minimal)
            {
                Console.WriteLine("INFO: Location Engine {0}", version_string);
            }

            // The return status is not checked, so the engine is built and marked running even
            // when the load fails; the failure shows only through the status notifications.
            LoadConfiguration(config_file_name);
            // Marking the state as running does not start receiving; Start (through ListenThread)
            // must still be called to create the receive thread.
            ServiceState = ix.ServiceRun;
        }



        /*************************************************************************************************
        * Methods to set/get LocationConfigFile in the PC registry 
        *************************************************************************************************/
        public string GetConfigFileString()
        {
            // The key and value names are repeated in SetConfigFileString and must stay identical
            // there for the read and the write to meet.
            const string REGISTRYKEYNAME = @"SOFTWARE\Honeywell\IX";
            const string LOCATIONCONFIGFILE = "LocationConfigFile";
            String ConfigFName;

            // The key is opened read-only here; when it is absent, CreateSubKey makes an empty key
            // so that the value lookup below has something to query and falls into the not-found
            // branch.
            Microsoft.Win32.RegistryKey reg_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRYKEYNAME);

            // If the IX key does not exist, create it as a blank entry
            if (reg_key == null)
            {
                reg_key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGISTRYKEYNAME);
                if (ix.DebugLevel >= 2)
                {
                    Console.WriteLine("Creating registry entry:" + REGISTRYKEYNAME);
                }
            }

            // A present but empty value is returned as an empty string, not null. The constructor
            // then passes "" to LoadConfiguration, which takes its zero-length branch and reports
            // the file as "<null>".
            if (reg_key.GetValue(LOCATIONCONFIGFILE) != null)
            {
                ConfigFName = (String)reg_key.GetValue(LOCATIONCONFIGFILE);
                if (ix.DebugLevel >= ix.Verbocity.High)
                {
                    if (ConfigFName.Length == 0)
                    {
                        Console.WriteLine("Read registry Config File: '<null>'");
                    }
                    else
                    {
                        Console.WriteLine("Read registry Config File:" + ConfigFName);
                    }
                }
                reg_key.Close();
                return (ConfigFName);  
            }
            else
            {
                if (ix.DebugLevel >= ix.Verbocity.High)
                {
                    Console.WriteLine("FAILED to Read registry Config File name");
                }
                reg_key.Close();
                // Null means the value does not exist at all, which the constructor treats as the
                // signal to write the uninitialized placeholder name.
                return (null);  // LocationConfigFile value not found 
            }
        }


        public string SetConfigFileString(string ConfigFName)
        {
            const string REGISTRYKEYNAME = @"SOFTWARE\Honeywell\IX";
            const string LOCATIONCONFIGFILE = "LocationConfigFile";

            // The in-memory name is updated before the registry write, so the field changes even
            // if the registry write below throws.
            config_file_name = ConfigFName;

            // Opened writable (second argument true); CreateSubKey also returns a writable key
            // when the subkey does not exist yet.
            Microsoft.Win32.RegistryKey reg_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRYKEYNAME, true);  // We intend to write 
            if (reg_key == null)
            {
                reg_key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGISTRYKEYNAME);
            }

            // Overwrites any previous value, so the registry always names the file most recently
            // passed here. LoadConfiguration calls this after a read or parse attempt, even if
            // that attempt failed.
            reg_key.SetValue(LOCATIONCONFIGFILE, ConfigFName);
            reg_key.Close();
            return (ConfigFName);
        }





        /*************************************************************************************************
         * Methods to stop/start/ and pause threads that are created while loading configuration file. 
         *************************************************************************************************/

        #region Start/Stop
        /// <summary>
        /// Sends a service-stopped notification, and trigger stop 
        /// </summary>
        /// <returns></returns>
        public byte Stop()
        {
            // Send a status update notification message that the service is stopping
            byte[] message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_STOPPED);
            // The stopped notification goes out before the state change. The receive thread keeps
            // running and keeps draining its socket, but discards every datagram because
            // ServiceState is no longer ix.ServiceRun.
            SendMessage(message);

            return (ServiceState = ix.ServiceStop);
        }

        /// <summary>
        /// Triggers start 
        /// </summary>
        /// <returns></returns>
        public byte Start()
        {
            // Each call creates and starts a new receive thread and replaces receive_thread with
            // it; the state returned afterward is ix.ServiceRun.
            ListenThread();

            return (ServiceState = ix.ServiceRun);
        }

        /// <summary>
        /// Send a service-paused notification, then trigger pause 
        /// </summary>
        /// <returns></returns>
        public byte Pause()
        {
            // Pausing only changes ServiceState: datagrams still arrive and are read by the
            // receive thread but are dropped unprocessed until Continue sets the state back to
            // running.
            byte[] message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_PAUSED);
            SendMessage(message);

            return (ServiceState = ix.ServicePause);
        }

        /// <summary>
        /// Send a Service-resumed notification, then trigger resume 
        /// </summary>
        /// <returns></returns>
        public byte Continue()
        {
            // Continue reuses the existing receive thread; it only flips the state back, so
            // datagrams that arrive from now on are processed again.
            byte[] message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_RESUMED);
            SendMessage(message);

            return (ServiceState = ix.ServiceRun);
        }





        /// <summary>
        /// Called to ask the LocationEngine to shutdown 
        /// </summary>
        /// <returns></returns>
        public byte Shutdown()
        {
            // Send a status update notification message that the service is stopping
            byte[] message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_STOPPED);
            SendMessage(message);

            // Abort interrupts the thread, which is blocked in UdpClient.Receive; leaving its
            // using block disposes the socket bound to RxPort.
            receive_thread.Abort();
            // The short sleep gives the aborted thread a moment to unwind before Shutdown reports
            // the shutdown state to its caller.
            Thread.Sleep(100);
            return (ServiceState = ix.ServiceShutdown);
        }

        #endregion

        /*************************************************************************************************
         * Load the LocationEngine confiuration file, and create global variables containing the these 
         *       configuration objects: AnchorManager, DistanceMap, CoordinateConversion 
         * 
         * You can call this method to 
         * reconfigure the LocationEngine at any time.  
         * 
         *************************************************************************************************/
        public byte LoadConfiguration(String xml_file_name)
        {
            // Stays 1 (success) unless an exception escapes the XML-processing block. Warnings
            // such as a bad distance map or bad GPS mapping still end in a success notification
            // and a return value of 1.
            byte return_status = 1;

            // An empty name fails before any object is touched: the existing managers, converter
            // and registry entry are all left as they were.
            if (xml_file_name.Length == 0)
            {
                ix.WriteServiceLogEntry("Load config file '<null>' FAIL, file does not exist - no change");
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine("Load config file '<null>' FAIL, file does not exist - no change");
                }

                byte[] g_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_NOT_FOUND, "<null>");
                SendMessage(g_message);
                return (0);
            }
            // The document field is replaced here, before the file checks, so an early not-found
            // return leaves xml_configuration empty while the managers keep their previous values.
            xml_configuration = new System.Xml.XmlDocument();

            String xml_string;
            try
            {
                FileInfo fi = new FileInfo(xml_file_name);
                // The sentinel name is rejected even if a file by that name happens to exist. Like
                // the missing-file case, it returns 0 without updating the registry, so the stored
                // name stays unchanged.
                if (!fi.Exists || xml_file_name == ix.UninitializedConfigFileName) // missing file or unset file name 
                {
                    ix.WriteServiceLogEntry("Load config file '" + xml_file_name + "' FAIL, file does not exist - no change");
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Load config file '" + xml_file_name + "' FAIL, file does not exist - no change");
                    }
                    
                    byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_NOT_FOUND, xml_file_name);
                    SendMessage(r_message);
                    return (0);
                }
                ix.WriteServiceLogEntry("Loading Configuration File: " + xml_file_name);
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine("Loading Configuration File: " + xml_file_name);
                }
                // The whole file is read into memory and parsed later with LoadXml, so a read
                // failure (caught below) also leaves the previous managers in place.
                StreamReader st = fi.OpenText();
                xml_string = st.ReadToEnd();
                st.Close();
            }
            catch (Exception ex)
            {
                if (ix.DebugLevel >= ix.Verbocity.Full)
                {
                    Console.WriteLine(ex.ToString());
                    Console.WriteLine("Failed Loading Configuration File: '" + xml_file_name + "'");
                }

                // Any exception while opening or reading the file is reported as not-found, with
                // the same notification and return value as a missing file.
                byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_NOT_FOUND, xml_file_name);
                SendMessage(r_message);
                return (0);
            }

            // Rebuilt as soon as the file text has been read, before the XML is parsed, so the
            // previous estimator and tag state are discarded even when parsing then fails.
            location_estimator = new LocationEstimator();
            tag_manager = new TagManager();
            try
            {
                xml_configuration.LoadXml(xml_string);

                // Pull off the parameters for LocationEngine
                string listPath = "/LocationConfigList";

                // Transport and logging parameters come from attributes on the root
                // LocationConfigList element. If the element is missing, Notify.BadXml is called
                // and all current values stay as they are.
                XmlElement list_element = xml_configuration.SelectSingleNode(listPath) as XmlElement;
                if (list_element == null)
                { Notify.BadXml("Configuration file malformed -- no 'LocationConfigList' tag in xml file."); }
                else
                {
                    try
                    {
                        // GetAttribute returns an empty string for an absent attribute, so a
                        // missing value and a malformed one both fail TryParse and keep the
                        // current address.
                        String TxIPStr = list_element.GetAttribute("TxIPAddress");
                        IPAddress ParsedIPAddr;
                        // TryParse only validates the text; the validated string is stored, and
                        // SendMessage parses it again on every send.
                        if (IPAddress.TryParse(TxIPStr, out ParsedIPAddr))
                        {
                            TxIPAddress = TxIPStr;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML TxIPAddress is missing or not valid, using default " + TxIPAddress);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML TxIPAddress is missing or not valid, using default " + TxIPAddress);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using Transmit IP Address = " + TxIPAddress);
                    }

                    try
                    {
                        string LogIPStr = list_element.GetAttribute("LogIPAddress");
                        IPAddress ParsedIPAddr;
                        if (IPAddress.TryParse(LogIPStr, out ParsedIPAddr))
                        {
                            LogIPAddress = LogIPStr;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML LogIPAddress is missing or not valid, using default " + LogIPAddress);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML LogIPAddress is missing or not valid, using default " + LogIPAddress);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using Debug IP Address = " + LogIPAddress);
                    }
                    try
                    {
                        // Changing RxPort here does not rebind a receive thread that is already
                        // running; its UdpClient was bound to the port in force when that thread
                        // started.
                        string PortStr = list_element.GetAttribute("RxPort");
                        int Port = 0;
                        // Any integer is accepted, including zero or values outside the UDP port
                        // range; a bad value surfaces later as a socket exception, which the
                        // receive or send paths catch and print.
                        if (Int32.TryParse(PortStr, out Port))
                        {
                            RxPort = Port;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML RxPort is missing or not a number, using default " + RxPort);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML RxPort is missing or not a number, using default " + RxPort);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using RxPort = " + RxPort);
                    }

                    try
                    {
                        // The new TxPort takes effect immediately for the status notifications
                        // sent later in this same method, because SendMessage reads the field on
                        // each call.
                        string PortStr = list_element.GetAttribute("TxPort");
                        int Port = 0;
                        if (Int32.TryParse(PortStr, out Port))
                        {
                            TxPort = Port;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML TxPort is missing or not a number, using default " + TxPort);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML TxPort is missing or not a number, using default " + TxPort);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using TxPort = " + TxPort);
                    }
                    try
                    {
                        // Like TxPort, LogPort is read by SendDebugMessageUDP on each send, so a
                        // reload redirects mirrored messages at once.
                        string PortStr = list_element.GetAttribute("LogPort");
                        int Port = 0;
                        if (Int32.TryParse(PortStr, out Port))
                        {
                            LogPort = Port;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML LogPort is missing or not a number, using default " + LogPort);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML LogPort is missing or not a number, using default " + LogPort);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using LogPort = " + LogPort);
                    }

                    try
                    {
                        // Only the value 1 turns this logging on anywhere in the class; any other
                        // parsed integer acts as off.
                        string LogCLMStr = list_element.GetAttribute("LogCLM");
                        int LogFlag = 0;
                        if (Int32.TryParse(LogCLMStr, out LogFlag))
                        {
                            LogCLM = LogFlag;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML LogCLM is missing or not a number, using default " + LogCLM);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML LogCLM is missing or not a number, using default " + LogCLM);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using LogCLM = " + LogCLM);
                    }
                    try
                    {
                        string LogPLMStr = list_element.GetAttribute("LogPLM");
                        int LogFlag = 0;
                        if (Int32.TryParse(LogPLMStr, out LogFlag))
                        {
                            LogPLM = LogFlag;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML LogPLM is missing or not a number, using default " + LogPLM);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML LogPLM is missing or not a number, using default " + LogPLM);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using LogPLM = " + LogPLM);
                    }

                    try
                    {
                        // Setting LogAll to 1 makes ReceiveData mirror every processed incoming
                        // datagram and SendMessage mirror every outgoing one, and it suppresses
                        // the narrower LogCLM and LogPLM copies.
                        string LogAllStr = list_element.GetAttribute("LogAll");
                        int LogFlag = 0;
                        if (Int32.TryParse(LogAllStr, out LogFlag))
                        {
                            LogAll = LogFlag;
                        }
                        else
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("INFO: XML LogAll is missing or not a number, using default " + LogAll);
                            }
                        }
                    }
                    catch
                    {
                        if (ix.DebugLevel >= ix.Verbocity.Minimal)
                        {
                            Console.WriteLine("INFO: XML LogAll is missing or not a number, using default " + LogAll);
                        }
                    }
                    if (ix.DebugLevel >= ix.Verbocity.Minimal)
                    {
                        Console.WriteLine("Using LogAll = " + LogAll);
                    }
                }

                // Create AnchorManager
                anchor_manager = new AnchorManager(xml_configuration);
                // The two anchor checks are exclusive: a bad distance map is reported in place of
                // missing anchor data, so at most one anchor warning is sent per load.
                if (!anchor_manager.distance_map_valid)
                {
                    byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_WARNING_BAD_DISTANCE_MAP, xml_file_name);
                    SendMessage(r_message);
                }
                else if (!anchor_manager.anchor_manager_valid)
                {
                    byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_WARNING_NO_ANCHOR_DATA, xml_file_name);
                    SendMessage(r_message);
                }

                // Create CoordinateConverstionGps
                coordinate_conversion_to_gps = new CoordinateConversionGps(xml_configuration);
                // Either a bad-mapping warning or an informational message carrying
                // IdentityTestResultStr is sent, so each successful parse produces exactly one
                // GPS-related notification.
                if (!coordinate_conversion_to_gps.initialized_ok)
                {
                    byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_WARNING_BAD_GPS_MAPPING, xml_file_name);
                    SendMessage(r_message);
                }
                else
                {
                    // Send status message for identity conversion results 
                    byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_GPS_MAPPING_INFO, coordinate_conversion_to_gps.IdentityTestResultStr);
                    SendMessage(r_message);
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from building the managers lands here and marks
                // the load as failed. The half-built state is then replaced with deliberately
                // invalid objects so later compute-location messages see invalid flags instead of
                // stale or partial data.
                return_status = 0;
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine(ex.ToString());
                }

                // The parameterless constructors are expected to give objects whose validity flags
                // are false; if one comes back valid, the check reports it through Notify.BadXml.
                anchor_manager = new AnchorManager(); // create invalid anchor manager
                if (anchor_manager.anchor_manager_valid) { Notify.BadXml("LocationEngine.LoadConfiguration(): Anchor Manager should not be valid.  We should never get here."); }

                coordinate_conversion_to_gps = new CoordinateConversionGps();  // create invalid conversion
                if (coordinate_conversion_to_gps.initialized_ok) { Notify.BadXml("LocationEngine.LoadConfiguration(): Coordinate Conversion should not be valid.  We should never get here."); }
            }

            // Reached after both a successful parse and a parse failure, so a file that exists but
            // fails to parse is still stored as the configured name for the next startup.
            SetConfigFileString(xml_file_name); // Save in registry 


            // The final outcome notification follows any warnings sent above, so a receiver sees
            // the warnings before CONFIG_FILE_LOAD_SUCCESS or CONFIG_FILE_LOAD_FAIL.
            if (return_status == 1)
            {
                byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_LOAD_SUCCESS, xml_file_name);
                SendMessage(r_message);
            }
            else
            {
                byte[] r_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_CONFIG_FILE_LOAD_FAIL, xml_file_name);
                SendMessage(r_message);
            }
            return (return_status);
        }






        /*************
         * MAIN Loop
         *************/
        /// <summary>
        /// Start a background thread to receive and process incoming messages 
        /// </summary>
        public void ListenThread()
        {
            if (ix.DebugLevel >= ix.Verbocity.High)
            {
                Console.WriteLine("Starting 'ReceiveData' thread...\n");
            }
            // The thread runs ReceiveData on this instance, so it shares every field, including
            // the managers that LoadConfiguration replaces.
            receive_thread = new Thread(new ThreadStart(this.ReceiveData));
            // As a background thread, it does not keep the process alive once the foreground
            // threads end.
            receive_thread.IsBackground = true;
            receive_thread.Start();

            // The version string and then the started notification go out right after the thread
            // is launched, both through SendMessage to the current transmit address.
            byte[] v_message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_DEBUG_STRING, version_string);
            SendMessage(v_message); 


            byte[] message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_STARTED);
            SendMessage(message);
        }

        private void ReceiveData()
        {
            try
            {
                // One socket, bound to RxPort on every local address, serves the whole life of the
                // thread; disposing it at the end of the using block frees the port.
                using (UdpClient udp = new UdpClient(RxPort))
                while (true)
                {
                    // A fresh endpoint is created for each receive; Receive fills it with the
                    // sender's address, but replies are not sent back to it, since SendMessage
                    // always targets TxIPAddress and TxPort.
                    IPEndPoint start = new IPEndPoint(IPAddress.Any, 0);
                    byte[] message = udp.Receive(ref start);
                    // The datagram is always read from the socket, even when paused or stopped, so
                    // messages that arrive while not running are consumed and lost rather than
                    // queued.
                    if (ServiceState == ix.ServiceRun)
                    {
                        // Per-message exceptions are caught here so that one malformed datagram is
                        // printed and skipped without ending the receive loop.
                        try
                        {
                            ParseMessage(message);
                        }
                        catch (Exception e)
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine(e.ToString());
                            }
                        }
                        // The raw incoming datagram is mirrored only while running, after parsing,
                        // and even if parsing threw.
                        if (LogAll == 1)
                        {
                            SendDebugMessageUDP(message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only socket-level failures, such as being unable to bind RxPort, reach this
                // catch; the loop then ends and no further datagrams are received until
                // ListenThread is called again.
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine(e.ToString());
                }
            }
        }

        /*************************************************************************************
         * LocationEngine does not use the IxCore module for testing messages.
         * That's because certain usage classes are unique to the LE.  
         * 
         * Instead, use explicit tests for the messages we expect to see 
         * and discard other message types.
         *************************************************************************************/

        private void ParseMessage(byte[] message)
        {
            // Zero-length datagrams are ignored without a type lookup.
            if (message.Length > 0)
            {
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    // A single dot per datagram serves as a compact activity trace on the console.
                    Console.Write(".");
                }
                // Every handler runs synchronously on the receive thread, so configuration reloads
                // and location computations never overlap with each other.
                switch (ixmsg.GetType(message))
                {
                    case ixmsg.msg_TYPE_HEARTBEAT:
                        {
                            // A null response is treated as a malformed heartbeat and only
                            // printed; otherwise the reply goes to the transmit address like every
                            // other outgoing message.
                            byte[] response = ixmsg.ProcessHeartBeatMessage(message);
                            if (response != null)
                            {
                                if (ix.DebugLevel >= ix.Verbocity.Full)
                                {
                                    Console.WriteLine("heartbeat: " + response.Length);
                                }
                                SendMessage(response);
                            }
                            else
                            {
                                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                                {
                                    Console.WriteLine("heartbeat: FAIL\n");
                                }
                            }
                            break;
                        }
                    case ixmsg.msg_TYPE_COMPUTE_LOCATION:
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Full)
                            {
                                Console.WriteLine("ComputeLocationMessage");
                            }
                            // With LogAll equal to 1, ReceiveData already mirrors this datagram,
                            // so the extra copy is skipped here.
                            if ((LogCLM == 1) && (LogAll != 1))
                            {
                                SendDebugMessageUDP(message);
                            }
                            ParseComputeLocationMessage(message);
                            break;
                        }
                    // Publish-location and notify-status messages are recognized only to print
                    // their type at full verbosity; nothing else is done with them.
                    case ixmsg.msg_TYPE_PUBLISH_LOCATION:
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Full)
                            {
                                Console.WriteLine("PublishLocationMessage");
                            }
                            break;
                        }
                    case ixmsg.msg_TYPE_NOTIFY_STATUS:
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Full)
                            {
                                Console.WriteLine("NotifyEventMessage");
                            }
                            break;
                        }
                    case ixmsg.msg_TYPE_CONFIG_UPDATE:
                        {
                            // When the message is the configuration update message received from the Manager, we will reload the configuration.
                            if (ix.DebugLevel >= ix.Verbocity.Full)
                            {
                                Console.WriteLine("ConfigUpdateMessage");
                            }
                            // A null file name means the update message could not be processed,
                            // and the current configuration stays in place.
                            String new_config_file = ixmsg.ProcessConfigurationUpdateMessage(message);
                            if (new_config_file != null)
                            {
                                if (ix.DebugLevel >= ix.Verbocity.Full)
                                {
                                    Console.WriteLine("ConfigUpdate: " + new_config_file.Length
                                        + " String: '" + new_config_file + "'");
                                }
                                // The reload runs on the receive thread and replaces the managers
                                // that the next compute-location message will use; a failed reload
                                // leaves them in whatever state LoadConfiguration's failure path
                                // chose.
                                LoadConfiguration(new_config_file);  // New config 
                            }
                            else
                            {
                                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                                {
                                    Console.WriteLine("ConfigUpdate: FAIL\n");
                                }
                            }
                            break;
                        }
                    // Unknown types are dropped after a console note; they are not forwarded or
                    // answered.
                    default:
                        {
                            if (ix.DebugLevel >= ix.Verbocity.Minimal)
                            {
                                Console.WriteLine("Unexpected message igonred");
                            }
                            break;
                        }
                }   // end of switch ()
            }
        }


        /******
         * Method for computing location based on a single incoming 
         * anchor measurement set 
         ******/

        private int ParseComputeLocationMessage(byte[] message)
        {
            // Messages too short to reach the anchor-count field are rejected before
            // ComputeLocationMessage parses them; 0 signals rejection, while success returns the
            // message length.
            if (message.Length < ixmsg.index_CLM_MSG_ANCHOR_COUNT)
            {
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine("ParseComputeLocationMessage(),FAIL,msg too short");
                }
                return (0);
            }

            // The anchor manager is passed in so the message's anchor measurements can be
            // interpreted against the current configuration; that manager may be the invalid one
            // built after a failed load.
            ComputeLocationMessage compute_loc_msg = new ComputeLocationMessage(message,anchor_manager);

		    /**************************************
		     * prepare the state object for invoking the estimate callback
		    **************************************/
            bool conversion_valid = false;
		    // The null checks cover the case where no configuration file was ever read, so these
		    // objects were never created.
		    if (coordinate_conversion_to_gps != null)
		    {
                conversion_valid = coordinate_conversion_to_gps.initialized_ok; // Computes correct values only if distance_map is invertible 
            }

            bool anchor_manager_valid = false;
            // An anchor manager that is null or invalid means RSSI data cannot be turned into a
            // position, which the selection below takes into account.
            if (anchor_manager != null)
            {
                anchor_manager_valid = anchor_manager.anchor_manager_valid;
            }

            byte[] out_message;
            // Output is chosen by which inputs are usable. With neither GPS nor RSSI valid, no
            // estimate is possible. With only RSSI but no valid anchors, there is also none. With
            // GPS valid and either the anchors invalid or no RSSI, GPS is passed through. The
            // remaining branch runs when RSSI and the anchors are both valid.
            if ((!compute_loc_msg.valid_gps) && (!compute_loc_msg.valid_rssi)) 
            {
                out_message = compute_loc_msg.BuildPublishLocationMessageNoUsefulEstimate();
            }
            else if ((compute_loc_msg.valid_rssi) && (!compute_loc_msg.valid_gps) && (!anchor_manager_valid))
            {
                // This case means RSSI readings exist but there is no valid anchor configuration
                // to locate them against, and there is no GPS to fall back on.
                out_message = compute_loc_msg.BuildPublishLocationMessageNoUsefulEstimate();
            }
            else if ((compute_loc_msg.valid_gps) && ((!anchor_manager_valid) || (!compute_loc_msg.valid_rssi)))
            {
                // Reached, for example, when the GPS fix is valid but the last configuration load
                // left the anchor manager invalid; the fix is converted with whatever converter is
                // loaded.
                out_message = compute_loc_msg.BuildPublishLocationMessageUsingGps(coordinate_conversion_to_gps);
            }
            else
            {
                // When GPS is also valid, RSSI is preferred only if enough anchors are usable. For
                // example, with RSSI above the cutoff and 3 distinct anchors, RSSI is used; with
                // only 2 distinct anchors, the GPS fix is passed through. Without GPS, RSSI is
                // used regardless of anchor count.
                bool use_rssi = true;
                String msg;
                if (compute_loc_msg.valid_gps)
                {
                    if (!compute_loc_msg.anchors_rssi_above_cutoff)
                    {
                        msg = String.Format("Warning: Insufficient anchors with RSSI above cutoff -- return GPS data.");
                        use_rssi = false;
                    }
                    else if (compute_loc_msg.anchors_rssi_unique_count <= 2)
                    {
                        // Two or fewer distinct anchors trigger the GPS fallback, so RSSI replaces
                        // GPS only when at least three distinct anchors qualify.
                        msg = String.Format("Warning: Insufficient anchors -- pass-thru GPS data.");
                        use_rssi = false;
                    } 
                    else
                    {
                        msg = String.Format("Warning: Use RSSI instead of GPS");
                    }
                }
                else
                {
                    msg = String.Format("Warning: Use RSSI no GPS");
                }

                if (ix.DebugLevel >= ix.Verbocity.High)
                {
                    Console.WriteLine(msg);
                }

                // The RSSI path is the only one that uses the estimator and tag manager, which
                // hold state that LoadConfiguration resets on each reload.
                if (use_rssi)
                {
                    out_message = compute_loc_msg.BuildPublishLocationMessageUsingRSSI(location_estimator,tag_manager,coordinate_conversion_to_gps);
                }
                else
                {
                    out_message = compute_loc_msg.BuildPublishLocationMessageUsingGps(coordinate_conversion_to_gps);
                }
            }

            if (ix.DebugLevel >= ix.Verbocity.Full)
            {
                Console.WriteLine("PUBLISH length: " + out_message.Length);
            }
            // Skipped when LogAll is 1 because SendMessage below already mirrors every outgoing
            // message in that mode.
            if ((LogPLM == 1) && (LogAll != 1))
            {
                SendDebugMessageUDP(out_message);
            }
            // Each accepted compute-location message produces exactly one publish-location
            // message, including the no-useful-estimate form.
            SendMessage(out_message);

            // Successful handling returns the input length; ParseMessage does not read this return
            // value.
            return (message.Length);
        }  // end of ParseComputeLocationMessage()

        public override string ToString()
        {
            return ("LocationEngine:");
        }

        /// <summary>
        /// Provides a stopped message just before LocationEngine exits
        /// </summary>
        public void SendStoppedMessage()
        {
            // Send a status update notification message that the service is stopping
            byte[] message = NotifyStatusMessage.BuildNotifyStatusMessage(NotifyStatusMessage.NSM_STATUS_STOPPED);
            // Sends the same stopped notification as Stop but leaves ServiceState and the receive
            // thread unchanged.
            SendMessage(message);
        }

        /// <summary>
        /// Send a message, and log it if requested to do so 
        /// </summary>
        /// <param name="message"></param>
        private void SendMessage(byte[] message)
        {
            // A null message is dropped before both the send and the log mirror.
            if (message == null)
            {
                return;
            }
            try
            {
                // Empty messages are not sent, but they still fall through to the mirror call,
                // which drops them in the same way.
                if (message.Length > 0)
                {
                    // The address is parsed on every send, so a reload that changes TxIPAddress or
                    // TxPort redirects the very next message.
                    IPEndPoint dest = new IPEndPoint(IPAddress.Parse(TxIPAddress), TxPort);
                    // A short-lived client on an ephemeral local port is used for each send,
                    // separate from the receive socket bound to RxPort.
                    using (UdpClient udp = new UdpClient())
                    {
                        udp.Send(message, message.Length, dest);
                    }
                }
            }
            catch (Exception e)
            {
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine(e.ToString());
                }
            }
            // The mirror copy is attempted even if the main send above threw, because that
            // exception was already caught and printed.
            if (LogAll == 1)
            {
                SendDebugMessageUDP(message);
            }
        }

        /// <summary>
        /// Mirrors a message to LogIPAddress and LogPort using the same null, empty and exception
        /// handling as SendMessage, but never mirrors again, so logging cannot recurse.
        /// </summary>
        private void SendDebugMessageUDP(byte[] message)
        {
            if (message == null)
            {
                return;
            }
            try
            {
                if (message.Length > 0)
                {
                    // Like the transmit path, the log destination is re-read and parsed per call,
                    // so it follows the latest loaded configuration.
                    IPEndPoint dest = new IPEndPoint(IPAddress.Parse(LogIPAddress), LogPort);
                    using (UdpClient udp = new UdpClient())
                    {
                        udp.Send(message, message.Length, dest);
                    }
                }
            }
            catch (Exception e)
            {
                if (ix.DebugLevel >= ix.Verbocity.Minimal)
                {
                    Console.WriteLine(e.ToString());
                }
            }
        }
    } // end of class LocationEngine
 
}
