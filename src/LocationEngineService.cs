/*
 * Runs the location engine as a Windows service and maps the service lifecycle onto it. OnStart
 * creates a recurring timer that writes an event-log entry on each tick, then creates and starts
 * the engine. Stop, pause, continue and shutdown forward to both the timer and the engine. The
 * service_paused flag, set by pause and continue, lets a power resume restart the timer only when
 * the service is not paused. The timer and engine exist only after OnStart, and the other handlers
 * dereference them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace LocationEngine
{
    // This service implements a wrapper around the logic for the location engine.
    public class LocationEngineService : ServiceBase
    {
        private System.Timers.Timer service_timer;
        private LocationEngine main_location_engine;
        /// <summary>
        /// True between OnPause and OnContinue. OnPowerEvent reads it so that resuming from suspend
        /// does not restart the timer of a paused service.
        /// </summary>
        private bool service_paused;

        private System.ComponentModel.IContainer components;

        public LocationEngineService()
        {
            // Runs first because InitializeComponent assigns a placeholder ServiceName, which the
            // next line overwrites.
            InitializeComponent();

            this.ServiceName = "Honeywell-IX-LE";
            this.CanStop = true;
            this.CanPauseAndContinue = true;
            this.AutoLog = true;

            // Registers an event-log source with the same name as the service, in the Application
            // log, only if none exists yet.
            if (!System.Diagnostics.EventLog.SourceExists("Honeywell-IX-LE"))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    "Honeywell-IX-LE", "Application");
            }
        }

        protected override void OnStart(string[] args)
        {
            // A missing first argument (IndexOutOfRangeException) or a non-numeric one
            // (FormatException) falls into the catch, which uses 3,600,000 ms.
            double elapse_time;
            try
            {
                // Use the logging frequency specified on the start command line.
                elapse_time = double.Parse(args[0]);
                // The interval is in milliseconds and is floored at one minute, so an argument of
                // 30000 becomes 60000.
                elapse_time = Math.Max(60000.0, elapse_time); // Min one minute
            }
            catch
            {
                // Default one hour between service logging
                elapse_time = 1000 * 60 * 60;
            }
            // Dividing by 1000 reports seconds, 3600 for the default.
            ix.WriteServiceLogEntry(string.Format("Location Service starting. Write log every {0} seconds...", elapse_time / 1000));

            // Start timer to write to event log
            service_timer = new System.Timers.Timer();
            service_timer.Interval = elapse_time;
            // AutoReset makes the timer fire repeatedly rather than once.
            service_timer.AutoReset = true;
            service_timer.Elapsed += new System.Timers.ElapsedEventHandler(
                this.WriteLogEntry);
            service_timer.Start();

            // Start the location engine
            main_location_engine = new LocationEngine();
            // A new engine is created on every start, so no engine object from an earlier run is
            // reused.
            main_location_engine.Start();
        }

        protected override void OnStop()
        {
            ix.WriteServiceLogEntry("Location Service stopping...");

            service_timer.Stop();
            service_timer.Dispose();
            // Nulling the timer lets OnPause skip stopping it after a stop.
            service_timer = null;

            main_location_engine.Stop();
        }

        protected override void OnPause()
        {
            if (service_timer != null)
            {
                ix.WriteServiceLogEntry("Location Service pausing...");
                service_timer.Stop();
            }
            // The flag and the engine pause are applied even when there is no timer.
            service_paused = true;
            main_location_engine.Pause();
        }

        protected override void OnContinue()
        {
            ix.WriteServiceLogEntry("Location Service resuming...");
            service_timer.Start();
            service_paused = false;
            main_location_engine.Continue();
        }

        protected override void OnShutdown()
        {
            ix.WriteServiceLogEntry("Location Service is shutting down...");
            service_timer.Stop();
            service_timer.Dispose();
            service_timer = null;

            main_location_engine.Shutdown();
        }

        protected override bool OnPowerEvent(
            System.ServiceProcess.PowerBroadcastStatus power_status)
        {
            ix.WriteServiceLogEntry("Location Service detected a PowerEvent:" +
                power_status);
            // Only suspend and resume from suspend change the timer; every power event is answered
            // with true.
            switch(power_status)
            {
                case PowerBroadcastStatus.Suspend:
                    service_timer.Stop();
                    break;
                case PowerBroadcastStatus.ResumeSuspend:
                    if (!service_paused)
                    {
                        service_timer.Start();
                    }
                    break;
                default:
                    // No action
                    break;
            }
            return true;
        }

        protected override void OnCustomCommand(int command)
        {
            ix.WriteServiceLogEntry("Location Service 'Custom Command' Detected: " + 
                command);
        }

        /// <summary>
        /// Timer callback; SignalTime is the time the Elapsed event was raised.
        /// </summary>
        private void WriteLogEntry(object sender,
            System.Timers.ElapsedEventArgs evnt_args)
        {
            ix.WriteServiceLogEntry("IX Test Log Message: " + evnt_args.SignalTime);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases, then sets the placeholder name that the
        /// constructor overwrites.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
