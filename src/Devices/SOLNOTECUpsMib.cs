/*
 * Drives one UPS over SNMP. Link tears down any earlier session, probes the unit, then starts
 * polling and, if enabled, a trap listener whose traps only trigger an immediate poll. Every poll
 * runs queryDevice under queryLock: it reads the status OIDs of the standard or vendor list,
 * switches to the vendor list when the standard answers are absent, and copies the readings into
 * properties. updateAlarms turns those readings into the states of two UpsMibSensor devices, and
 * onUpdate only reports them after firstUpdate has marked the controller linked and announced both
 * sensors through onAdd. A link token, bumped by Link and Dispose, lets queries still in flight
 * see that their results belong to an old session and drop them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One instance serves one UPS address. Link may be called again to retarget it, and Dispose
    /// ends the session but keeps the sensor objects.
    /// </summary>
    public class SOLNOTECUpsMib : SOLNOTECBaseActions
    {
        #region Constants
        public const string cUpsMibName = "UPS-MIB";
        public const string cCyberPower = "CyberPower";
        public const string cUpsMib = "1.3.6.1.2.1.33.1";
        #endregion

        #region Configuration
        public SOLNOTECUpsMib()
        {
        }
        
        /// <summary>
        /// Every Get uses this port. Link overwrites it only when handed a positive port, so
        /// otherwise the last value carries over.
        /// </summary>
        public int            SnmpPort        { get { return snmpPort; } set { snmpPort = value; } }
        /// <summary>
        /// Read only when Link builds the SNMP client, so a change applies from the next Link.
        /// Values below 1 become one second: 0 gives 1000 ms and 2 gives 2000 ms.
        /// </summary>
        public int            timeoutSeconds  { get { return timeoutSecs; } set { timeoutSecs = value; } }
        /// <summary>
        /// A value of 0 or less turns off the runtime test in updateAlarms, so low battery then
        /// comes only from battery status.
        /// </summary>
        public int            lowRuntimeMinutes { get { return lowRuntime; } set { lowRuntime = value; } }
        /// <summary>
        /// Read only by Link, so turning it off does not stop a listener that is already running.
        /// </summary>
        public bool           useTraps        { get { return trapsEnabled; } set { trapsEnabled = value; } }
        
        int    snmpPort        = 161;
        int    timeoutSecs     = 2;
        int    lowRuntime      = 5;
        bool   trapsEnabled    = true;
        
        #endregion
        #region Properties
        public string                   Community  { get { return communityName; } private set { communityName = value; } }
        public string                   Mib        { get { return mibName; } private set { mibName = value; } }
        public SOLNOTECSnmpVersion?        Version    { get { return snmpVersion; } private set { snmpVersion = value; } }
        public string                   Name       { get { return deviceName; } private set { deviceName = value; } }
        public string                   Manufacturer { get { return manufacturerName; } private set { manufacturerName = value; } }
        public int                      BatteryStatus { get { return batteryStatus; } private set { batteryStatus = value; } }
        public int                      OutputSource  { get { return outputSource; } private set { outputSource = value; } }
        public long                     SecondsOnBattery { get { return secondsOnBattery; } private set { secondsOnBattery = value; } }
        public int                      RuntimeMinutes   { get { return runtimeMinutes; } private set { runtimeMinutes = value; } }
        public int                      BatteryPercent   { get { return batteryPercent; } private set { batteryPercent = value; } }
        public double                   BatteryVoltage   { get { return batteryVoltage; } private set { batteryVoltage = value; } }
        public int                      Temperature      { get { return temperature; } private set { temperature = value; } }
        public double                   InputVoltage     { get { return inputVoltage; } private set { inputVoltage = value; } }
        public double                   InputFrequency   { get { return inputFrequency; } private set { inputFrequency = value; } }
        public double                   OutputVoltage    { get { return outputVoltage; } private set { outputVoltage = value; } }
        public int                      LoadPercent      { get { return loadPercent; } private set { loadPercent = value; } }
        public int AlarmsPresent    { get { return alarmsPresent; } private set { alarmsPresent = value; } }
        /// <summary>
        /// True only while a started listener is held. stopTraps clears the field before disposing,
        /// so this reads false as soon as shutdown begins.
        /// </summary>
        public bool                     isListening      { get { return trapListener != null && trapListener.IsRunning; } }
        #endregion

        #region Data
        /// <summary>
        /// Same initial value that Link and checkLogin fall back to when the community argument is
        /// blank.
        /// </summary>
        string         communityName    = ag.kn(-45251008);
        string         mibName          = string.Empty;
        SOLNOTECSnmpVersion? snmpVersion   = null;
        string         deviceName       = string.Empty;
        string         manufacturerName = string.Empty;
        int            batteryStatus    = 0;
        int            outputSource     = 0;
        long           secondsOnBattery = 0;
        /// <summary>
        /// A value of -1 marks runtime, charge and load as unknown. The update methods fall back to
        /// -1 when a value is absent, and updateAlarms ignores a negative runtime.
        /// </summary>
        int            runtimeMinutes   = -1;
        int            batteryPercent   = -1;
        double         batteryVoltage   = 0;
        int            temperature      = 0;
        double         inputVoltage     = 0;
        double         inputFrequency   = 0;
        double         outputVoltage    = 0;
        int            loadPercent      = -1;
        int            alarmsPresent    = 0;
        #endregion
        

        /// <summary>
        /// Identity OIDs are fetched only while not yet linked. updateIdentity picks name, model
        /// and firmware from them by position in its own lookups, so entries and lookups must stay
        /// in step.
        /// </summary>
        static readonly string[] cStandardIdentityOids = { ag.kn(-45250993), ag.kn(-45250969), ag.kn(-45251070),
                                                            ag.kn(-45251039), ag.kn(-45251012), ag.kn(-45250853) };
        static readonly string[] cVendorIdentityOids = { ag.kn(-45250993), ag.kn(-45250826), ag.kn(-45250915), ag.kn(-45250240) };
        
        /// <summary>
        /// Status lists are sent as one Get per poll. Which list is used follows Mib, and the first
        /// and ninth entries of the vendor list decide whether the vendor answer counts as a UPS.
        /// </summary>
        static readonly string[] cVendorStatusOids = { ag.kn(-45250201), ag.kn(-45250294), ag.kn(-45250255), ag.kn(-45250092),
                                                        ag.kn(-45250053), ag.kn(-45250146), ag.kn(-45250491), ag.kn(-45250456),
                                                        ag.kn(-45250545), ag.kn(-45250510), ag.kn(-45250343) };
        /// <summary>
        /// The first and ninth entries of this list decide whether the standard answer counts as a
        /// UPS. checkLogin probes these same two entries plus the two vendor ones.
        /// </summary>
        static readonly string[] cStandardStatusOids = { ag.kn(-45250308), ag.kn(-45250405), ag.kn(-45250378), ag.kn(-45249707),
                                                          ag.kn(-45249680), ag.kn(-45249777), ag.kn(-45249750), ag.kn(-45249587),
                                                          ag.kn(-45249556), ag.kn(-45249653), ag.kn(-45249622), ag.kn(-45249971) };
        #region Util
        //-----------------------------------------------------------------------
        public override string ToString()
        {
            // The text built here is what firstUpdate formats into both sensor names, so an
            // unnamed unit yields names based on its address.
            if (!String.IsNullOrEmpty(Name)) return Name;
            return ag.kn(-45249944) + Address;
        }
        //-----------------------------------------------------------------------
        public void setConsole(Action<String> console)
        {
            // Pushes the console callback into every helper that already exists. Helpers created
            // later receive it from Link and startTraps.
            onConsole = console;
            onConsole?.Invoke(ag.kn(-45249931));
            if (snmp  != null) snmp.onConsole  = console;
            if (polling   != null) polling.onConsole   = console;
            if (OnBattery != null) OnBattery.onConsole = console;
            if (BatteryLow != null) BatteryLow.onConsole = console;
            // The listener field is volatile and may be cleared by stopTraps at any moment, so it
            // is read once into a local before use.
            SOLNOTECSnmpTrapListener kListener = trapListener;
            if (kListener != null) kListener.onConsole = console;
        }
        #endregion

        #region Methods
        //-----------------------------------------------------------------------
        public bool Link(String host, String community, int port = 0)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45250032), host, port, community));

            try
            {
                // Tears down any earlier session first, stopping traps and polling and bumping the
                // token, so nothing from the old address keeps running.
                Dispose();
                Address = host?.Trim() ?? String.Empty;
                // A blank or whitespace community falls back to the class default; otherwise the
                // trimmed text is kept.
                Community = String.IsNullOrEmpty(community?.Trim()) ? ag.kn(-45251008) : community.Trim();
                Version = null;
                Mib = String.Empty;
                // Clearing these makes the first query probe both versions and start from the
                // standard list, and lets a missing UPS be reported again.
                upsMissing = false;
                failedPolls = 0;
                
                if (port > 0)
                {
                    SnmpPort = port;
                }

                int iToken;
                // The token is taken under linkLock because Dispose increments it under the same
                // lock. Every later query carries this number and discards its work once the token
                // moves on.
                lock (linkLock)
                {
                    linkToken++;
                    iToken = linkToken;
                }

                if (Address == String.Empty)
                {
                    onInvalidIP?.Invoke();
                    return false;
                }

                // The sensors are built only on the first Link, with IDs taken from that address.
                // Later Links reuse the same objects and IDs.
                if (OnBattery == null)
                {
                    String kBase = ag.kn(-45249985) + Address.Replace('.', '_').Replace(':', '_');
                    OnBattery = new UpsMibSensor(this, kBase + ag.kn(-45249847), ag.kn(-45249832)) { onConsole = onConsole, isAvailable = true };
                    BatteryLow = new UpsMibSensor(this, kBase + ag.kn(-45249813), ag.kn(-45249795)) { onConsole = onConsole, isAvailable = true };
                }

                // Retries are fixed at one for polling, whereas checkLogin uses none and a shorter
                // timeout.
                snmp = new SOLNOTECSnmp 
                {
                    onConsole = onConsole,
                    onException = onException,
                    timeoutMs = Math.Max(1, timeoutSeconds) * 1000,
                    retries = 1
                };

                bool kLinked = false;

                onBegin?.Invoke();
                // onEnd runs even when the query throws, so callers that pair onBegin and onEnd
                // stay balanced.
                try
                {
                    lock (queryLock)
                    {
                        kLinked = queryDevice(iToken);
                    }
                }
                finally
                {
                    onEnd?.Invoke();
                }
                // The invalid-address callback fires only when nothing answered at all. A
                // reachable agent without a UPS was already reported through onError in
                // queryDevice.
                if (!kLinked && !isLinked && !upsMissing) onInvalidIP?.Invoke();

                polling = new SOLNOTECPolling
                {
                    onConsole = onConsole,
                    onException = onException,
                    onTimedout = () =>
                    {
                        pollingUpdate();
                    },
                    backoffMaximum = 60
                };
                
                // Polling starts even when the first query failed, so the controller keeps
                // retrying the unit.
                polling.Start(pollingSeconds);

                // Reports the failed first query so the poller starts its backoff, which is capped
                // at 60.
                if (!kLinked) polling.Failed();

                if (useTraps) startTraps();

                return kLinked;
            }
            catch (Exception ee)
            {
                onException?.Invoke(ag.kn(-45249905), ee);
            }

            return false;
        }        
        //-----------------------------------------------------------------------
        public Boolean? checkLogin(String host, String community, int port = 0)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45249884), host, port, community));

            try
            {
                if (String.IsNullOrEmpty(host?.Trim()))
                {
                    return null;
                }

                String kCommunity = String.IsNullOrEmpty(community?.Trim()) ? ag.kn(-45251008) : community.Trim();
                using (SOLNOTECSnmp kSnmp = new SOLNOTECSnmp
                {
                    onConsole = onConsole,
                    onException = onException,
                    timeoutMs = 1500,
                    retries = 0
                })
                {
                    // Tries V2c then V1 and stops at the first version whose Get returns a result,
                    // even if every value in it is missing.
                    foreach (SOLNOTECSnmpVersion kVersion in new[] { SOLNOTECSnmpVersion.V2c, SOLNOTECSnmpVersion.V1 })
                    {
                        Dictionary<String, SOLNOTECSnmpValue> kValues = kSnmp.Get(host.Trim(), kCommunity, new[] { ag.kn(-45250308), ag.kn(-45249556),
                                                                                                                    ag.kn(-45250201), ag.kn(-45250545) }, kVersion, port > 0 ? port : SnmpPort);
                        if (kValues != null) return kValues.Values.Any(k => !k.isMissing);
                    }
                }
            }
            catch (Exception ee)
            {
                onException?.Invoke(ag.kn(-45249191), ee);
            }

            return null;
        }
        //-----------------------------------------------------------------------
        public void pollingUpdate()
        {
            onConsole?.Invoke(ag.kn(-45249164));
            
            // Nothing to poll once Dispose has nulled the client or before Link has built it.
            if (snmp == null) return;
            
            Boolean kUpdated;
            // Token and poller are captured before waiting on queryLock. If Link or Dispose runs
            // meanwhile, the result is dropped instead of counted against the new session.
            int iToken = linkToken;
            SOLNOTECPolling kPolling = polling;

            lock (queryLock)
            {
                kUpdated = queryDevice(iToken);
            }
            
            if (iToken != linkToken) return;

            failedPolls = kUpdated ? 0 : failedPolls + 1;
            // After three consecutive failures the version and MIB are forgotten, so the next
            // query probes V2c and V1 again and starts from the standard list. For example: fail,
            // fail, fail resets on the third, and any success sets the count back to 0.
            if (failedPolls >= 3)
            {
                Version = null;
                Mib = String.Empty;
            }
            
            if (kUpdated)
            {
                kPolling?.Succeeded();
            }
            else
            {
                kPolling?.Failed();
            }
        }
        //-----------------------------------------------------------------------
        public void Refresh()
        {
           onConsole?.Invoke(ag.kn(-45249260));
            // Refresh does not query directly; it asks the poller to run pollingUpdate at once,
            // and does nothing when not linked.
            polling?.PollNow();
        }
        //-----------------------------------------------------------------------
        public override void Dispose()
        {
           onConsole?.Invoke(ag.kn(-45249234));
            
            try
            {
                stopTraps();

                polling?.Dispose();
                polling = null;

                lock (linkLock)
                {
                    // Bumping the token makes any query in flight see a mismatch after its next
                    // Get and drop its results.
                    linkToken++;
                }

                snmp?.Dispose();
                
                // The field is nulled under queryLock, so this waits for a query already running
                // to finish first.
                lock (queryLock)
                {
                    snmp = null;
                }

                // The sensors are marked unavailable while isLinked is still true, because
                // notifyDevices drops updates once it is false.
                if (isLinked)
                {
                    updateAvailable(false);
                }

                isLinked = false;
            }
            catch (Exception ee)
            {
                onException?.Invoke(ag.kn(-45249234), ee);
            }
        }
        #endregion
        #region Trap Listener
        void startTraps()
        {
            onConsole?.Invoke(ag.kn(-45249080) + Address);

            // Binds port 162 on every Link. Any trap is passed to onTrapReceived, which filters by
            // address.
            SOLNOTECSnmpTrapListener kListener = new SOLNOTECSnmpTrapListener(162)
            {
                onConsole = onConsole,
                onException = onException,
                onTrap = onTrapReceived
            };

            if (kListener.Start())
            {
                trapListener = kListener;
                return;
            }

            // When the listener fails to start it is discarded, and the controller runs on polling
            // alone.
            kListener.Dispose();

            // trapWarningShown is static, so the warning appears once for the whole process, not
            // once per UPS.
            if (trapWarningShown)
            {
                return;
            }

            trapWarningShown = true;
            // The fallback text shows the polling interval with a floor of 30, for example 10
            // gives 30 and 60 gives 60, or a different message when polling is off.
            String kFallback = pollingSeconds > 0 ? String.Format(ag.kn(-45249035), Math.Max(30, pollingSeconds))
                                                  : ag.kn(-45249054);
            onError?.Invoke(String.Format(ag.kn(-45249136), 162, kFallback));
        }
        //-----------------------------------------------------------------------
        void stopTraps()
        {
            onConsole?.Invoke(ag.kn(-45249444) + Address);
            SOLNOTECSnmpTrapListener kListener = trapListener;
            trapListener = null;
            kListener?.Dispose();
        }
        //-----------------------------------------------------------------------
        void updateAvailable(Boolean isAvailable)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45248470), isAvailable));
            isOnline = isAvailable;
            List<SOLNOTECBaseDevice> kDevices = new List<SOLNOTECBaseDevice>();
            if (OnBattery != null) kDevices.Add(OnBattery);
            if (BatteryLow != null) kDevices.Add(BatteryLow);
            List<SOLNOTECBaseDevice> kChanged = kDevices.Where(k => k.isAvailable != isAvailable).ToList();
            foreach (SOLNOTECBaseDevice kDevice in kChanged)
            {
                kDevice.isAvailable = isAvailable;
            }
            notifyDevices(kChanged);
        }
        //-----------------------------------------------------------------------
        void onTrapReceived(SOLNOTECSnmpTrap kTrap)
        {
            // A trap counts when either its source address or its agent address matches. The trap
            // content is not parsed; it only triggers an immediate poll.
            if (kTrap.Address != Address && kTrap.AgentAddress != Address) return;
            
            onConsole?.Invoke(ag.kn(-45249416) + Address + ag.kn(-45252514) + kTrap.TrapOid);
            polling?.PollNow();
        }
        #endregion
        #region SNMP Update
        /// <summary>
        /// One full status cycle, always run under queryLock. It reads status, detects the MIB,
        /// reads identity until linked, updates readings and sensors, and promotes to linked on
        /// first success. The token is rechecked after each network call, so a Link or Dispose in
        /// between makes the method return false without touching state.
        /// </summary>
        Boolean queryDevice(int iToken)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45249515), iToken, isLinked, Version));

            try
            {
                // The client is snapshotted so Dispose nulling the field cannot change it
                // mid-query.
                SOLNOTECSnmp kSnmp = snmp;
                if (kSnmp == null || iToken != linkToken) return false;
                
                // The same text is stored into Mib when the vendor list is adopted, so this
                // comparison tells which list the last successful query used.
                Boolean kIsVendorMib = Mib == ag.kn(-45249336);
                Dictionary<String, SOLNOTECSnmpValue> kValues = queryOids(kSnmp, kIsVendorMib ? cVendorStatusOids : cStandardStatusOids, out SOLNOTECSnmpVersion kVersion);
                if (kValues == null || iToken != linkToken)
                {
                    onConsole?.Invoke(ag.kn(-45249317) + kSnmp.lastError + ag.kn(-45249407));
                    // Availability is changed only when the result still belongs to the current
                    // session.
                    if (iToken == linkToken) updateAvailable(false);
                    return false;
                }

                Version = kVersion;
                
                // Fallback happens only from the standard list and only when both key answers are
                // missing. The vendor list is then queried with the version that just replied, and
                // is adopted if either of its two keys answers.
                Boolean kTryVendorMib = !kIsVendorMib && kValues[ag.kn(-45250308)].isMissing && kValues[ag.kn(-45249556)].isMissing;
                if (kTryVendorMib)
                {
                    Dictionary<String, SOLNOTECSnmpValue> kVendor = kSnmp.Get(Address, Community, cVendorStatusOids, kVersion, SnmpPort);
                    if (iToken != linkToken) return false;
                    if (kVendor != null && (!kVendor[ag.kn(-45250201)].isMissing || !kVendor[ag.kn(-45250545)].isMissing))
                    {
                        kIsVendorMib = true;
                        kValues = kVendor;
                    }
                }

                // The values are indexed directly, so a Get result lacking a requested OID would
                // throw and be reported through onException as a failed query.
                Boolean kIsMissingUps = kIsVendorMib
                    ? kValues[ag.kn(-45250201)].isMissing && kValues[ag.kn(-45250545)].isMissing
                    : kValues[ag.kn(-45250308)].isMissing && kValues[ag.kn(-45249556)].isMissing;
                if (kIsMissingUps)
                {
                    // onError fires only on the first missing result in a row; upsMissing stays
                    // set until a later query finds the UPS.
                    if (!upsMissing)
                    {
                        onError?.Invoke(ag.kn(-45249944) + Address + ag.kn(-45249399));
                    }
                    upsMissing = true;
                    Mib = String.Empty;
                    if (iToken == linkToken) updateAvailable(false);
                    return false;
                }

                upsMissing = false;
                Mib = kIsVendorMib ? ag.kn(-45249336) : ag.kn(-45248727);

                // Identity is read on every successful query until linked. A failed identity Get
                // is passed on as an empty map, so name and model become empty.
                if (!isLinked)
                {
                    Dictionary<String, SOLNOTECSnmpValue> kIdentity = kSnmp.Get(Address, Community, kIsVendorMib ? cVendorIdentityOids : cStandardIdentityOids, kVersion, SnmpPort);
                    if (iToken != linkToken) return false;
                    updateIdentity(kIdentity ?? new Dictionary<String, SOLNOTECSnmpValue>());
                }
                if (kIsVendorMib)
                {
                    updateVendor(kValues);
                }
                else
                {
                    updateStandard(kValues);
                }
                updateAlarms();
                
                // These updates run before the first link, so their notifications are dropped.
                // firstUpdate then announces sensors that already hold their current state.
                updateAvailable(true);

                if (!isLinked)
                {
                    firstUpdate(iToken);
                }

                onStatus?.Invoke(this);
                return true;
            }
            catch (Exception ee)
            {
                onException?.Invoke(ag.kn(-45248713), ee);
            }

            return false;
        }
        //-----------------------------------------------------------------------
        Dictionary<String, SOLNOTECSnmpValue> queryOids(SOLNOTECSnmp kSnmp, String[] kOids, out SOLNOTECSnmpVersion kVersion)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45248559), kOids.Length, Version));

            // The out value must be assigned even when every candidate fails. It is meaningless
            // when the method returns null.
            kVersion = SOLNOTECSnmpVersion.V2c;
            foreach (SOLNOTECSnmpVersion kCandidate in Version != null ? new[] { Version.Value } : new[] { SOLNOTECSnmpVersion.V2c, SOLNOTECSnmpVersion.V1 })
            {
                Dictionary<String, SOLNOTECSnmpValue> kValues = kSnmp.Get(Address, Community, kOids, kCandidate, SnmpPort);
                if (kValues == null) continue;
                kVersion = kCandidate;
                return kValues;
            }

            return null;
        }
        //-----------------------------------------------------------------------
        void updateIdentity(Dictionary<String, SOLNOTECSnmpValue> kValues)
        {
            onConsole?.Invoke(ag.kn(-45248518));

            Boolean kIsVendorMib = Mib == ag.kn(-45249336);
            // The standard list takes its name from one OID and falls back to another. The vendor
            // list uses a different pair, so an empty first choice still yields a name.
            String kName = kIsVendorMib ? getString(kValues, ag.kn(-45250993)) : getString(kValues, ag.kn(-45250853));
            String kFallbackName = kIsVendorMib ? getString(kValues, ag.kn(-45250915)) : getString(kValues, ag.kn(-45250993));
            Name = kName != String.Empty ? kName : kFallbackName;

            // The vendor list has no manufacturer entry. An empty value makes firstUpdate keep the
            // sensor's built-in manufacturer.
            Manufacturer = kIsVendorMib ? String.Empty : getString(kValues, ag.kn(-45250969));
            Model = getString(kValues, kIsVendorMib ? ag.kn(-45250826) : ag.kn(-45251070));
            
            // For the standard list, firmware is the first non-empty of two OIDs; the vendor list
            // has a single source.
            FirmwareVersion = kIsVendorMib ? getString(kValues, ag.kn(-45250240))
                                           : getString(kValues, ag.kn(-45251039)) != String.Empty ? getString(kValues, ag.kn(-45251039)) : getString(kValues, ag.kn(-45251012));
            
            onConsole?.Invoke(ag.kn(-45248613) + Name + ag.kn(-45248586) + Manufacturer + ag.kn(-45248586) + Model + ag.kn(-45248586) + FirmwareVersion + ag.kn(-45248960));
        }
        //-----------------------------------------------------------------------
        void updateStandard(Dictionary<String, SOLNOTECSnmpValue> kValues)
        {
            onConsole?.Invoke(ag.kn(-45248952));

            BatteryStatus = (int)getLong(kValues, ag.kn(-45250308), 0);
            OutputSource = (int)getLong(kValues, ag.kn(-45249556), 0);
            SecondsOnBattery = getLong(kValues, ag.kn(-45250405), 0);
            RuntimeMinutes = (int)getLong(kValues, ag.kn(-45250378), -1);
            BatteryPercent = (int)getLong(kValues, ag.kn(-45249707), -1);
            // Battery voltage and input frequency arrive in tenths and are divided by 10, so 2735
            // becomes 273.5. Input and output voltage are taken as whole units.
            BatteryVoltage = getLong(kValues, ag.kn(-45249680), 0) / 10.0;
            Temperature = (int)getLong(kValues, ag.kn(-45249777), 0);
            InputVoltage = getLong(kValues, ag.kn(-45249587), 0);
            InputFrequency = getLong(kValues, ag.kn(-45249750), 0) / 10.0;
            OutputVoltage = getLong(kValues, ag.kn(-45249653), 0);
            LoadPercent = (int)getLong(kValues, ag.kn(-45249622), -1);
            AlarmsPresent = (int)getLong(kValues, ag.kn(-45249971), 0);
            // Both readers set this, so temperature is always reported in Celsius.
            isCentigrade = true;

            onConsole?.Invoke(String.Format(ag.kn(-45248921), BatteryStatus, OutputSource, SecondsOnBattery, RuntimeMinutes, BatteryPercent, InputVoltage, InputFrequency, OutputVoltage, LoadPercent, Temperature, AlarmsPresent));
        }
        //-----------------------------------------------------------------------
        void updateVendor(Dictionary<String, SOLNOTECSnmpValue> kValues)
        {
            onConsole?.Invoke(ag.kn(-45248786));

            Int64 kRawStatus = getLong(kValues, ag.kn(-45250201), 0);
            Int64 kOutputStatus = getLong(kValues, ag.kn(-45250545), 0);
            Int64 kRuntimeTicks = getLong(kValues, ag.kn(-45250146), -1);

            // Raw status values 1, 2 and 3 are kept as they are; every other value, including an
            // absent one (fallback 0), becomes 0. For example, raw 4 maps to 0, so it cannot
            // trigger the low-battery status test.
            BatteryStatus = kRawStatus == 2 || kRawStatus == 3 ? (int)kRawStatus : kRawStatus == 1 ? 1 : 0;
            OutputSource = mapOutputSource(kOutputStatus);
            // Time on battery is divided by 100 to give seconds, so 12345 becomes 123.
            SecondsOnBattery = getLong(kValues, ag.kn(-45250294), 0) / 100;
            // Runtime is taken as hundredths of a second and divided by 6000 to give minutes, so
            // 180000 gives 30. An absent value stays -1, meaning unknown.
            RuntimeMinutes = kRuntimeTicks < 0 ? -1 : (int)(kRuntimeTicks / 6000);
            BatteryPercent = (int)getLong(kValues, ag.kn(-45250255), -1);
            BatteryVoltage = getLong(kValues, ag.kn(-45250092), 0) / 10.0;
            Temperature = (int)getLong(kValues, ag.kn(-45250053), 0);
            // Unlike the standard list, the vendor voltages arrive in tenths: 2301 becomes 230.1.
            InputVoltage = getLong(kValues, ag.kn(-45250491), 0) / 10.0;
            InputFrequency = getLong(kValues, ag.kn(-45250456), 0) / 10.0;
            OutputVoltage = getLong(kValues, ag.kn(-45250510), 0) / 10.0;
            LoadPercent = (int)getLong(kValues, ag.kn(-45250343), -1);
            // The vendor list carries no alarm count, so it is forced to 0.
            AlarmsPresent = 0;
            isCentigrade = true;

            onConsole?.Invoke(String.Format(ag.kn(-45248879), BatteryStatus, kOutputStatus, OutputSource, SecondsOnBattery, RuntimeMinutes, BatteryPercent, BatteryVoltage, InputVoltage, InputFrequency, OutputVoltage, LoadPercent, Temperature));
        }
        //-----------------------------------------------------------------------
        static int mapOutputSource(Int64 kOutputStatus)
        {
            switch (kOutputStatus)
            {
                case 0: return 0;
                case 2: return 3;
                case 3: return 5;
                case 4: return 6;
                case 6: return 2;
                case 9: return 4;
                case 10: return 7;
                default: return 1;
            }
        }
        //-----------------------------------------------------------------------
        static String getString(Dictionary<String, SOLNOTECSnmpValue> kValues, String kOid)
        {
            // Returns an empty string when the OID is absent or flagged missing, which is why the
            // identity code compares against empty instead of null.
            return kValues.TryGetValue(kOid, out SOLNOTECSnmpValue kValue) && !kValue.isMissing ? kValue.asString : String.Empty;
        }
        //-----------------------------------------------------------------------
        static Int64 getLong(Dictionary<String, SOLNOTECSnmpValue> kValues, String kOid, Int64 kFallback)
        {
            // Returns the fallback when the OID is absent or has no numeric value, so each reading
            // keeps its own unknown marker, such as 0 or -1.
            return kValues.TryGetValue(kOid, out SOLNOTECSnmpValue kValue) && kValue.asLong != null ? kValue.asLong.Value : kFallback;
        }
        //-----------------------------------------------------------------------
        void updateAlarms()
        {
            onConsole?.Invoke(String.Format(ag.kn(-45248203), OutputSource, SecondsOnBattery, BatteryStatus, RuntimeMinutes));

            // Known output sources above 1 decide directly: only 5 counts as on battery. Otherwise
            // any nonzero time on battery counts.
            Boolean kBatteryPower = OutputSource > 1 ? OutputSource == 5 : SecondsOnBattery > 0;
            // Low battery is raised by status 3 or 4, or while on battery when a known runtime is
            // at or below a positive threshold. For example, a threshold of 5 and a runtime of 4
            // is low; a runtime of -1 never is.
            Boolean kLowBattery = BatteryStatus == 3 || BatteryStatus == 4 || kBatteryPower && RuntimeMinutes >= 0 && lowRuntimeMinutes > 0 && RuntimeMinutes <= lowRuntimeMinutes;
            onConsole?.Invoke(String.Format(ag.kn(-45248125), kBatteryPower, kLowBattery));

            List<SOLNOTECBaseDevice> kDevices = new List<SOLNOTECBaseDevice>();
            // Requires the sensors built by Link. applyState reports only real changes, so
            // unchanged sensors send no update.
            if (OnBattery.applyState(kBatteryPower)) kDevices.Add(OnBattery);
            if (BatteryLow.applyState(kLowBattery)) kDevices.Add(BatteryLow);
            notifyDevices(kDevices);
        }
        //-----------------------------------------------------------------------
        void firstUpdate(int iToken)
        {
            onConsole?.Invoke(ag.kn(-45248073) + Name + ag.kn(-45248431) + Manufacturer + ag.kn(-45248431) + Model);
            // The flag and token are checked under linkLock so only one caller, and only for the
            // current session, promotes to linked and names the sensors.
            lock (linkLock)
            {
                if (isLinked || iToken != linkToken) return;                
                isLinked = true;
                // String.Format with this uses ToString, so the names embed the UPS name or,
                // failing that, its address.
                OnBattery.Name = String.Format(ag.kn(-45248423), this);
                BatteryLow.Name = String.Format(ag.kn(-45248404), this);
                OnBattery.Manufacturer = Manufacturer != String.Empty ? Manufacturer : OnBattery.Manufacturer;
                BatteryLow.Manufacturer = OnBattery.Manufacturer;
                OnBattery.Model = Model;
                BatteryLow.Model = Model;
            }
            // onAdd runs outside the lock, after isLinked is true, so updates sent from now on are
            // delivered.
            onAdd?.Invoke(OnBattery);
            onAdd?.Invoke(BatteryLow);
        }
        //-----------------------------------------------------------------------
        void notifyDevices(List<SOLNOTECBaseDevice> kDevices)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45248510), kDevices.Count, isLinked));
            // Before the first link every sensor notification is dropped, so onUpdate never sees a
            // sensor that onAdd has not announced.
            if (!isLinked) return;
            foreach (SOLNOTECBaseDevice kDevice in kDevices)
            {
                onUpdate?.Invoke(kDevice);
            }
        }
        #endregion
        #region Declarations
        //-----------------------------------------------------------------------
        public Action<SOLNOTECUpsMib> onStatus;
        #endregion

        #region Fields
        
        private UpsMibSensor onBatterySensor;
        private UpsMibSensor batteryLowSensor;
        public UpsMibSensor OnBattery { get { return onBatterySensor; } private set { onBatterySensor = value; } }
        public UpsMibSensor BatteryLow { get { return batteryLowSensor; } private set { batteryLowSensor = value; } }
        
        private SOLNOTECSnmp snmp;
        private SOLNOTECPolling polling;
        /// <summary>
        /// Incremented under linkLock by Link and Dispose. Readers compare against a captured copy,
        /// so volatile is enough for them.
        /// </summary>
        private volatile int linkToken = 0;
        private Boolean upsMissing = false;
        private volatile SOLNOTECSnmpTrapListener trapListener;
        private int failedPolls;
        /// <summary>
        /// Static, so the port-busy warning is shared by all instances in the process.
        /// </summary>
        private static volatile Boolean trapWarningShown;
        
        private readonly Object linkLock = new Object();

        private readonly Object queryLock = new Object();
        
        #endregion
    }

    /// <summary>
    /// A read-only relay-type device with no transition state. Its on state is set only by the
    /// controller through applyState.
    /// </summary>
    public class UpsMibSensor : SOLNOTECRelayDevice
    {
        private SOLNOTECUpsMib upsController;
        public UpsMibSensor(SOLNOTECUpsMib controller, string id, string name)
        {
            Controller = controller;
            ID = id;
            Name = name;
            Manufacturer = ag.kn(-45248305);
            hasTransition = false;
            isReadOnly = true;
        }
        
        public SOLNOTECUpsMib Controller { get { return upsController; } private set { upsController = value; } }

        /// <summary>
        /// Sets the on flag and move state every time, and returns true only when the on flag
        /// actually changed, so callers notify just on edges.
        /// </summary>
        internal bool applyState(bool isOn)
        {
            onConsole?.Invoke(String.Format(ag.kn(-45248295), ID, isOn));
            bool changed = this.isOn != isOn;
            this.isOn = isOn;
            state = isOn ? SOLNOTECMoveState.Active : SOLNOTECMoveState.Idle;
            return changed;
        }
    }
}
